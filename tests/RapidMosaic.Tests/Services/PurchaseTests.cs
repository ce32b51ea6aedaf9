/*
 * Runs the purchase dialog's view model against a local HTTP peer that DesktopApi.Host points to.
 * Buying creates a purchase, then polls its status until it is paid or the wait is cancelled. One
 * test keeps the purchase pending and cancels. The other answers paid with a licence file that
 * fails verification, for both the pro licence and a single result. Dispose restores the host, the
 * app data folder and the licence state.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.Localization;

namespace RapidMosaic.Tests.Services;

/// <summary>
/// The purchase overlay against a shop peer on 127.0.0.1 that answers the purchase calls.
/// </summary>
[Collection("Global")]
public sealed class PurchaseTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("purchase-").FullName;
    /// <summary>
    /// The host is read when the test instance is built, before any ShopPeer overwrites it.
    /// </summary>
    private readonly string hostBefore = DesktopApi.Host;

    public PurchaseTests()
    {
        MosaicDefines.AppDataFolderOverride = folder;
        LicenseManager.Reset();
    }

    public void Dispose()
    {
        DesktopApi.Host = hostBefore;
        MosaicDefines.AppDataFolderOverride = null;
        LicenseManager.Reset();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task BuyProWaitsForAnUnpaidPurchaseUntilCancelled()
    {
        using ShopPeer shop = new("""{"data":{"status":"PENDING","file":null}}""");
        PurchaseDialogViewModel dialog = new(Offer(), new ProgramConfig(), null!);

        dialog.BuyProCommand.Execute(null);
        // The first status request shows that the purchase was created and polling has begun.
        await Until(() => shop.StatusRequests > 0);
        Assert.True(dialog.IsWaitingPro);
        dialog.CancelWaitCommand.Execute(null);
        await Until(() => !dialog.IsWaiting);

        // Cancelling only ends the wait: the dialog shows an error, reports no purchase and does
        // not complete.
        Assert.Equal(LocalizationService.Instance.GetString("Avalonia.Purchase", "msgNotCompleted"), dialog.ErrorText);
        Assert.False(dialog.WasPurchased);
        Assert.False(dialog.Completion.IsCompleted);
    }

    [Fact]
    public async Task PaidFileThatDoesNotVerifyInstallsNothing()
    {
        string resultId = new('a', 64);
        using ShopPeer shop = new("""{"data":{"status":"PAID","file":"<License><Name>Test</Name><Email>t@example.com</Email><UnlockedFeatures>3</UnlockedFeatures><Expires>false</Expires><Signature>AAAA</Signature></License>"}}""");
        PurchaseDialogViewModel pro = new(Offer(), new ProgramConfig(), null!);
        // A result purchase, for a 64-character result id.
        PurchaseDialogViewModel result = new(Offer(), resultId, "Classic", "30 x 40 cm", new ProgramConfig(), null!);

        pro.BuyProCommand.Execute(null);
        result.BuyResultCommand.Execute(null);
        // Both purchases run at once against the same peer and receive the same status body.
        await Until(() => pro.HasError && result.HasError);

        string failed = LicenseImportText("msgPurchaseInstallFailed");
        Assert.Equal(failed, pro.ErrorText);
        Assert.Equal(failed, result.ErrorText);
        Assert.False(pro.WasPurchased || result.WasPurchased);
        Assert.False(LicenseManager.IsProfessional);
        Assert.False(File.Exists(LicenseManager.LicenseFileName));
        Assert.False(ResultUnlockManager.IsUnlocked(resultId));
    }

    private static string LicenseImportText(string key) => LocalizationService.Instance.GetString("Avalonia.License", key).Trim();

    private static PurchaseOfferData Offer() => new() { Enabled = true, Available = true, ProPrice = "49 €", ResultPrice = "9 €" };

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms up to 200 times, about ten seconds, and the final assert turns a
        // timeout into a failure instead of a hang.
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Answers POST purchases with a token (and an empty link, so no browser opens) and every
    /// status request with the given body; DesktopApi.Host points at it while it runs.
    /// </summary>
    private sealed class ShopPeer : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly string status;
        private int statusRequests;

        public ShopPeer(string status)
        {
            this.status = status;
            // Binding to port 0 lets the OS pick a free port, and the probe is stopped so
            // HttpListener can take that port.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            DesktopApi.Host = $"http://127.0.0.1:{port}";
            // Serving runs on a pool thread, and the test polls StatusRequests instead of awaiting
            // it.
            _ = Task.Run(ServeAsync);
        }

        /// <summary>
        /// The count is incremented on the serving thread with Interlocked, so it is read with
        /// Volatile.Read from the test thread.
        /// </summary>
        public int StatusRequests => Volatile.Read(ref statusRequests);

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes the pending wait throw, which ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = context.Request.Url!.AbsolutePath;
                string body = "{}";
                // The POST that creates a purchase ends in /purchases. Status polls go to a path
                // below /purchases/, are counted and get the fixed status body. Any other path
                // gets 404 with an empty JSON object.
                if (context.Request.HttpMethod == "POST" && path.EndsWith("/purchases"))
                    body = """{"data":{"token":"t-1","url":""}}""";
                else if (path.Contains("/purchases/"))
                {
                    Interlocked.Increment(ref statusRequests);
                    body = status;
                }
                else
                    context.Response.StatusCode = 404;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it and frees the connection for the next request.
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
