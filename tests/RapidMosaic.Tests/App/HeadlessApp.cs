using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using lorrira.Mosaic.UI.AvaloniaApp;
using lorrira.Utils.Localization;

[assembly: AvaloniaTestApplication(typeof(RapidMosaic.Tests.App.HeadlessApp))]

namespace RapidMosaic.Tests.App;

/// <summary>
/// The app's own App, set up as Program.BuildAvaloniaApp configures it, on the headless platform;
/// one session for the whole test assembly.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static HeadlessUnitTestSession Session =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HeadlessApp).Assembly);

    /// <summary>
    /// Runs an action on the session's UI thread, where the app itself switches the language:
    /// windows of earlier tests may still listen to it.
    /// </summary>
    public static void OnUiThread(Action action) =>
        Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Closes a test's window and detaches its controls from the view models, which live on in the
    /// DependencyResolver, and from the app-wide language event: later tests switch the language
    /// on their own threads, and that must not reach controls that belong to the UI thread.
    /// </summary>
    public static void Close(Window window)
    {
        window.Close();
        foreach (var element in window.GetLogicalDescendants().OfType<StyledElement>().Prepend(window))
            element.ClearValue(StyledElement.DataContextProperty);

        var handlers = (Delegate?)typeof(LocalizationService)
            .GetField(nameof(LocalizationService.ActiveLanguageChanged), BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(LocalizationService.Instance);
        foreach (var handler in handlers?.GetInvocationList() ?? [])
            if (handler.Target is AvaloniaObject)
                LocalizationService.Instance.ActiveLanguageChanged -=
                    (EventHandler<LocalizationService.ActiveLanguageChangedEventArgs>)handler;
    }
}
