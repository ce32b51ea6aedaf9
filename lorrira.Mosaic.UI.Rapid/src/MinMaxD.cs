using System.Xml.Serialization;

namespace lorrira.Mosaic.UI.Rapid
{
    /// <summary>
    /// A range of values, for example the smallest and largest tile size of a chaos mosaic.
    /// </summary>
    [ExcludeFromObfucation]
    public class MinMaxD
    {
        private double min;
        private double max;

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer and System.Text.Json.
        /// </summary>
        public MinMaxD()
        {
        }

        public MinMaxD(double min, double max)
        {
            this.min = min;
            this.max = max;
        }

        [XmlAttribute]
        public double Min
        {
            get { return min; }
            set { min = value; }
        }

        [XmlAttribute]
        public double Max
        {
            get { return max; }
            set { max = value; }
        }

        public override bool Equals(object? obj)
        {
            return obj is MinMaxD other && min.Equals(other.min) && max.Equals(other.max);
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(min, max);
        }

        /// <summary>
        /// Formats as "min-max", for example "2-3"; it names a solution in the project file.
        /// </summary>
        public override string ToString()
        {
            return $"{min}-{max}";
        }
    }
}
