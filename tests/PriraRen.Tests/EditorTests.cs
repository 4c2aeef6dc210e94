using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Text.Json;
using PriraRen.ViewModels;
using PriraRen.ViewModels.Storages;
using PriraRen.Views;
using SkiaSharp;
using Xunit;

namespace PriraRen.Tests;

/// <summary>
/// The editor as the overlay opens it, on a white 400x300 capture.
/// </summary>
public class EditorTests
{
    /// <summary>
    /// Opens an EditorWindow on a plain white 400x300 bitmap. The save and upload tests expect this
    /// pixel size back.
    /// </summary>
    private static async Task<EditorWindow> OpenEditor()
    {
        var capture = new RenderTargetBitmap(new PixelSize(400, 300));
        using (var ctx = capture.CreateDrawingContext())
            ctx.FillRectangle(Brushes.White, new Rect(0, 0, 400, 300));
        var editor = new EditorWindow(capture);
        editor.Show();
        // The wait and the dispatcher drain let layout and the work the editor queues on opening
        // run before a test reads its controls. The expired-session test depends on that opening
        // work having run.
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();
        return editor;
    }

    /// <summary>Drags on the drawing surface, in its own coordinates.</summary>
    private static void Drag(EditorWindow editor, Point from, Point to)
    {
        var surface = editor.FindControl<Canvas>("DrawingSurface")!;
        // Headless mouse input takes window coordinates, so surface points are translated into the
        // window first.
        Point At(Point p) => surface.TranslatePoint(p, editor)!.Value;
        editor.MouseDown(At(from), MouseButton.Left);
        // One move to the midpoint and one to the end, so the tool sees movement before the
        // release.
        editor.MouseMove(At((from + to) / 2), RawInputModifiers.LeftMouseButton);
        editor.MouseMove(At(to), RawInputModifiers.LeftMouseButton);
        editor.MouseUp(At(to), MouseButton.Left);
    }

    /// <summary>Collects the Notification windows that open while an action runs.</summary>
    private static async Task<NotificationViewModel> WaitForNotification(Action action)
    {
        NotificationViewModel? shown = null;
        // A class handler sees every Notification window that opens. Disposing the subscription
        // removes it, so later tests are not caught by it.
        using var sub = Window.WindowOpenedEvent.AddClassHandler(typeof(Notification),
            (s, _) => shown = (NotificationViewModel)((Window)s!).DataContext!);
        action();
        // Polls for at most 200 x 50 ms, about 10 s.
        for (var i = 0; i < 200 && shown == null; i++)
            await Task.Delay(50);
        Assert.NotNull(shown);
        return shown!;
    }

    [AvaloniaFact]
    public async Task Draws_with_the_keyboard_tools_and_undoes_and_redoes_with_ctrl_z_and_ctrl_y()
    {
        var editor = await OpenEditor();
        var surface = editor.FindControl<Canvas>("DrawingSurface")!;

        // R gives a rectangle and E a line. The assertions below check which child each drag
        // produced.
        editor.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.None);
        Drag(editor, new Point(20, 20), new Point(120, 80));
        editor.KeyPressQwerty(PhysicalKey.E, RawInputModifiers.None);
        Drag(editor, new Point(150, 20), new Point(250, 80));
        Assert.IsType<Rectangle>(surface.Children[0]);
        Assert.IsType<Line>(surface.Children[1]);

        // Ctrl+Z removes only the last shape, and Ctrl+Y puts it back.
        editor.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Single(surface.Children);
        editor.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        Assert.Equal(2, surface.Children.Count);

