using Avalonia;
using Avalonia.Headless;
using lorrira.Mosaic.UI.AvaloniaApp;

[assembly: AvaloniaTestApplication(typeof(RapidMosaic.Tests.App.HeadlessApp))]

namespace RapidMosaic.Tests.App;

/// <summary>
/// The app's own App, set up as Program.BuildAvaloniaApp configures it, on the headless platform.
/// UI tests run through <c>HeadlessUnitTestSession.GetOrStartForAssembly</c>, one session for the
/// whole test assembly.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static HeadlessUnitTestSession Session =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HeadlessApp).Assembly);
}
