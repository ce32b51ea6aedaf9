/*
 * Coordinates a tabbed UI in which each page is paired with one navigation button, and runs the
 * mosaic calculation and the picture upload on background workers. RegisterComponents must come
 * first: it resolves the pages, stores the container and fills two inverse maps between pages and
 * buttons. Initialize then loads the program config, hands it to every page and shows the first
 * page. Every page switch gives the new page the shared ProgramConfig and saves it, so settings
 * changed on one page reach the next. While a calculation or upload runs, every button except the
 * progress button is disabled until the completion handler enables them again.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using lorrira.Mosaic.Defines;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.IO;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;
using lorrira.Utils.UI;

namespace lorrira.Mosaic.UI.Rapid
{
    public class TabManager : INamedObject
    {
        /// <summary>
        /// Page-to-button map; its keys are the set of registered pages, and its insertion order is
        /// the order in which buttons are enabled or highlighted.
        /// </summary>
        private Dictionary<ITabPage, ITabButton> tabButtons = new Dictionary<ITabPage, ITabButton>();
        /// <summary>
        /// Inverse of tabButtons, filled from it in RegisterComponents, so a clicked button can be
        /// turned back into its page.
        /// </summary>
        private Dictionary<ITabButton, ITabPage> tabPages = new Dictionary<ITabButton, ITabPage>();

        /// <summary>
        /// Page currently shown; it is set only at the end of SwitchPage, after the new page has
        /// been activated.
        /// </summary>
        private ITabPage activePage;
        private ITabContainer container;
        private ITabPageCreate createPage;
        private RapidMosaicCreator mosaicCreator;
        private ProgramConfig programConfig;
        private ITabPageProgress progressPage;
        private ITabPageSetup setupPage;
        private ITabPageView viewPage;
        private ITabPageWelcome welcomePage;
        public ProgramConfig ProgramConfig => programConfig;

        public string ObjectName => "Rapid.TabManager";

        /// <summary>
        /// When set, its result replaces the built-in order address opened after an upload.
        /// </summary>
        public Func<string> OrderUrlProvider { get; set; }

        /// <summary>
        /// Calling OnDeactivate lets the active page write its state into the config before it is
        /// saved; activePage is left set, so a later switch deactivates it a second time.
        /// </summary>
        public void SaveActivePage()
        {
            if (activePage != null)
            {
                activePage.OnDeactivate(this, EventArgs.Empty);
            }

            programConfig?.Save();
        }

        public void Initialize()
        {
            LoadProgramConfig();

            // The pages were resolved before the config was loaded; each gets it now, so a page
            // used before its first switch (the viewer opening a project) sees the settings.
            foreach (ITabPage page in tabButtons.Keys)
            {
                page.ProgramConfig = programConfig;
            }

            var commandLineArgs = Environment.GetCommandLineArgs();
            // A ".rap" file passed as the last command-line argument opens directly in the viewer;
            // otherwise, or when it does not open, the welcome page is shown, or the create page
            // when no welcome page resolved.
            var firstPage = (ITabPage)welcomePage ?? createPage;
            // The argument must both end in ".rap" (case ignored) and exist as a file; otherwise
            // the viewer is not asked to open anything.
            if (commandLineArgs.Length > 1 && commandLineArgs[^1].EndsWith(".rap", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(commandLineArgs[^1]))
            {
                try
                {
                    viewPage.OpenFile(commandLineArgs[^1]);
                    firstPage = viewPage;
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, LogType.Error, ObjectName, "Opening '{0}' failed.", commandLineArgs[^1]);
                }
            }

            SwitchPage(firstPage);

            // Clears any disabled state so every registered button is clickable at start.
            EnDisableButtons(false);
        }

        public void RegisterComponents(ITabContainer container, ITabButton btnWelcome, ITabButton btnCreate,
            ITabButton btnView, ITabButton btnSetup, ITabButton btnProgress)
        {
            // Pages are resolved before the maps are rebuilt, so the maps always hold the
            // instances from this call.
            ResolvePages();

            this.container = container;

            // Mapping of buttons and pages
            tabButtons.Clear();
            tabPages.Clear();

            // Add custom pages and buttons here
            tabButtons.Add(createPage, btnCreate);
            tabButtons.Add(viewPage, btnView);
            tabButtons.Add(setupPage, btnSetup);
            tabButtons.Add(progressPage, btnProgress);

            // Dictionary.Add throws on a duplicate key, so when the create page also fills the
            // welcome role it keeps the create button and the welcome button gets no page.
            if (welcomePage != null && !tabButtons.ContainsKey(welcomePage))
            {
                tabButtons.Add(welcomePage, btnWelcome);
            }

            foreach (var kvPage in tabButtons!)
            {
                tabPages.Add(kvPage.Value, kvPage.Key);
                // Each button is subscribed once per registration; calling RegisterComponents
                // again with the same buttons would subscribe them again.
                kvPage.Value.TabButtonClick += TabButtonClick;
            }
        }

        public void StartCalculation()
        {
            // Switching first deactivates the current page and saves the config, so the search
            // paths read by GetDatabasePath below are the ones just saved.
            SwitchPage(progressPage);

            // Database path depends on the configured search paths
            programConfig.TmpDatabasePath = GetDatabasePath();
            // TmpDatabasePath is set before the creator is built because the creator receives this
            // same config object.
            mosaicCreator = new RapidMosaicCreator(programConfig, progressPage.ProgressManager, progressPage.ProgressManagerMain);
            EnDisableButtons(true);
            BackgroundWorker worker = new BackgroundWorker();
            // DoCalculation runs on a thread-pool thread; an exception thrown there arrives as
            // e.Error in OnCalculationCompleted instead of propagating here.
            worker.DoWork += mosaicCreator.DoCalculation;
            worker.RunWorkerCompleted += OnCalculationCompleted;
            worker.RunWorkerAsync();
        }

        public bool StartUploadFile(MosaicSolution? actualMosaicSolution, MosaicType? actualMosaicType,
            RapidMosaicData rapidMosaicData, int renderingIndex)
        {
            // A missing solution or type still goes through OnUploadCompleted, which opens the
            // order page and shows the viewer, yet the method reports false.
            if (actualMosaicSolution is null || actualMosaicType is null)
            {
                OnUploadCompleted(null, null);
                return false;
            }

            if (DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                    LocalizationService.Instance.GetString(this, "msgUploadPicture"),
                    LocalizationService.Instance.GetString(this, "msgUploadPictureTitle"),
                    IndependentMessageBoxButtons.YesNo, IndependentMessageBoxIcon.Question) ==
                IndependentDialogResult.Yes)
            {
                SwitchPage(progressPage);
                EnDisableButtons(true);

                // The rendering is looked up here, on the calling thread, before the worker
                // starts.
                MosaicRendering rendering = actualMosaicSolution.Renderings[renderingIndex];
                // Copied to a local so the worker lambda captures the config object current at
                // this moment.
                ProgramConfig programConfig = ProgramConfig;

                MultibleFileUploadHelper uploader = new MultibleFileUploadHelper(progressPage.ProgressManagerMain!);

                var worker = new BackgroundWorker();
                worker.DoWork += (_, _) =>
                    RapidUploadHelper.Upload(actualMosaicSolution, actualMosaicType, rapidMosaicData, rendering,
                        programConfig, uploader, GetDatabasePath());
                worker.RunWorkerCompleted += (s, e) =>
                {
                    // Failure shows an error box and returns to the viewer without opening the
                    // order page; only success reaches OnUploadCompleted.
                    if (e.Error != null)
                    {
                        OnUploadFailed(uploader, e.Error);
                        return;
                    }

                    OnUploadCompleted(s, EventArgs.Empty);
                };
                worker.RunWorkerAsync();

                return true;
            }

            // Answering No leaves the page and buttons unchanged.
            return false;
        }

        public bool ValidateStartCalculation(string inputPath, bool createCollage, IReadOnlyList<string> searchPaths,
            string outputPath)
        {
            // When a collage is created no input picture is needed, so both input checks are
            // skipped.
            if (!createCollage)
            {
                if (string.IsNullOrEmpty(inputPath))
                {
                    DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                        LocalizationService.Instance.GetString(this, "msgInputPictureNotGiven"),
                        LocalizationService.Instance.GetString(this, "msgInputPictureNotGivenTitle"),
                        IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
                    return false;
                }

                if (!File.Exists(inputPath))
                {
                    DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                        LocalizationService.Instance.GetString(this, "msgInputPictureNotExists", inputPath),
                        LocalizationService.Instance.GetString(this, "msgInputPictureNotExistsTitle"),
                        IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
                    return false;
                }
            }

            if (searchPaths == null || searchPaths.Count == 0)
            {
                DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                    LocalizationService.Instance.GetString(this, "msgSearchPathNotGiven"),
                    LocalizationService.Instance.GetString(this, "msgSearchPathNotGivenTitle"),
                    IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
                return false;
            }

            // Stops at the first missing directory and reports only that path.
            foreach (string path in searchPaths)
            {
                if (!Directory.Exists(path))
                {
                    DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                        LocalizationService.Instance.GetString(this, "msgSearchPathNotExists", path),
                        LocalizationService.Instance.GetString(this, "msgSearchPathNotExistsTitle"),
                        IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
                    return false;
                }
            }

            // An existing output file must be deleted before a run: Yes deletes it, No cancels
            // validation, and a failed delete reports the exception message.
            if (File.Exists(outputPath))
            {
                IMessageBox messageBox = DependencyResolver.Instance.Resolve<IMessageBox>()!;
                if (messageBox.Show(
                        LocalizationService.Instance.GetString(this, "msgOutputFileNotExistsDelete", outputPath),
                        LocalizationService.Instance.GetString(this, "msgOutputFileNotExistsDeleteTitle"),
                        IndependentMessageBoxButtons.YesNo, IndependentMessageBoxIcon.Question) ==
                    IndependentDialogResult.Yes)
                {
                    try
                    {
                        File.Delete(outputPath);
                    }
                    catch (Exception ex)
                    {
                        messageBox.Show(
                            LocalizationService.Instance.GetString(this, "msgOutputFileDeleteException", outputPath,
                                ex.Message),
                            LocalizationService.Instance.GetString(this, "msgOutputFileDeleteExceptionTitle"),
                            IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            // File.Exists returns false for an empty path, so an empty output path passes the
            // block above and is caught here.
            if (string.IsNullOrEmpty(outputPath))
            {
                DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                    LocalizationService.Instance.GetString(this, "msgOutputFileNotGiven"),
                    LocalizationService.Instance.GetString(this, "msgOutputFileNotGivenTitle"),
                    IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
                return false;
            }

            if (!FileExtension.IsWriteReadable(outputPath))
            {
                DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                    LocalizationService.Instance.GetString(this, "msgOutputFileWriteError", outputPath),
                    LocalizationService.Instance.GetString(this, "msgOutputFileWriteErrorTitle"),
                    IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// isProgress true disables every button but the progress button; false enables all of
        /// them. The progress button is enabled in both cases.
        /// </summary>
        private void EnDisableButtons(bool isProgress)
        {
            // Enable/Disable menu buttons, the progress button stays enabled
            foreach (var kv in this.tabButtons!)
            {
                if (kv.Key != this.progressPage)
                {
                    kv.Value.IsEnabled = !isProgress;
                }
                else
                {
                    kv.Value.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Generates a content-aware database file path based on the configured search paths.
        /// This ensures different database files for different photo collections, preventing
        /// cache contamination when switching between collections. The path includes a hash
        /// of the lower-cased search paths, making it filesystem-safe and unique.
        /// </summary>
        /// <returns>Path to a content-specific database file in the cache directory.</returns>
        private string GetDatabasePath()
        {
            // Build a stable key based on all configured search paths
            var pathKey = string.Join(";", programConfig.AllSearchPaths);

            // Create a safe filename component from the search paths
            // Replace invalid filename characters with hyphens
            var safeName = pathKey;
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalidChar, '-');
            }

            // Limit length to avoid overly long filenames
            if (safeName.Length > 80)
            {
                // For a 100-character name the first 20 characters are dropped; the hash below
                // still covers the full key.
                safeName = safeName.Substring(safeName.Length - 80); // keep the tail
            }

            // Only the hash input is lower-cased; the readable part keeps the original case.
            var hashInput = pathKey.ToLowerInvariant();
            var hashBytes = SHA1.HashData(Encoding.UTF8.GetBytes(hashInput));
            var hashHex = Convert.ToHexString(hashBytes);
            // The first 8 hex characters are the first 4 bytes of the SHA-1 digest, in upper case.
            var hashShort = hashHex.Substring(0, 8);

            // Keep a stable name for identical collections, resolution and effect
            var fileName = $"{safeName}_{programConfig.MaxDatabaseResolution}_{hashShort}_{DatabaseEffectName(programConfig.ColorEffect)}.fmedb2";

            var cacheDir = Path.Combine(MosaicDefines.CacheFolder, "databases");
            if (!Directory.Exists(cacheDir))
                Directory.CreateDirectory(cacheDir);

            return Path.Combine(cacheDir, fileName);
        }

        private static string DatabaseEffectName(lorrira.Utils.Graphics.ColorEffects effect)
        {
            // Sepia is written as "Sepia2"; every other effect uses its enum name.
            return effect switch
            {
                lorrira.Utils.Graphics.ColorEffects.Sepia => "Sepia2",
                _ => effect.ToString()
            };
        }

        /// <summary>
        /// Initializes or loads the program config.
        /// </summary>
        private void LoadProgramConfig()
        {
            // Any exception while loading falls back to a new default config, so programConfig is
            // set once this method returns.
            try
            {
                programConfig = ProgramConfig.Load();
            }
            catch
            {
                programConfig = new ProgramConfig();
            }
        }

        private void OnCalculationCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Buttons are enabled again before any other step, so they are usable on every outcome
            // below.
            EnDisableButtons(false);

            if (e.Error != null)
            {
                Logger.Log(e.Error, LogType.Error, ObjectName, "Calculation failed.");
                // On error the progress page stays visible and shows the exception.
                progressPage.ShowError(e.Error);
                return;
            }

            // A canceled run or a run that left no output file returns to the create page.
            if (progressPage.IsCanceled || !File.Exists(programConfig.OutputPath))
            {
                SwitchPage(createPage);
            }
            else
            {
                // When OpenFile throws, the failure is logged, the flag blocks the switch to the
                // viewer and the progress page shows the error.
                bool openFailed = false;
                try
                {
                    viewPage.OpenFile(programConfig.OutputPath);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, LogType.Error, ObjectName, "Opening '{0}' failed.", programConfig.OutputPath);
                    progressPage.ShowError(ex);
                    openFailed = true;
                }

                if (!openFailed)
                    SwitchPage(viewPage);
            }
        }

        private void OnUploadFailed(MultibleFileUploadHelper uploader, Exception error)
        {
            EnDisableButtons(false);
            Logger.Log(error, LogType.Error, ObjectName, "Upload failed.");

            // The message texts are looked up with the uploader as the localization owner, not
            // this manager.
            DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                string.Format(LocalizationService.Instance.GetString(uploader, "dlgErrorUploading"), error.Message),
                LocalizationService.Instance.GetString(uploader, "dlgErrorUploadingCaption"),
                IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);

            SwitchPage(viewPage);
        }

        private void OnUploadCompleted(object? sender, EventArgs? e)
        {
            EnDisableButtons(false);

            try
            {
                // UseShellExecute lets the operating system open the address in the default
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = OrderUrlProvider?.Invoke() ?? "https://shop.example/app/order?guid=" + programConfig.Guid,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to open the browser is logged only; the switch to the viewer still
                // happens.
                Logger.Log(ex, LogType.Info, ObjectName, "Failed to open order URL.");
            }

            SwitchPage(viewPage);
        }

        /// <summary>
        /// Resolution errors are logged and swallowed, so a page type that fails to resolve yields
        /// default instead of stopping the other pages.
        /// </summary>
        private T? ResolvePage<T>()
        {
            T? result = default;
            try
            {
                result = DependencyResolver.Instance.Resolve<T>();
            }
            catch (Exception ex)
            {
                Logger.Log(ex, LogType.Info, ObjectName, "Error resolving page for type '{0}'",
                    typeof(T).FullName);
            }

            if (result is ITabPage page)
            {
                // Unlike resolution errors, a failure while handing over config or manager is
                // logged and rethrown, ending ResolvePages.
                try
                {
                    // Before Initialize has loaded the config this hands over the field's current
                    // value.
                    page.ProgramConfig = this.programConfig;
                    page.TabManager = this;
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, LogType.Info, ObjectName, "Error setup page '{0}'", typeof(T).FullName);
                    throw;
                }
            }

            return result;
        }

        private void ResolvePages()
        {
            // Each role is resolved separately; one instance may fill several roles, which
            // RegisterComponents handles for the welcome role only.
            progressPage = ResolvePage<ITabPageProgress>();
            createPage = ResolvePage<ITabPageCreate>();
            viewPage = ResolvePage<ITabPageView>();
            setupPage = ResolvePage<ITabPageSetup>();
            welcomePage = ResolvePage<ITabPageWelcome>();
        }

        /// <summary>
        /// Sets IsActive on exactly the matching button and clears it on all others, including when
        /// btn matches none.
        /// </summary>
        private void SetActiveButton(ITabButton btn)
        {
            foreach (var kv in this.tabButtons!)
            {
                kv.Value.IsActive = kv.Value == btn;
            }
        }

        /// <summary>
        /// A null page is ignored. Order: give the page the config, deactivate the old page so it
        /// writes its state, save, show, highlight, then activate. Switching to the page already
        /// shown deactivates and reactivates it.
        /// </summary>
        private void SwitchPage(ITabPage page)
        {
            if (page != null)
            {
                Logger.Log(LogType.Debug, ObjectName, "Switching to page: {0}", page.ObjectName);

                // Update programConfig property of the new page
                page.ProgramConfig = programConfig;

                // Deactivate current page
                if (activePage != null)
                {
                    activePage.OnDeactivate(this, new EventArgs());
                }

                // Store current config
                programConfig.Save();

                // Show page in container
                container.ShowTab(page);

                // Highlight corresponding button
                if (tabButtons.ContainsKey(page))
                {
                    SetActiveButton(tabButtons[page]);
                }

                // Initialize page
                page.OnActivate(this, new EventArgs());

                // Set active flag
                activePage = page;
            }
        }

        private void TabButtonClick(object sender, EventArgs e)
        {
            // A sender that is not one of the mapped buttons is ignored.
            ITabButton btn = sender as ITabButton;
            if (tabPages.ContainsKey(btn))
            {
                ITabPage page = tabPages[btn];
                // Leaving the setup page is guarded; every other page switches straight away.
                if (activePage == setupPage)
                {
                    // An invalid setup config blocks the switch with no dialog here.
                    if (setupPage!.ConfigIsValid())
                    {
                        if (setupPage.IsDirty)
                        {
                            IndependentDialogResult result = DependencyResolver.Instance.Resolve<IMessageBox>()!.Show(
                                LocalizationService.Instance.GetString(this, "msgSettingsChangedSave"),
                                LocalizationService.Instance.GetString(this, "msgSettingsChangedSaveTitle"),
                                IndependentMessageBoxButtons.YesNoCancel, IndependentMessageBoxIcon.Question);
                            // Yes saves then switches, No switches and discards, Cancel stays on
                            // the setup page.
                            if (result == IndependentDialogResult.Yes)
                            {
                                setupPage.SaveConfig();
                                SwitchPage(page);
                            }
                            else if (result == IndependentDialogResult.No)
                                SwitchPage(page);
                        }
                        else
                            SwitchPage(page);
                    }
                }
                else
                    SwitchPage(page);
            }
        }
    }
}
