using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;

namespace lorrira.Mosaic.UI.Rapid
{
    /// <summary>
    /// Sends the files of an order one after another to the upload server, each as its own
    /// multipart form POST, and reports the bytes sent on the progress manager.
    /// </summary>
    public class MultibleFileUploadHelper : INamedObject
    {
        private const int BufferSize = 64 * 1024;
        private readonly IProgressManager progressManager;

        public MultibleFileUploadHelper(IProgressManager progressManager)
        {
            this.progressManager = progressManager;
        }

        public string ObjectName => "Rapid.MultibleFileUploadHelper";

        /// <summary>
        /// Uploads <paramref name="files"/> to <paramref name="url"/>. A failed request throws, so
        /// the caller can show it; the files are deleted afterwards when
        /// <paramref name="deleteFiles"/> is set, whether the upload succeeded or not.
        /// </summary>
        public void UploadFiles(string url, List<string> files, bool deleteFiles)
        {
            try
            {
                long totalBytes = files.Sum(f => new FileInfo(f).Length);
                progressManager.InitStart(LocalizationService.Instance.GetString(this, "msgUploading"), totalBytes);

                using (HttpClient client = new HttpClient())
                {
                    foreach (string file in files)
                    {
                        Logger.Log(LogType.Information, ObjectName, "Uploading \"{0}\"...", file);

                        using (MultipartFormDataContent content = new MultipartFormDataContent())
                        {
                            content.Add(new FileProgressContent(file, progressManager), "file", Path.GetFileName(file));
                            using (HttpResponseMessage response = client.PostAsync(url, content).GetAwaiter().GetResult())
                            {
                                response.EnsureSuccessStatusCode();
                            }
                        }
                    }
                }
            }
            finally
            {
                progressManager.End();

                if (deleteFiles)
                {
                    foreach (string file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(ex, LogType.Error, ObjectName, "Exception deleting uploaded file " + file);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Streams a file into the request and counts every byte written on the progress manager.
        /// </summary>
        private sealed class FileProgressContent : HttpContent
        {
            private readonly string fileName;
            private readonly IProgressManager progressManager;

            public FileProgressContent(string fileName, IProgressManager progressManager)
            {
                this.fileName = fileName;
                this.progressManager = progressManager;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            {
                using (FileStream file = File.OpenRead(fileName))
                {
                    byte[] buffer = new byte[BufferSize];
                    int read;
                    while ((read = await file.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, read);
                        for (int i = 0; i < read; i++)
                        {
                            progressManager.Progress();
                        }
                    }
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = new FileInfo(fileName).Length;
                return true;
            }
        }
    }
}
