using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace PriraRen.Tests;

/// <summary>
/// The tray menu App.axaml declares, and the history App keeps under Previous Capture.
/// </summary>
public class TrayTests
{
    [AvaloniaFact]
    public void The_tray_menu_holds_its_five_items_and_Previous_Capture_the_last_five_links()
    {
        var app = App.CurrentApp!;
        var items = TrayIcon.GetIcons(app)!.Single().Menu!.Items.OfType<NativeMenuItem>().ToList();
        Assert.Equal(new[] { "Capture Area", "Previous Capture", "Open App", "Help", "Exit" }, items.Select(i => i.Header));

        // Six captures, one more than the menu keeps.
        for (var i = 1; i <= 6; i++) app.ProcessNewCapture($"http://127.0.0.1:5080/screenshot/{i}");

        // Only the latest five stay under Previous Capture.
        Assert.Equal(5, items[1].Menu!.Items.Count);
        var saved = File.ReadAllText(Path.Combine(TestAppBuilder.DataFolder, "data", "PriraRen", "history.json"));
        // The history file lists the newest capture first and drops the oldest, number 1.
        Assert.StartsWith("[{\"Url\":\"http://127.0.0.1:5080/screenshot/6\"", saved);
        Assert.DoesNotContain("/screenshot/1\"", saved);
    }
}
