using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using PriraRen;

[assembly: AvaloniaTestApplication(typeof(PriraRen.Tests.TestAppBuilder))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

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
        // The folders must exist: Environment.GetFolderPath answers "" for a missing one.
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(DataFolder, folder)).FullName);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
