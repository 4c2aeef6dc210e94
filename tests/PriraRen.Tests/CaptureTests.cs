using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PriraRen.Views;
using Xunit;

namespace PriraRen.Tests;

/// <summary>
/// The global hotkey with real key events on the X display, and the overlay's selection handed to the
/// editor. tests/run.sh starts that display (Xvfb) at the size of the headless platform's screen.
/// </summary>
public class CaptureTests
{
    private static void Xdotool(string keys)
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "These tests need an X display.");
        using var process = Process.Start("xdotool", keys)!;
        process.WaitForExit();
    }

    private static bool WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 1500)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    [AvaloniaFact]
    public void The_hotkey_needs_its_modifiers_on_either_side_allows_extra_ones_and_can_be_suppressed()
    {
        var fired = 0;
        using var hotKey = new CrossPlatformHotKey(0x0002, 0x35, () => fired++); // Ctrl + 5
        Thread.Sleep(500);
        bool Fires(string keys)
        {
            var before = fired;
            Xdotool(keys);
            return WaitFor(() => fired > before);
        }

        Assert.True(Fires("key ctrl+5"));
        Assert.False(Fires("key 5"));
        Assert.False(Fires("key alt+5"));
        Assert.True(Fires("keydown 105 key 5 keyup 105")); // keycode 105 is Control_R
        Assert.True(Fires("key ctrl+shift+5"));

        CrossPlatformHotKey.IsSuppressed = true;
        try { Assert.False(Fires("key ctrl+5")); }
        finally { CrossPlatformHotKey.IsSuppressed = false; }
        Assert.True(Fires("key ctrl+5"));
    }

    private static readonly List<Window> Opened = new();

    static CaptureTests() => Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));

    private static List<Window> WatchWindows()
    {
        Opened.Clear();
        return Opened;
    }

    private static byte[] Pixels(Bitmap bitmap, PixelRect rect)
    {
        var stride = rect.Width * 4;
        var buffer = new byte[stride * rect.Height];
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try { bitmap.CopyPixels(rect, handle.AddrOfPinnedObject(), buffer.Length, stride); }
        finally { handle.Free(); }
        return buffer;
    }

    [AvaloniaFact]
    public void A_drag_opens_one_editor_with_exactly_the_selected_pixels()
    {
        var opened = WatchWindows();
        var overlay = new OverlayWindow();
        overlay.Show();
        var screenshot = (Bitmap)overlay.FindControl<Image>("FullScreenImage")!.Source!;

        overlay.MouseDown(new Point(100, 80), MouseButton.Left);
        overlay.MouseMove(new Point(300, 230));
        overlay.MouseUp(new Point(300, 230), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        var editor = Assert.Single(opened.OfType<EditorWindow>());
        var cropped = (Bitmap)editor.FindControl<Image>("BackgroundImage")!.Source!;
        Assert.Equal(new PixelSize(200, 150), cropped.PixelSize);
        Assert.Equal(Pixels(screenshot, new PixelRect(100, 80, 200, 150)), Pixels(cropped, new PixelRect(0, 0, 200, 150)));
        Assert.False(overlay.IsVisible);
        editor.Close();
    }

    /// <summary>
    /// Opens the overlay as the tray's Capture Area does, while a button in the main window holds the focus.
    /// </summary>
    private static OverlayWindow OpenOverlayFromTheTray(MainWindow main)
    {
        var button = main.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible);
        button.Focus();
        Assert.True(button.IsFocused);

        var captureArea = TrayIcon.GetIcons(App.CurrentApp!)!.Single().Menu!.Items.OfType<NativeMenuItem>().First();
        ((INativeMenuItemExporterEventsImplBridge)captureArea).RaiseClicked();
        Dispatcher.UIThread.RunJobs();
        return Opened.OfType<OverlayWindow>().Last();
    }

    [AvaloniaFact]
    public void Ctrl_A_opens_the_editor_on_the_whole_screen_and_Esc_opens_nothing_though_another_window_had_the_focus()
    {
        var opened = WatchWindows();
        var main = new MainWindow();
        main.Show();
        var overlay = OpenOverlayFromTheTray(main);
        var screenshot = (Bitmap)overlay.FindControl<Image>("FullScreenImage")!.Source!;

        overlay.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        overlay.KeyRelease(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        Dispatcher.UIThread.RunJobs();

        var editor = Assert.Single(opened.OfType<EditorWindow>());
        Assert.Equal(screenshot.PixelSize, ((Bitmap)editor.FindControl<Image>("BackgroundImage")!.Source!).PixelSize);
        editor.Close();

        overlay = OpenOverlayFromTheTray(main);
        overlay.KeyRelease(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Dispatcher.UIThread.RunJobs();
        Assert.False(overlay.IsVisible);
        Assert.Single(opened.OfType<EditorWindow>());
        main.Close();
    }
}
