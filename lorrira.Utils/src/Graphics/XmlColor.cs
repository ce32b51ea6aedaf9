using SkiaSharp;
using System.Xml.Serialization;

namespace lorrira.Utils.Graphics
{
    /// <summary>
    /// Serializable stand-in for SKColor: XmlSerializer and System.Text.Json both write it as the
    /// hex text #aarrggbb and read it back.
    /// </summary>
    public class XmlColor
    {
        private SKColor color;

        [XmlText]
        public string Value
        {
            get => color.ToString();
            set => color = SKColor.Parse(value);
        }

        public static implicit operator SKColor(XmlColor xmlColor) => xmlColor.color;

        public static implicit operator XmlColor(SKColor color) => new XmlColor { color = color };
    }
}
