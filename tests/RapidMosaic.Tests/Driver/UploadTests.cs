/*
 * Runs RapidUploadHelper.Upload for one classic solution with a single 64 x 48 rendering against
 * an HttpListener on a free loopback port. The theory runs once with the server answering 200 and
 * once with 500. A background task accepts requests until the listener closes, storing each body
 * in received under a lock and replying with the theory's status. On success the test checks the
 * bodies and that progress reached its announced count. On failure it expects
 * HttpRequestException, and in both cases no temp file named after the config's Guid may remain.
 */
using System.Net;
using System.Net.Sockets;
using lorrira.Mosaic;
using lorrira.Mosaic.UI.Rapid;
using SkiaSharp;

namespace RapidMosaic.Tests.Driver;

/// <summary>
/// An order's upload as TabManager.StartUploadFile runs it, against an in-test HTTP listener.
/// </summary>
public class UploadTests : IDisposable
{
	private readonly string root = Directory.CreateTempSubdirectory("rm-upload-").FullName;
	private readonly HttpListener listener = new();
	private readonly List<string> received = new();
	private readonly string url;

	public UploadTests()
	{
		// Binding port 0 lets the operating system pick a free port; the probe is stopped so the
		// listener can take that port.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		url = $"http://127.0.0.1:{port}/uploads/";
		listener.Prefixes.Add(url);
		listener.Start();
	}

	public void Dispose()
	{
		// Closing the listener makes a pending GetContext throw, which ends the server task.
		listener.Close();
		Directory.Delete(root, true);
	}

	[Theory]
	[InlineData(HttpStatusCode.OK)]
	[InlineData(HttpStatusCode.InternalServerError)]
	public void Upload_SendsEveryFileCountsItsBytesAndDeletesThem_OrThrows(HttpStatusCode status)
	{
		Task server = Task.Run(() =>
		{
			while (true)
			{
				HttpListenerContext context;
				// Either exception means the listener was closed, so the loop returns.
				try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
				using (StreamReader reader = new StreamReader(context.Request.InputStream))
				{
					string body = reader.ReadToEnd();
					// The lock guards the list against the test thread reading it.
					lock (received)
						received.Add(body);
				}
				context.Response.StatusCode = (int)status;
				context.Response.Close();
			}
		});

		// The "N" format gives 32 hex digits without dashes; the last assertion looks for temp
		// files whose names start with it.
		ProgramConfig config = new ProgramConfig { Guid = System.Guid.NewGuid().ToString("N") };
		MosaicRendering rendering = new MosaicRendering { BlendValue = 20 };
		using (SKBitmap bitmap = new SKBitmap(64, 48))
		{
			bitmap.Erase(SKColors.Coral);
			rendering.SetBitmapData(bitmap);
		}
		MosaicSolution solution = new MosaicSolution { Param = new MosaicSolutionParam("TileSize [cm]", "2") };
		solution.Renderings.Add(rendering);
		MosaicType type = new MosaicType { PreprocessorType = lorrira.Mosaic.Preprocessor.PreprocessorTypes.Classic };
		type.Solutions.Add(solution);
		RapidMosaicData data = new RapidMosaicData { PrintSize = config.PrintSize };
		CountingProgress progress = new CountingProgress();
		// A static setting, so every upload in this test goes to the in-test listener.
		RapidUploadHelper.UploadUrl = url;

		void Upload() => RapidUploadHelper.Upload(solution, type, data, rendering, config,
			new MultibleFileUploadHelper(progress), Path.Combine(root, "photos.fmedb2"));

		if (status == HttpStatusCode.OK)
		{
			Upload();
			// The picture (one part), the data file and the preview, each as a multipart form.
			Assert.Equal(3, received.Count);
			Assert.All(received, r => Assert.Contains("name=file; filename=", r));
			Assert.Contains(received, r => r.Contains("upload_blend=20"));
			Assert.True(progress.Announced > 0);
			Assert.Equal(progress.Announced, progress.Done);
		}
		else
		{
			Assert.Throws<HttpRequestException>(Upload);
		}

		Assert.Empty(Directory.GetFiles(Path.GetTempPath(), config.Guid + "*"));
	}
}
