using System.Collections.Generic;
using System.Linq;

namespace lorrira.Mosaic.UI.Rapid
{
    /// <summary>
    /// List of values of one setting. Two arrays are equal when they hold equal values in the same
    /// order, so the settings page can tell whether anything changed.
    /// </summary>
    public abstract class ValueArray<T>
    {
        private List<T> items = new List<T>();

        protected ValueArray(T[] values)
        {
            items = new List<T>(values);
        }

        public List<T> Items
        {
            get { return items; }
            set { items = value ?? new List<T>(); }
        }

        public override bool Equals(object? obj)
        {
            return obj is ValueArray<T> other && obj.GetType() == GetType() && items.SequenceEqual(other.items);
        }

        public override int GetHashCode()
        {
            // Constant like ProgramConfig's: Equals compares the mutable items.
            return 0;
        }
    }
}
