/*
 * Pairs a preprocessor type with the solutions produced for it. ComputeResultId derives a
 * content-based identifier by feeding the type name and then every rendering's JPEG bytes into
 * SHA-256. Solutions and their renderings are visited in list order.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using lorrira.Mosaic.Preprocessor;

namespace lorrira.Mosaic.UI.Rapid
{
    [ExcludeFromObfucation]
    public class MosaicType
    {
        private PreprocessorTypes preprocessorType;

        public PreprocessorTypes PreprocessorType
        {
            get { return preprocessorType; }
            set { preprocessorType = value; }
        }

        public List<MosaicSolution> Solutions
        {
            get { return solutions; }
            set { solutions = value; }
        }

        public override string ToString()
        {
            return preprocessorType.ToString();
        }

        /// <summary>
        /// Computes an identifier for this result set based on the preprocessor type and the bitmap data of all renderings.
        /// </summary>
        public string ComputeResultId()
        {
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Hashing the type name first gives different ids to identical images produced
                // under different preprocessor types.
                hash.AppendData(Encoding.UTF8.GetBytes(preprocessorType.ToString()));
                // Reordering solutions or renderings changes the id, because bytes are appended in
                // iteration order with no separators.
                foreach (MosaicSolution solution in solutions)
                {
                    foreach(MosaicRendering rendering in solution.Renderings)
                    {
                        // Renderings without bitmap data contribute nothing to the hash. A type
                        // whose renderings are all empty is therefore identified by its name
                        // alone.
                        if (rendering.BitmapData != null)
                            hash.AppendData(rendering.BitmapData);
                    }
                }
                // The 32-byte SHA-256 digest becomes a 64-character lowercase hex string.
                // GetHashAndReset also leaves the hash object reusable.
                return System.Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
        }

        private List<MosaicSolution> solutions = new List<MosaicSolution>();
    }
}
