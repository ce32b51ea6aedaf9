/*
 * Groups one mosaic solution's parameter, its list of renderings and its mosaic info. Each field
 * starts as a new empty instance, so the getters return non-null objects unless a setter assigns
 * null.
 */
using System.Collections.Generic;
using lorrira.Mosaic.Preprocessor;

namespace lorrira.Mosaic.UI.Rapid
{
    [ExcludeFromObfucation]
    public class MosaicSolution
    {
        public MosaicSolutionParam Param
        {
            get { return _param; }
            set { _param = value; }
        }

        public List<MosaicRendering> Renderings
        {
            get { return renderings; }
            set { renderings = value; }
        }

        public MosaicInfo MosaicInfo
        {
            get { return mosaicInfo; }
            set { mosaicInfo = value; }
        }

        private List<MosaicRendering> renderings = new List<MosaicRendering>();
        private MosaicSolutionParam _param = new MosaicSolutionParam();
        private MosaicInfo mosaicInfo = new MosaicInfo();
    }
}
