using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using PriraRen;

[assembly: AvaloniaTestApplication(typeof(PriraRen.Tests.TestAppBuilder))]

namespace PriraRen.Tests;

/// <summary>
/// Runs the tests on the program's own App (its resources and styles) on Avalonia's headless
/// platform, with the settings, session and history files in a fresh folder.
/// </summary>
public static class TestAppBuilder
{
    public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "priraren-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void UseFreshFolders()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataFolder, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataFolder, "data"));
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
