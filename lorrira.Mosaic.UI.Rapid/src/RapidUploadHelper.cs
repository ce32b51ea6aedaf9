/*
 * Prepares one rendering for upload and sends it as a set of temporary files. The stored JPEG
 * bytes are decoded and re-encoded as a full image and a preview. When the static
 * UploadExtendedPreview flag is set, a 72-ppi image and a 600×600 crop are written as well. A
 * key=value text file then records MD5 sums, solution and print settings, environment details,
 * optional database statistics and the serialized mosaic info. Finally, the full image is split
 * into chunks and the resulting file list goes to the uploader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Preprocessor;
using lorrira.Utils.Graphics;
using lorrira.Utils.IO;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using SkiaSharp;

namespace lorrira.Mosaic.UI.Rapid
{
    public class RapidUploadHelper
    {
        /// <summary>
        /// Used as the source name in log entries written by this class.
        /// </summary>
        public static string ObjectName { get { return "Rapid.UploadHelper"; } }

        public static bool UploadExtendedPreview
        {
            get { return uploadExtendedPreview; }
            set { uploadExtendedPreview = value; }
        }

        public static string UploadUrl
        {
            get { return uploadUrl; }
            set { uploadUrl = value; }
        }

        /// <summary>
        /// Uploads the specified <paramref name="rendering"/> to the upload server.
        /// </summary>
        public static void Upload(MosaicSolution actualMosaicSolution, MosaicType actualMosaicType, RapidMosaicData rapidMosaicData, MosaicRendering rendering, ProgramConfig pConfig, MultibleFileUploadHelper uploader, string databasePath)
        {
            // Together with the config Guid, this timestamp forms the common prefix of every
            // temporary file written for this upload.
            string id = DateTime.Now.ToString("yyyyMMddHHmmssffff");
            string preddetail = Path.Combine(Path.GetTempPath(), pConfig.Guid + "_" + id + "_mosaic.jpg");
            string predpreview = Path.Combine(Path.GetTempPath(), pConfig.Guid + "_" + id + "_mosaicpreview.jpg");
            string predpreviewdetail = Path.Combine(Path.GetTempPath(), pConfig.Guid + "_" + id + "_mosaicpreviewdetail.jpg");
            string predpreviewcrop = Path.Combine(Path.GetTempPath(), pConfig.Guid + "_" + id + "_mosaicpreviewcrop.jpg");
            string pmosaicdata = Path.Combine(Path.GetTempPath(), pConfig.Guid + "_" + id + "_mosaicdata.txt");

            List<string> lines = new List<string>();

            // The rendering must already have bitmap data, because the MemoryStream constructor
            // throws on a null array.
            using (MemoryStream ms = new MemoryStream(rendering.BitmapData))
            using (SKData data = SKData.Create(ms))
            {
                using (SKBitmap imageFull = SKBitmap.Decode(data))
                {
                    // The full image is re-encoded at the shared quality rather than written out
                    // as the original bytes.
                    imageFull.SaveJpg(preddetail, MosaicDefines.JpgQuality); // normal

                    // 480000 equals 800 × 600, matching the approximate preview size noted on the
                    // next line.
                    using (SKBitmap previewImg = imageFull.Resize(480000))
                    {
                        previewImg.SaveJpg(predpreview, MosaicDefines.JpgQuality); // nearly  800x600 pixels
                    }

                    //only if allowed to server
                    if (uploadExtendedPreview)
                    {
                        /// for detail
                        float ratioFullPrint = 72f / pConfig.PrintSize.Ppi;

                        // Scaling by 72/Ppi converts the print resolution to 72 ppi. For example,
                        // Ppi 300 gives a ratio of 0.24, so 6000×4000 becomes 1440×960, with the
                        // int casts truncating fractions.
                        using (SKBitmap previewImgPrint = imageFull.Resize(new SKSizeI((int)(imageFull.Width * ratioFullPrint), (int)(imageFull.Height * ratioFullPrint)))) // preview image with 72Ppi
                        {
                            previewImgPrint.SaveJpg(predpreviewdetail, MosaicDefines.JpgQuality); // normal
                            // The crop takes the top-left 600×600 region of the 72-ppi image.
                            using (SKBitmap previewImgDetail = previewImgPrint.Crop(MySkiaExtensions.ToSKRect(0, 0, 600, 600)))
                            {
                                previewImgDetail.SaveJpg(predpreviewcrop, MosaicDefines.JpgQuality); // normal
                            }
                        }
                    }
                }
            }

            // write md5 sums
            using (MD5 hash = MD5.Create())
            {
                // One MD5 instance is reused, and each ComputeHash call hashes a whole file. Sums
                // are uppercase hex with the dashes removed, giving 32 characters.
                using (FileStream stream = File.OpenRead(preddetail))
                {
                    lines.Add("upload_md5sum=" + BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""));
                }
                using (FileStream stream = File.OpenRead(predpreview))
                {
                    lines.Add("upload_md5sumpreview=" + BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""));
                }
                // These two sums are written only when the extended files were produced in the
                // block above.
                if (uploadExtendedPreview)
                {
                    using (FileStream stream = File.OpenRead(predpreviewdetail))
                    {
                        lines.Add("upload_md5sumpreviewdetail=" + BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""));
                    }
                    using (FileStream stream = File.OpenRead(predpreviewcrop))
                    {
                        lines.Add("upload_md5sumpreviewcrop=" + BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""));
                    }
                }
            }

            // append other parameters
            lines.Add("upload_solutionname=" + actualMosaicSolution.Param.Name);
            lines.Add("upload_solutionvalue=" + actualMosaicSolution.Param.Value);
            // ToString uses the current culture, so the decimal separator follows the user's
            // locale.
            lines.Add("upload_blend=" + rendering.BlendValue.ToString());
            lines.Add("upload_type=" + actualMosaicType.PreprocessorType.ToString());
            lines.Add("upload_width=" + rapidMosaicData.PrintSize.Width.ToString());
            lines.Add("upload_height=" + rapidMosaicData.PrintSize.Height.ToString());
            lines.Add("upload_unit=" + rapidMosaicData.PrintSize.SizeUnit.Abbreviation);
            lines.Add("upload_version=" + MosaicDefines.GuiVersion);
            lines.Add("upload_lang=" + LocalizationService.Instance.ActiveLanguage);
            lines.Add("upload_country=" + pConfig.DesktopCountry);
            lines.Add("upload_ProcessorCount=" + EnvironmentInfo.ProcessorCount.ToString());
            lines.Add("upload_TotalPhysicalMemory=" + EnvironmentInfo.TotalPhysicalMemory.ToString());
            lines.Add("upload_ProcessorArchitecture=" + EnvironmentInfo.ProcessorArchitecture);
            lines.Add("upload_TotalVirtualMemory=" + EnvironmentInfo.TotalVirtualMemory.ToString());
            lines.Add("upload_OSFullName=" + EnvironmentInfo.OSFullName);
            lines.Add("upload_OSVersion=" + EnvironmentInfo.OSVersion);
            // The database statistics are optional. Any failure opening or loading the database
            // drops only these four lines, and the upload continues.
            try
            {
                using (MosaicDatabase mosaicDatabase = new MosaicDatabase(databasePath))
                {
                    mosaicDatabase.Load();
                    MosaicDatabaseStatistic stats = new MosaicDatabaseStatistic(mosaicDatabase);
                    lines.Add("upload_countLandscape=" + stats.CountLandscape.ToString());
                    lines.Add("upload_countPortrait=" + stats.CountPortrait.ToString());
                    lines.Add("upload_countSquare=" + stats.CountSquare.ToString());
                    lines.Add("upload_count=" + mosaicDatabase.Count.ToString());
                }
            }
            catch (Exception)
            {
            }
            // This option lets NaN or Infinity values in the mosaic info serialize as named
            // strings instead of making serialization throw.
            var options = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
            // This overwrites SkippedFiles on the solution's MosaicInfo with the read errors
            // followed by the solution's own skipped pictures. An empty ShortName falls back to
            // the file name, so "C:\pics\a.jpg" becomes "a.jpg".
            actualMosaicSolution.MosaicInfo.SkippedFiles = rapidMosaicData.ReadErrors.Concat(actualMosaicSolution.MosaicInfo.SkippedPictures).Select(s => new ShortSkippedPicture(string.IsNullOrEmpty(s.ShortName) ? Path.GetFileName(s.Path) : s.ShortName, s.Reason)).ToList();
            try
            {
                // The default options do not indent, so the JSON stays on one line and keeps the
                // file in one-entry-per-line form.
                string minfoJson = JsonSerializer.Serialize(actualMosaicSolution.MosaicInfo, options);
                lines.Add("upload_mosaicInfoJson=" + minfoJson);
            }
            catch (Exception e)
            {
                // A serialization failure is recorded in the data file and logged, and the upload
                // still proceeds without the JSON.
                lines.Add("upload_mosaicInfoJsonError=" + e.Message);
                Logger.Log(e, LogType.Exception, ObjectName, "Exception creating mosaicInfoJson...");
            }

            // The file is rewritten with one key=value entry per line.
            File.WriteAllLines(pmosaicdata, lines.ToArray());

            // split the full image into parts of at most 10 MB before upload
            List<string> files = new List<string>();
            // The limit is 10,000,000 bytes. The loop below expects parts named with suffixes _0
            // to _{count−1}; a count of 3 yields _0, _1 and _2.
            int countFiles = preddetail.SplitFile(10 * 1000 * 1000);

            // add stipped files
            for (int i = 0; i < countFiles; i++)
                files.Add(preddetail + "_" + i);

            // try removing jpg file
            try
            {
                // Only the unsplit image is removed here. A failed delete is logged and does not
                // stop the upload, since the parts are uploaded instead.
                File.Delete(preddetail);
            }
            catch (Exception e)
            {
                Logger.Log(e, LogType.Exception, ObjectName, "Exception deleting temporary file " + preddetail);
            }

            // Upload order is the image parts first, then the data file and the preview, then any
            // extended images.
            files.Add(pmosaicdata);
            files.Add(predpreview);
            if (uploadExtendedPreview)
            {
                files.Add(predpreviewdetail);
                files.Add(predpreviewcrop);
            }

            // upload files to server
            uploader.UploadFiles(uploadUrl, files, true);
        }

        /// <summary>
        /// Off by default, so only the full image, the preview and the data file are produced and
        /// uploaded.
        /// </summary>
        private static bool uploadExtendedPreview = false;
        /// <summary>
        /// This is the default endpoint, and the UploadUrl setter replaces it for all later
        /// uploads.
        /// </summary>
        private static string uploadUrl = "https://upload-service.example/api/v1/mosaic/desktop/uploads";
    }
}
