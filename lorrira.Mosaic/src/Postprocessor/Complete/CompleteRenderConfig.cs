/*
 * Holds the settings that CompleteRenderer reads when it builds the mosaic: frame and shadow
 * styling, background options, blending with the input picture, and the file to save to. Each
 * property is a plain get/set over a field or auto-property with no validation. The defaults draw
 * framed, shadowed tiles over the input picture as background.
 */
using SkiaSharp;

namespace lorrira.Mosaic.Postprocessor.Complete
{
    public class CompleteRenderConfig
    {
        private string outputName;
        private bool addFrame = true;
        private bool addShadow = true;
        private SKColor backgroundColor = SKColors.White;
        private SKColor frameColor = SKColors.White;
        /// <summary>
        /// Frame width in output tile pixels. The renderer scales it by the ratio of the loaded
        /// tile bitmap's width to the tile's target width before drawing.
        /// </summary>
        private int frameWidth = 2;
        
        private bool renderCutOffTiles  = true;
        private bool setInputBitmapAsBackground = true;
        /// <summary>
        /// Alpha increment for the drop shadow. It is passed with ShadowWidth to DrawDropShadow
        /// only when AddShadow is set.
        /// </summary>
        private int shadowIncAlpha  = -100;
        private int shadowWidth = 5;
        private double outputScaling;
        /// <summary>
        /// Off by default. When set, the renderer first fills the whole target bitmap with
        /// BackgroundColor, and an input-picture background then replaces that bitmap.
        /// </summary>
        private bool setBackgroundColor;
        private bool ignoreExifData;

        public bool AddFrame
        {
            get { return addFrame; }
            set { addFrame = value; }
        }

        public bool AddShadow
        {
            get { return addShadow; }
            set { addShadow = value; }
        }

        /// <summary>
        /// Added to each tile's alpha channel after resizing; zero skips the step.
        /// </summary>
        public short AlphaChannelIncTile { get; set; }

        public SKColor BackgroundColor
        {
            get { return backgroundColor; }
            set { backgroundColor = value; }
        }

        /// <summary>
        /// Percentage of the input picture blended over the finished tiles, where zero or less
        /// skips blending. The renderer turns it into an alpha increment of -(255 - 2.55 * p), so
        /// 40 gives -153.
        /// </summary>
        public double BlendPercentOriginal { get; set; }

        public SKColor FrameColor
        {
            get { return frameColor; }
            set { frameColor = value; }
        }

        public int FrameWidth
        {
            get { return frameWidth; }
            set { frameWidth = value; }
        }
        
        /// <summary>
        /// When null or empty, Render returns the bitmap without saving it.
        /// </summary>
        public string OutputName
        {
            get { return outputName; }
            set { outputName = value; }
        }

        public double OutputScaling
        {
            get { return outputScaling; }
            set { outputScaling = value; }
        }

        public bool RenderCutOffTiles
        {
            get { return renderCutOffTiles; }
            set { renderCutOffTiles = value; }
        }

        public bool SetBackgroundColor
        {
            get { return setBackgroundColor; }
            set { setBackgroundColor = value; }
        }

        public bool SetInputBitmapAsBackground
        {
            get { return setInputBitmapAsBackground; }
            set { setInputBitmapAsBackground = value; }
        }

        public int ShadowIncAlpha
        {
            get { return shadowIncAlpha; }
            set { shadowIncAlpha = value; }
        }

        public int ShadowWidth
        {
            get { return shadowWidth; }
            set { shadowWidth = value; }
        }

        public bool IgnoreExifData
        {
            get { return ignoreExifData; }
            set { ignoreExifData = value; }
        }
    }
}
