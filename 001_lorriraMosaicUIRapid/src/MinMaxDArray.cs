using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace lorrira.Mosaic.UI.Rapid
{
    /// <summary>
    /// List of ranges of one setting (chaos and collage tile sizes in cm). Two arrays are equal
    /// when they hold equal ranges in the same order.
    /// </summary>
    [ExcludeFromObfucation]
    public class MinMaxDArray
    {
        private List<MinMaxD> items = new List<MinMaxD>();

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer and System.Text.Json.
        /// </summary>
        public MinMaxDArray()
        {
        }

        public MinMaxDArray(params MinMaxD[] values)
        {
            items = new List<MinMaxD>(values);
        }

        public List<MinMaxD> Items
        {
            get { return items; }
            set { items = value ?? new List<MinMaxD>(); }
        }

        /// <summary>
        /// Largest upper end of all ranges, 0 for an empty array.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public double MaxValue
        {
            get { return items.Count > 0 ? items.Max(i => i.Max) : 0; }
        }

        public override bool Equals(object? obj)
        {
            return obj is MinMaxDArray other && items.SequenceEqual(other.items);
        }

        public override int GetHashCode()
        {
            // Constant like ProgramConfig's: Equals compares the mutable items.
            return 0;
        }
    }
}
