/*
 * A name/value pair describing a solution parameter, formatted by ToString as "name=value". The
 * parameterless constructor leaves value null while name starts empty, so ToString then yields
 * just "=".
 */
namespace lorrira.Mosaic.UI.Rapid
{
    [ExcludeFromObfucation]
    public class MosaicSolutionParam
    {
        public MosaicSolutionParam()
        {

        }

        public MosaicSolutionParam(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Value
        {
            get { return value; }
            // The qualifier is required because the setter's implicit parameter is also named
            // value and hides the field.
            set { this.value = value; }
        }

        public override string ToString()
        {
            return string.Format("{0}={1}", name, value);
        }

        private string value;
        private string name = string.Empty;
    }
}