        // Blur is Pro only: for a free user B leaves the line tool on.
        editor.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.None);
        Assert.True(editor.FindControl<RadioButton>("ToolLine")!.IsChecked);

        editor.FindControl<Button>("BtnClear")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(surface.Children);
        editor.Close();
    }

    [AvaloniaFact]
    public async Task Saves_a_png_of_the_capture_and_its_drawings_at_the_capture_pixel_size()
    {
        var editor = await OpenEditor();
        editor.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.None);
        // Dragged past the image, the rectangle is clamped to it.
        Drag(editor, new Point(10, 10), new Point(2000, 2000));

        // The bytes Save writes: CompressBitmapToPng of CaptureEditorAsync (the file picker has no
        // headless stand-in).
        var capture = await editor.CaptureEditorAsync();
        // CompressBitmapToPng is a private instance method, so it is reached by reflection with
        // its three arguments.
        var compress = typeof(EditorWindow).GetMethod("CompressBitmapToPng", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var png = (byte[])compress.Invoke(editor, new object?[] { capture, false, null })!;

        using var saved = SKBitmap.Decode(png);
        Assert.Equal((400, 300), (saved.Width, saved.Height));
        // The capture is shown scaled to ImageWrapper's width. For example, if the wrapper is 200
        // wide, the scale is 2 and surface x 11 reads pixel 22.
        var scale = 400 / editor.FindControl<Grid>("ImageWrapper")!.Bounds.Width;
        // The rectangle is an outline: its left edge near x 10 is coloured while its middle stays
        // white.
        Assert.NotEqual(SKColors.White, saved.GetPixel((int)(11 * scale), 150));
        Assert.Equal(SKColors.White, saved.GetPixel(200, 150));
        editor.Close();
    }

    [AvaloniaFact]
    public async Task Upload_puts_the_png_on_the_image_host_and_copies_its_link()
    {
        var host = Environment.GetEnvironmentVariable("PRIRAREN_UPLOAD_URL");
        Assert.False(string.IsNullOrEmpty(host), "PRIRAREN_UPLOAD_URL is not set: start stubs/ImageHost and point it there.");
        // A token valid for another hour counts as a live session. The finally clears it so other
        // tests run without one.
        GlobalState.AccessToken = "test-token";
        GlobalState.ExpireAt = DateTime.UtcNow.AddHours(1);
        // 6 here must come back as an expires_at six months ahead in the stub's confirm file.
        PrirarenViewModel.Current.SnapAutoRemove = 6;
        try
        {
            var editor = await OpenEditor();
            var clipboard = editor.Clipboard!;
            var shown = await WaitForNotification(() => editor.UploadImage(editor, new RoutedEventArgs()));

            Assert.Equal("Uploaded", shown.NotificationTitle);
            var link = await clipboard.GetTextAsync();
            Assert.Equal(link, shown.Url);
            Assert.StartsWith(host + "/screenshot/", link);
            // After a successful upload the editor hides.
            Assert.False(editor.IsVisible);

            using var http = new HttpClient();
            Assert.True((await http.GetAsync(link)).IsSuccessStatusCode);
            // The slug is whatever follows "/screenshot/". The stub serves the stored file at
            // /images/{slug}.png.
            var slug = link![(host + "/screenshot/").Length..];
            using var uploaded = SKBitmap.Decode(await http.GetByteArrayAsync(host + "/images/" + slug + ".png"));
            Assert.Equal((400, 300), (uploaded.Width, uploaded.Height));
            // The confirm call carries the Priraren storage's auto-remove time.
            using var confirm = JsonDocument.Parse(File.ReadAllText(
                System.IO.Path.Combine(Environment.GetEnvironmentVariable("IMAGEHOST_DIR")!, slug + ".json")));
            var expiresAt = confirm.RootElement.GetProperty("expires_at").GetDateTime();
            // Only the UTC dates are compared, so the seconds between the upload and this line do
            // not matter.
            Assert.Equal(DateTime.UtcNow.AddMonths(6).Date, expiresAt.ToUniversalTime().Date);
        }
        finally
        {
            GlobalState.AccessToken = null;
        }
    }

    [AvaloniaFact]
    public async Task Upload_to_an_unreachable_server_shows_upload_failed_and_the_editor_again()
    {
        GlobalState.AccessToken = "test-token";
        GlobalState.ExpireAt = DateTime.UtcNow.AddHours(1);
        try
        {
            var editor = await OpenEditor();
            // Port 9 on loopback is expected to have no listener, so the connection fails.
            editor.url = "http://127.0.0.1:9";
            var shown = await WaitForNotification(() => editor.UploadImage(editor, new RoutedEventArgs()));

            Assert.Equal("Upload failed", shown.NotificationTitle);
            Assert.False(string.IsNullOrEmpty(shown.NotificationText));
            Assert.True(editor.IsVisible);

            // The presign answers, but the server it names for the PUT is unreachable.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var presign = new HttpListener();
            presign.Prefixes.Add($"http://127.0.0.1:{port}/");
            presign.Start();
            // Only the first request is answered. The PUT it names then goes to the unreachable
            // port 9.
            _ = presign.GetContextAsync().ContinueWith(request =>
            {
                // Disposing the response closes it and sends the JSON body.
                using var response = request.Result.Response;
                response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(
                    new { url = "http://127.0.0.1:9/put", image_url = "http://127.0.0.1:9/i.png", slug = "s" }));
            });
            editor.url = $"http://127.0.0.1:{port}";
            shown = await WaitForNotification(() => editor.UploadImage(editor, new RoutedEventArgs()));
            Assert.Equal("Upload failed", shown.NotificationTitle);
            Assert.True(editor.IsVisible);

            // So do S3 and R2 uploads that fail, here on an endpoint they can't use.
            foreach (var (variable, upload) in new (string, Action)[] {
                ("AWS_ENDPOINT_URL_S3", () => editor.UploadS3(editor, new RoutedEventArgs())),
                ("PRIRAREN_R2_ENDPOINT", () => editor.UploadR2(editor, new RoutedEventArgs())) })
            {
                var endpoint = Environment.GetEnvironmentVariable(variable);
                Environment.SetEnvironmentVariable(variable, "http://127.0.0.1:9");
                try { shown = await WaitForNotification(upload); }
                finally { Environment.SetEnvironmentVariable(variable, endpoint); }
                Assert.Equal("Upload failed", shown.NotificationTitle);
                Assert.True(editor.IsVisible);
            }
            editor.Close();
        }
        finally
        {
            GlobalState.AccessToken = null;
        }
    }

    [AvaloniaFact]
    public async Task A_session_that_expired_minutes_ago_is_reloaded_when_the_editor_opens()
    {
        GlobalState.AccessToken = "expired-token";
        GlobalState.RefreshToken = "refresh-1";
        GlobalState.ExpireAt = DateTime.UtcNow.AddMinutes(-5);
        // Writes the expired session into the fresh data folder, where the editor finds it on
        // opening.
        SessionService.SaveCurrentSession();

        var editor = await OpenEditor();
        // The saved session no longer holds, so it is dropped instead of uploading with it.
        Assert.Null(GlobalState.AccessToken);
        editor.Close();
    }

    [Fact]
    public void GenerateImageName_is_20_base36_characters_starting_with_the_time()
    {
        var name = EditorWindow.GenerateImageName();

        Assert.Matches("^[0-9a-z]{20}$", name);
        // Base-36 milliseconds since 1970 take 8 digits until the year 2059.
        var ms = name[..8].Aggregate(0L, (acc, c) => acc * 36 + "0123456789abcdefghijklmnopqrstuvwxyz".IndexOf(c));
        // The name's time must not be in the future and must be at most 60 s old.
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms, 0, 60_000);
    }
}
