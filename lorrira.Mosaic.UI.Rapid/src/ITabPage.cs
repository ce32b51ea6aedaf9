using lorrira.Utils.Localization;
using lorrira.Utils.Progress;

namespace lorrira.Mosaic.UI.Rapid
{
    public enum TabTypes
    {
        Creater,
        Viewer,
        Settings,
        Info,
        Progress
    }

    /// <summary>
    /// Common interface for all tab pages
    /// </summary>
    public interface ITabPage : INamedObject
    {
        ProgramConfig ProgramConfig { get; set; }
        TabManager TabManager { get; set; }

        /// <summary>
        /// Pages are activated with OnActivate and OnDeactivate; TabManager calls these methods and
        /// does not subscribe to the events.
        /// </summary>
        event EventHandler PageActivate;
        event EventHandler PageDeactivate;

        void OnActivate(object sender, EventArgs e);
        void OnDeactivate(object sender, EventArgs e);
    }

    /// <summary>
    /// Role of the page that collects the calculation's input; TabManager uses it as an ITabPage.
    /// </summary>
    public interface ITabPageCreate : ITabPage
    {
    }

    /// <summary>
    /// Role of the first page shown at start; the create page may fill it too, and TabManager then
    /// registers that page only once.
    /// </summary>
    public interface ITabPageWelcome : ITabPage
    {
    }

    /// <summary>
    /// Interface for the tab page to show progress
    /// </summary>
    public interface ITabPageProgress : ITabPage, INamedObject
    {
        IProgressManager ProgressManager { get; }
        /// <summary>
        /// May be null; the upload path assumes it is set.
        /// </summary>
        IProgressManager? ProgressManagerMain { get; }

        bool IsCanceled { get; }

        void ShowError(Exception error);
    }

    /// <summary>
    /// TabManager checks ConfigIsValid and IsDirty before leaving this page, and SaveConfig runs
    /// only after the user confirms.
    /// </summary>
    public interface ITabPageSetup : ITabPage, INamedObject
    {
        ProgramConfig Config { get; set; }

        bool ConfigIsValid();

        bool IsDirty { get; }

        void SaveConfig();
    }

    public interface ITabPageView : ITabPage, INamedObject
    {
        /// <summary>
        /// May throw; TabManager then stays on the current page instead of switching to the viewer.
        /// </summary>
        void OpenFile(string fileName);
    }

    /// <summary>
    /// Navigation button behavior needed by TabManager (avoids WinForms / Avalonia assembly dependencies)
    /// </summary>
    public interface ITabButton
    {
        event EventHandler TabButtonClick;
        string ButtonText { get; set; }
        bool IsActive { get; set; }
        bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Container able to host tab pages (UserControl in WinForms, any control in Avalonia)
    /// </summary>
    public interface ITabContainer
    {
        /// <summary>
        /// Shows the given page inside the container
        /// </summary>
        void ShowTab(ITabPage page);
    }
}
