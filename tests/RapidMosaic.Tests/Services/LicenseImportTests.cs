/*
 * Drives licence import through a real window in the headless app. A proxy acts as the window's
 * storage provider and picks a licence file with a made-up signature. A recorder replaces the
 * app's message box to catch what the user is told. The import must return false, keep the
 * standard version, write no licence file and show exactly one message. The app data folder
 * override and the message box registration are put back afterwards.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.TabManagement;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.UI;
using RapidMosaic.Tests.App;

namespace RapidMosaic.Tests.Services;

/// <summary>
/// Licence import as the settings page and the purchase overlay start it: pick a file, hear the outcome.
/// </summary>
[Collection("Global")]
public sealed class LicenseImportTests
{
    [Fact]
    public async Task MadeUpLicenceFileIsRefusedWithItsReasonAndLeavesStandard()
    {
        string folder = Directory.CreateTempSubdirectory("licence-import-").FullName;
        string file = Path.Combine(folder, "made-up.lic");
        File.WriteAllText(file, "<License><Name>Made Up</Name><Email>m@example.com</Email><UnlockedFeatures>3</UnlockedFeatures><Expires>false</Expires><Signature>Zm9v</Signature></License>");
        MosaicDefines.AppDataFolderOverride = folder;
        LicenseManager.Reset();
        IMessageBox? before = null;
        // Resolve throws InvalidOperationException when nothing is registered yet, and then there
        // is no box to put back.
        try { before = DependencyResolver.Instance.Resolve<IMessageBox>(); } catch (InvalidOperationException) { }
        MessageRecorder messages = new();
        // It is registered for the whole application, so the import's message lands in the
        // recorder.
        DependencyResolver.Instance.RegisterObject(typeof(IMessageBox), messages, InstanceScope.SingleInstancePerApplication);
        try
        {
            bool imported = await HeadlessApp.Session.Dispatch(async () =>
            {
                Window owner = new();
                // The headless platform has no file picker: this window's picker picks the file.
                typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(owner, Picked.Create<IStorageProvider>(file));
                owner.Show();
                try { return await LicenseImport.ImportAsync(owner); }
                finally { HeadlessApp.Close(owner); }
            }, CancellationToken.None);

            Assert.False(imported);
            Assert.True(LicenseVerify.IsStandardVersion);
            Assert.False(File.Exists(LicenseManager.LicenseFileName));
            // The expected text is the trimmed msgImportFailed template with the not-valid reason
            // filled in.
            string refusal = string.Format(LocalizationService.Instance.GetString(LicenseImport.LocSection, "msgImportFailed").Trim(),
                LocalizationService.Instance.GetString("Licensing", "errorLicenseNotValid"));
            Assert.Equal(refusal, Assert.Single(messages.Texts));
        }
        finally
        {
            if (before != null)
                DependencyResolver.Instance.RegisterObject(typeof(IMessageBox), before, InstanceScope.SingleInstancePerApplication);
            MosaicDefines.AppDataFolderOverride = null;
            LicenseManager.Reset();
            Directory.Delete(folder, true);
        }
    }

    private sealed class MessageRecorder : IMessageBox
    {
        /// <summary>
        /// Texts are kept in the order they were shown.
        /// </summary>
        public List<string> Texts { get; } = [];
        /// <summary>
        /// Every overload ends here and answers OK, so caption, buttons and icon are ignored.
        /// </summary>
        public IndependentDialogResult Show(string text) { Texts.Add(text); return IndependentDialogResult.OK; }
        public IndependentDialogResult Show(string text, string caption) => Show(text);
        public IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons) => Show(text);
        public IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons, IndependentMessageBoxIcon icon) => Show(text);
    }

    /// <summary>A file picker that picks the given file; it answers only what the import reads.</summary>
    public class Picked : DispatchProxy
    {
        private string path = string.Empty;

        /// <summary>
        /// Create&lt;T, Picked&gt; builds a class that implements T and derives from Picked, and
        /// the cast reaches that instance to store the path.
        /// </summary>
        public static T Create<T>(string path)
        {
            T proxy = Create<T, Picked>();
            ((Picked)(object)proxy!).path = path;
            return proxy;
        }

        /// <summary>
        /// Property getters arrive as get_ methods. The picker answers with a one-file list whose
        /// file is another proxy over the same path, giving its path as a Uri and its name as the
        /// file name. Any other call throws NotSupportedException with the method's name, so a new
        /// call from the import shows up at once.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name switch
        {
            nameof(IStorageProvider.OpenFilePickerAsync) => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile>(path)]),
            "get_" + nameof(IStorageItem.Path) => new Uri(path),
            "get_" + nameof(IStorageItem.Name) => System.IO.Path.GetFileName(path),
            "Dispose" => null,
            _ => throw new NotSupportedException(method?.Name)
        };
    }
}
