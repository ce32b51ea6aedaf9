using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace lorrira.Mosaic.UI.Rapid
{
    /// <summary>
    /// List of values of one setting (tile sizes in cm, noises, blend percentages). Two arrays
    /// are equal when they hold the same values in the same order, so the settings page can tell
    /// whether anything changed.
    /// </summary>
    [ExcludeFromObfucation]
    public class DoubleArray
    {
        private List<double> items = new List<double>();

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer and System.Text.Json.
        /// </summary>
        public DoubleArray()
        {
        }

        public DoubleArray(params double[] values)
        {
            items = new List<double>(values);
        }

        public List<double> Items
        {
            get { return items; }
            set { items = value ?? new List<double>(); }
        }

        /// <summary>
        /// Largest value, 0 for an empty array.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public double MaxValue
        {
            get { return items.Count > 0 ? items.Max() : 0; }
        }

        public override bool Equals(object? obj)
        {
            return obj is DoubleArray other && items.SequenceEqual(other.items);
        }

        public override int GetHashCode()
        {
            // Constant like ProgramConfig's: Equals compares the mutable items.
            return 0;
        }
    }
}
