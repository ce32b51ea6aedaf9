using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace lorrira.Mosaic.UI.Rapid
{
    /// <summary>
    /// List of values of one setting (tile sizes in cm, noises, blend percentages).
    /// </summary>
    [ExcludeFromObfucation]
    public class DoubleArray : ValueArray<double>
    {
        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer and System.Text.Json.
        /// </summary>
        public DoubleArray() : base([])
        {
        }

        public DoubleArray(params double[] values) : base(values)
        {
        }

        /// <summary>
        /// Largest value, 0 for an empty array.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public double MaxValue
        {
            get { return Items.Count > 0 ? Items.Max() : 0; }
        }
    }
}
