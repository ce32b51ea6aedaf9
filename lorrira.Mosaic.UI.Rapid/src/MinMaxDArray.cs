using System.Linq;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace lorrira.Mosaic.UI.Rapid
{
    /// <summary>
    /// List of ranges of one setting (chaos and collage tile sizes in cm).
    /// </summary>
    [ExcludeFromObfucation]
    public class MinMaxDArray : ValueArray<MinMaxD>
    {
        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer and System.Text.Json.
        /// </summary>
        public MinMaxDArray() : base([])
        {
        }

        public MinMaxDArray(params MinMaxD[] values) : base(values)
        {
        }

        /// <summary>
        /// Largest upper end of all ranges, 0 for an empty array.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public double MaxValue
        {
            get { return Items.Count > 0 ? Items.Max(i => i.Max) : 0; }
        }
    }
}
