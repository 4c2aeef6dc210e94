/*
 * Shows a captured bitmap in an editor window where the user draws markup, then exports the result
 * to the clipboard or to one of three upload targets. On open, the window gives the view model the
 * screen's working area and the image's pixel size, centers itself, and calls
 * CaptureBackgroundAsync; it calls that again whenever the image wrapper's layout updates. While
 * the window is active, global hotkeys are suppressed. All four export handlers begin with
 * CaptureEditorAsync, which renders the image wrapper at the original image's pixel size; the
 * upload handlers then re-encode through CompressBitmapToPng and route failures through
 * ShowUploadFailed, which brings the editor back. Drawn controls are tracked on undo/redo stacks
 * alongside a step counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PriraRen.ViewModels.Storages;
using SkiaSharp;
using PriraRen.ViewModels;
using FilterQuality = SkiaSharp.SKFilterQuality;

namespace PriraRen.Views;

public partial class EditorWindow : Window
{
    private int _pixelSize = 1;
    public Color lineColor;
    public double thickness;
    public string? id;

    private Bitmap? _blurSourceBitmap;
    private Point? _blurSourceTopLeft;
    private ImageBrush? _currentBlurBrush;
    private Bitmap? _backgroundBitmap;

    /// <summary>
    /// Both focus and pointer entry reset the cursor to the plain arrow.
    /// </summary>
    protected override void OnGotFocus(GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        Cursor = new Cursor(StandardCursorType.Arrow);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        Cursor = new Cursor(StandardCursorType.Arrow);
    }

    /// <summary>
    /// Sets only one flag per call: GlobalHotKey on Windows, CrossPlatformHotKey on every other
    /// platform.
    /// </summary>
    private void SuppressHotkey(bool suppress)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            GlobalHotKey.IsSuppressed = suppress;
            return;
        }
        CrossPlatformHotKey.IsSuppressed = suppress;
    }

    public EditorWindow(Bitmap image)
    {
        InitializeComponent();
        // A tunnel-routed handler runs before the pressed child control's own bubble handlers, so
        // every press inside the window moves focus to FocusCatcher, even when the child later
        // marks the event handled.
        AddHandler(
            InputElement.PointerPressedEvent,
            (_, _) =>
            {
                FocusCatcher?.Focus();
            },
            RoutingStrategies.Tunnel);

        // The Opened handler below pattern-matches DataContext as EditorViewModel, so it has to be
        // assigned here, before the window opens.
        DataContext = new EditorViewModel();
        // The task is not awaited; the constructor continues once SetupPaintUiAsync reaches its
        // first await, so the event wiring at the top of that method is already done by then.
        try { _ = SetupPaintUiAsync(); } catch { }

        if (BackgroundImage != null)
            BackgroundImage.Source = image;

        // Hotkeys are suppressed only while this window is active; losing activation or closing
        // releases them again.
        Activated += (_, _) => SuppressHotkey(true);
        Deactivated += (_, _) => SuppressHotkey(false);
        Closed += (_, _) => SuppressHotkey(false);

        Opened += (_, __) =>
        {
            if (DataContext is EditorViewModel vm)
            {
                var scr = Screens.ScreenFromWindow(this) ?? Screens.Primary;
                // The working area is in device pixels and the image size in bitmap pixels, so
                // both arguments describe physical sizes.
                vm.SetViewportSize(
                    scr.WorkingArea.Width,
                    scr.WorkingArea.Height,
                    image.PixelSize.Width,
                    image.PixelSize.Height);
                // Centers the window within the working area of its screen, falling back to the
                // primary screen; the working area is in pixels, so the size is scaled to match.
                Position = new PixelPoint(
                    scr.WorkingArea.X + (int)((scr.WorkingArea.Width - Width * scr.Scaling) / 2),
                    scr.WorkingArea.Y + (int)((scr.WorkingArea.Height - Height * scr.Scaling) / 2));
            }

        };

        // Multicast handlers fire in subscription order, so this capture starts after the sizing
        // and centering handler above has run.
        Opened += async (_, __) =>
        {
            await CaptureBackgroundAsync();
        };

        if (ImageWrapper != null)
        {
            // The background is captured again on every layout pass of the wrapper, so it follows
            // size and zoom changes.
            ImageWrapper.LayoutUpdated += async (_, __) =>
            {
                await CaptureBackgroundAsync();
            };
        }
    }

    /// <summary>
    /// Sizes the window to the image plus room for chrome, capped by the screen, and switches to
    /// Uniform stretch only when the image is larger than the window. Example: a 1920x1080 screen
    /// with a 1000x600 image gives width min(1824, max(1040, 1422)) = 1422 and height min(918,
    /// max(760, 800)) = 800, so Stretch is None. A 3000-pixel-wide image gives width min(1824,
    /// 3040) = 1824, and since 3000 &gt; 1824, Stretch is Uniform.
    /// </summary>
    private void UpdateImageStretch(Bitmap image)
    {
        if (BackgroundImage == null) return;

        var currentScreen = Screens.ScreenFromWindow(this);
        var maxWidth = Math.Min(currentScreen.Bounds.Width * 0.95, Math.Max(image.PixelSize.Width + 40, 1422));
        var maxHeight = Math.Min(currentScreen.Bounds.Height * 0.85, Math.Max(image.PixelSize.Height + 160, 800));

        Width = maxWidth;
        Height = maxHeight;

        var screen = currentScreen.Bounds;
        double x = screen.X + (screen.Width - maxWidth) / 2;
        double y = screen.Y + (screen.Height - maxHeight) / 2;

        // Centered on the screen bounds, then raised by 60.
        Position = new PixelPoint((int)x, (int)(y - 60));

        BackgroundImage.Width = maxWidth;
        // Leaves 160 of the window height for the controls around the image.
        BackgroundImage.Height = maxHeight - 160;

        if (image.PixelSize.Width > maxWidth || image.PixelSize.Height > maxHeight)
        {
            BackgroundImage.Stretch = Avalonia.Media.Stretch.Uniform;
        }
        else
        {
            BackgroundImage.Stretch = Avalonia.Media.Stretch.None;
        }
    }
    /// <summary>
    /// Base address for the presign, confirm and share links; the PRIRAREN_UPLOAD_URL environment
    /// variable overrides the built-in default.
    /// </summary>
    public string url = Environment.GetEnvironmentVariable("PRIRAREN_UPLOAD_URL") ?? "https://www.imagehost.example";
    private double _bitmapScaleX = 1;
    private double _bitmapScaleY = 1;

    /// <summary>
    /// Writes the bitmap to a named file on the desktop; any exception is swallowed, so a failure
    /// has no effect on the caller.
    /// </summary>
    private void DebugSaveBitmap(Bitmap bmp, string fileName)
    {
        try
        {
            using var stream = File.OpenWrite(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                fileName));
            bmp.Save(stream);
        }
        catch (Exception)
        {
        }
    }

    private async Task SetupPaintUiAsync()
    {
        id = LoginVm?.ID;
        // Everything up to the first await runs synchronously inside the constructor call, so the
        // surface and button handlers are attached before the window is shown.
        DrawingSurface.PointerPressed += Surface_PointerPressed;
        DrawingSurface.PointerMoved += Surface_PointerMoved;
        DrawingSurface.PointerReleased += Surface_PointerReleased;

        BtnUndo.Click += (s, e) => PerformUndo();
        BtnRedo.Click += (s, e) => PerformRedo();
        BtnClear.Click += (s, e) => ClearAllDrawings();

        // Sets the undo/redo buttons from the stacks while both are still empty.
        UpdateUndoRedoButtons();

        try
        {
            DateTime? expireAt = GlobalState.ExpireAt;

            Console.WriteLine(GlobalState.ExpireAt.ToString()+"Hello");
            // Reloads the session when the token is empty, has expired or expires within 10
            // minutes.
            if (string.IsNullOrEmpty(GlobalState.AccessToken) || 
                (expireAt.HasValue && DateTime.UtcNow.AddMinutes(10.0) >= expireAt.Value))
            {
                await SessionService.LoadSessionIntoGlobal();
                // If the reload still leaves no token, the stored session is removed and the rest
                // of setup is skipped.
                if (GlobalState.AccessToken == null)
                {
                    SessionService.RemoveSession();
                    return;
                }
            }
        }
        catch (Exception)
        {
            // Any exception during the token check logs the user out and drops the stored session.
            App.CurrentApp.SharedAppViewModel.LoginVm.RemoveUser();
            SessionService.RemoveSession();
            Console.WriteLine("Token is missing or expired. Attempting to refresh...");
        }
    }
    /// <summary>
    /// Number given to the next step marker; it starts at 1.
    /// </summary>
    private int _nextStepNumber = 1;
    /// <summary>
    /// Drawn controls, newest on top; the redo stack holds controls taken off by undo.
    /// </summary>
    private readonly Stack<Control> _undoStack = new();
    private readonly Stack<Control> _redoStack = new();
    private Control? _drawingTool;
    private Point _startPoint;
    private IPointer? _capturedPointer;

    private bool _arrowPending;

    /// <summary>
    /// Clearing the stacks together with the surface means undo cannot bring back controls that
    /// were removed here.
    /// </summary>
    public void ClearAllDrawings()
    {
        if (DrawingSurface == null) return;
        DrawingSurface.Children.Clear();
        _undoStack.Clear();
        _redoStack.Clear();
        // With no steps left the next one is numbered 1 again.
        _nextStepNumber = 1;
        UpdateUndoRedoButtons();
    }
    private bool _hasMoved = false;
    public async Task<RenderTargetBitmap> CaptureEditorAsync()
    {
        // Awaiting an empty callback at Render priority lets queued layout and render work run
        // first, so the capture includes the latest strokes.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

        var orgW = (int)Math.Round(Vm.OriginalWidth);
        var orgH = (int)Math.Round(Vm.OriginalHeight);
        var bounds = ImageWrapper.Bounds;
        // The DPI maps the wrapper's logical size onto the original pixel size. Example: an
        // original 1920 wide shown in a 960-DIP wrapper gives 96 * 1920 / 960 = 192 DPI, so the
        // render fills all 1920 pixels.
        double dpiX = 96.0 * orgW / bounds.Width;
        double dpiY = 96.0 * orgH / bounds.Height;

        var rtb = new RenderTargetBitmap(
            new PixelSize(orgW, orgH),
            new Vector(dpiX, dpiY));
        rtb.Render(ImageWrapper);
        return rtb;
    }

    /// <summary>
    /// Round-trips the bitmap through SkiaSharp: it saves to a stream, decodes, optionally resizes,
    /// and re-encodes as PNG. Resizing happens only on macOS when scaleToLogical is set; every
    /// other case keeps the pixel size.
    /// </summary>
    private byte[] CompressBitmapToPng(RenderTargetBitmap bitmap, bool scaleToLogical = false,
        double? screenScaling = null)
    {
        var pixelSize = bitmap.PixelSize;

        int targetWidth = pixelSize.Width;
        int targetHeight = pixelSize.Height;
        if (scaleToLogical && OperatingSystem.IsMacOS())
        {
            // The explicit scaling wins, then the primary screen's scaling, then 2.0.
            var scaling = screenScaling ?? (this.Screens.Primary?.Scaling ?? 2.0);
            if (scaling <= 1.0)
            {
                // Example: at scaling 1.0, a 2560x1440 image is wider than 2000, so 2.0 is forced
                // and the output becomes 1280x720; a 1600x900 image stays as it is.
                if (pixelSize.Width > 2000 || pixelSize.Height > 1500)
                {
                    scaling = 2.0;
                    Console.WriteLine($"Forcing 2x scaling for high-res image: {pixelSize.Width}x{pixelSize.Height} -> {pixelSize.Width/2}x{pixelSize.Height/2}");
                }
            }
            
            if (scaling > 1.0)
            {
                // Example: 2880x1800 at scaling 2.0 becomes 1440x900; the division truncates
                // toward zero.
                targetWidth = (int)(pixelSize.Width / scaling);
                targetHeight = (int)(pixelSize.Height / scaling);
                Console.WriteLine($"Scaling from {pixelSize.Width}x{pixelSize.Height} to {targetWidth}x{targetHeight} (scale factor: {scaling})");
            }
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream);
        stream.Position = 0;

        using var skBitmap = SKBitmap.Decode(stream);

        SKBitmap? finalBitmap = null;

        if (targetWidth != pixelSize.Width || targetHeight != pixelSize.Height)
        {
            var imageInfo = new SKImageInfo(targetWidth, targetHeight);
            finalBitmap = skBitmap.Resize(imageInfo, FilterQuality.High);
        }
        else
        {
            finalBitmap = skBitmap;
        }

        using var image = SKImage.FromBitmap(finalBitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);

        // Only a resized copy is disposed here; the decoded bitmap is released by its own using
        // declaration.
        if (finalBitmap != skBitmap)
            finalBitmap?.Dispose();

        return data.ToArray();
    }

    public void OnMouseWheel(object sender, PointerWheelEventArgs e)
    {
        if (Vm == null) return;
        // Each wheel event moves the zoom by 0.1 in the scroll direction, then the result is
        // clamped to [0.1, 3.0]. Example: at 3.0, scrolling up gives 3.1, which clamps back to
        // 3.0.
        Vm.ZoomLevel += e.Delta.Y > 0 ? 0.1 : -0.1;
        Vm.ZoomLevel = Math.Max(0.1, Math.Min(3.0, Vm.ZoomLevel));
        e.Handled = true;
    }

    /// <summary>
    /// Never throws: a success status yields the deserialized response, and a failure status yields
    /// the body's "error" string or a generic message. Any exception, including a non-JSON error
    /// body, is returned as its message.
    /// </summary>
    public async Task<PresignedUrlResult> RequestPresignedUrl(string fileName, long fileSize, string fileType,
        string token)
    {
        try
        {
            var payload = new { fileName, fileSize, fileType };
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            var response = await client.PostAsync(url + "/api/upload", content);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // Case-insensitive matching lets the JSON keys differ in case from the response
                // type's property names.
                var data = JsonSerializer.Deserialize<PresignedUrlResponse>(
                    responseBody,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return new PresignedUrlResult { Success = true, Response = data, Error = null };
            }
            else
            {
                var errObj = JsonSerializer.Deserialize<JsonElement>(responseBody);
                string errorMessage = errObj.TryGetProperty("error", out var errProp)
                    ? errProp.GetString()
                    : "Request failed.";
                return new PresignedUrlResult { Success = false, Response = null, Error = errorMessage };
            }
        }
        catch (Exception ex)
        {
            return new PresignedUrlResult { Success = false, Response = null, Error = ex.Message };
        }
    }

    public static string GenerateImageName()
    {
        // Writes digits from the end of the buffer backwards. Thirteen base-36 digits are enough
        // for any ulong, since 36^13 exceeds 2^64. Example: 71 = 1*36 + 35 gives "1z"; zero gives
        // "0" because the do-while runs once.
        static string ToBase36(ulong value)
        {
            const string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
            Span<char> buffer = stackalloc char[13];
            int idx = buffer.Length;

            do
            {
                buffer[--idx] = chars[(int)(value % 36)];
                value /= 36;
            } while (value > 0);

            return new string(buffer[idx..]);
        }

        ulong timeMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string time36 = ToBase36(timeMs);

        // NextInt64 is non-negative, so the cast keeps its value.
        ulong r = (ulong)Random.Shared.NextInt64();
        string rand36 = ToBase36(r);

        // The time digits come first; the result is cut to 20 characters, or padded with '0' when
        // a small random value leaves it shorter.
        string combined = time36 + rand36;
        if (combined.Length < 20)
            combined = combined.PadRight(20, '0');

        return combined.Substring(0, 20);
    }

    /// <summary>
    /// Hides the editor behind a loading window, captures and shrinks the image to logical size,
    /// and uploads it to S3. On success, the returned string is copied, passed to ProcessNewCapture
    /// and shown in a notification, and then the editor closes.
    /// </summary>
    public async void UploadS3(object sender, RoutedEventArgs e)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // Falls back to a factor of 2.0 when no screen is found.
        var screenScaling = screen?.Scaling ?? 2.0;
        Loading loading = new Loading();
        PlaceAtBottomRight(loading, screen);
        loading.Show();

        this.Hide();
        using RenderTargetBitmap bmp = await CaptureEditorAsync();
        byte[] pngBytes = CompressBitmapToPng(bmp, scaleToLogical: true, screenScaling: screenScaling);
        AmazonS3Model model = new();
        string imageName = GenerateImageName();
        Task<string> uploadTask = model.UploadToS3(pngBytes, imageName);
        // The clipboard is taken from the loading window's top level.
        var clipboard = TopLevel.GetTopLevel(loading)?.Clipboard;

        string response;
        // An upload that fails shows the failure and the editor again, as the web upload does.
        try { response = await uploadTask; }
        catch (Exception ex)
        {
            ShowUploadFailed(loading, ex.Message, screen);
            return;
        }

        if (clipboard != null) await clipboard.SetTextAsync(response);
        loading.Close();
        App.CurrentApp.ProcessNewCapture(response);

        Notification resultWindow = new Notification();
        resultWindow.SetValues("Uploaded to S3", "Clipboard copied. Tap to view.", response);
        PlaceAtBottomRight(resultWindow, screen);
        resultWindow.Show();
        Close();
    }

    /// <summary>
    /// Same flow as UploadS3, aimed at R2, except that both the editor and the loading window drop
    /// Topmost before the loading window appears.
    /// </summary>
    public async void UploadR2(object sender, RoutedEventArgs e)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        var screenScaling = screen?.Scaling ?? 2.0;
        Loading loading = new Loading();
        PlaceAtBottomRight(loading, screen);
        Topmost = false;

        this.Hide();
        loading.Topmost = false;
        loading.Show();

        using RenderTargetBitmap bmp = await CaptureEditorAsync();
        byte[] pngBytes = CompressBitmapToPng(bmp, scaleToLogical: true, screenScaling: screenScaling);
        CloudflareR2Model model = new();
        string imageName = GenerateImageName();
        Task<string> uploadTask = model.UploadToR2(pngBytes, imageName);
        var clipboard = TopLevel.GetTopLevel(loading)?.Clipboard;

        string response;
        // An upload that fails shows the failure and the editor again, as the web upload does.
        try { response = await uploadTask; }
        catch (Exception ex)
        {
            ShowUploadFailed(loading, ex.Message, screen);
            return;
        }

        if (clipboard != null) await clipboard.SetTextAsync(response);
        loading.Close();

        App.CurrentApp.ProcessNewCapture(response);

        Notification resultWindow = new Notification();
        resultWindow.SetValues("Uploaded to R2", "Clipboard copied. Tap to view.", response);
        PlaceAtBottomRight(resultWindow, screen);
        resultWindow.Show();
        Close();
    }

    /// <summary>
    /// Closes the loading window, tells of the failure and shows the editor again, so the user can
    /// retry without losing the markup.
    /// </summary>
    private void ShowUploadFailed(Loading loading, string error, Screen? screen)
    {
        loading.Close();
        Notification failWindow = new Notification();
        failWindow.SetValues("Upload failed", error, null);
        PlaceAtBottomRight(failWindow, screen);
        failWindow.Show();
        this.Show();
    }

    /// <summary>
    /// The working area is in device pixels while window sizes are in DIPs, so the size and the
    /// 20-unit margin are multiplied by the scaling. Example: right 1920, bottom 1040, a 300x100
    /// view and scaling 1.5 give x = 1920 - 450 - 30 = 1440 and y = 1040 - 150 - 30 = 860. A null
    /// screen leaves the position unchanged.
    /// </summary>
    public void PlaceAtBottomRight(Window view, Screen screen)
    {
        if (screen != null)
        {
            int marginX = 20;
            int marginY = 20;

            int posX = (int)(screen.WorkingArea.Right - view.Width * screen.Scaling - (marginX * screen.Scaling));
            int posY = (int)(screen.WorkingArea.Bottom - view.Height * screen.Scaling - (marginY * screen.Scaling));

            view.Position = new PixelPoint(posX, posY);
        }
    }

    /// <summary>
    /// Polls with GET until a success status or until maxTries runs out; request exceptions count
    /// as not yet available. With the defaults, that is at most 20 tries with a 300 ms pause after
    /// each failure.
    /// </summary>
    private async Task<bool> WaitForImageAvailable(string imageUrl, int maxTries = 20, int delayMs = 300)
    {
        using var httpClient = new HttpClient();
        for (int i = 0; i < maxTries; i++)
        {
            try
            {
                // A fresh GUID query value on each try keeps every request distinct.
                string bust = imageUrl + "?cb=" + Guid.NewGuid().ToString();
                var resp = await httpClient.GetAsync(bust);
                if (resp.IsSuccessStatusCode)
                    return true;
            }
            catch
            {
            }

            await Task.Delay(delayMs);
        }

        return false;
    }


    /// <summary>
    /// Web upload in two stages: it obtains a presigned URL with the access token, PUTs the PNG
    /// there, and then confirms the upload and shares a link built from the returned slug. Without
    /// a token, the main window is shown and the editor stays open.
    /// </summary>
    public async void UploadImage(object sender, RoutedEventArgs e)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        var screenScaling = screen?.Scaling ?? 2.0;
        Loading loading = new Loading();
        PlaceAtBottomRight(loading, screen);
        
        this.Topmost = false;


        string? token = GlobalState.AccessToken;
        var expireAt = GlobalState.ExpireAt;

        if (string.IsNullOrEmpty(token))
        {
            App.CurrentApp.ShowMainWindow(0);
            return;
        }
        this.Hide();
        loading.Show();

        using RenderTargetBitmap bmp = await CaptureEditorAsync();
        // Unlike the S3 and R2 paths, the PNG keeps the captured pixel size.
        byte[] pngBytes = CompressBitmapToPng(bmp, scaleToLogical: false, screenScaling: screenScaling);
        long fileSize = pngBytes.Length;
        // The size sent for presigning is the exact byte count of the PNG that is then uploaded.
        Task<PresignedUrlResult> presignTask = RequestPresignedUrl(
            GenerateImageName(),
            fileSize,
            "image/png",
            token);


        using var ms = new MemoryStream(pngBytes);

        PresignedUrlResult presignedUrl = await presignTask;
        // Every field used below must be present; if any is missing, the upload takes the failure
        // path.
        if (!presignedUrl.Success || presignedUrl.Response == null ||
            presignedUrl.Response.url == null || presignedUrl.Response.image_url == null ||
            presignedUrl.Response.slug == null)
        {
            ShowUploadFailed(loading, presignedUrl.Error ?? "URL response is invalid.", screen);
            return;
        }


        using var content = new StreamContent(ms);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");

        HttpResponseMessage putResp;
        // A PUT that gets no answer takes the failure path below, like one that is refused.
        try { putResp = await SharedHttpClient.PutAsync(presignedUrl.Response.url!, content); }
        catch (Exception ex) { putResp = new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable) { Content = new StringContent(ex.Message) }; }
        if (putResp.IsSuccessStatusCode)
        {
            // The confirm request is started here and runs while the link is copied; the link
            // itself is built from the slug alone.
            Task<string> pageSlugTask = SendDataAfterUpload(
                presignedUrl.Response.slug!,
                presignedUrl.Response.image_url!, token!, TitleTextBox.Text, fileSize);

            var clipboard = TopLevel.GetTopLevel(loading)?.Clipboard;

            if (clipboard != null) await clipboard.SetTextAsync(url+"/screenshot/" + presignedUrl.Response.slug);
            loading.Close();
            App.CurrentApp.ProcessNewCapture(url+"/screenshot/" + presignedUrl.Response.slug);

            Notification resultWindow = new Notification();
            resultWindow.SetValues("Uploaded", "Clipboard copied. Tap to view.", url+"/screenshot/" + presignedUrl.Response.slug);
            PlaceAtBottomRight(resultWindow, screen);
            resultWindow.Show();
            Close();
            return;
        }
        else
        {
            // The body of the refused or synthesized response becomes the failure text.
            ShowUploadFailed(loading, await putResp.Content.ReadAsStringAsync(), screen);
            return;
        }

    }

    /// <summary>
    /// Posts the upload's metadata to the confirm endpoint and returns the slug whatever the
    /// response status. Timestamps use the round-trip "o" format.
    /// </summary>
    public async Task<string> SendDataAfterUpload(string slug, string imageUrl, string token, string title,
        long fileSize)
    {
        int monthsToAdd = PriraRen.ViewModels.Storages.PrirarenViewModel.Current.SnapAutoRemove;
        Console.WriteLine("Months to add: " +DateTime.UtcNow.AddMonths(monthsToAdd).ToString("o"));
        var data = new
        {
            slug,
            image_url = imageUrl,
            title = title,
            file_size = fileSize,
            created_at = DateTime.UtcNow.ToString("o"),
            expires_at = monthsToAdd != 0
                ? DateTime.UtcNow.AddMonths(monthsToAdd).ToString("o")
                : null
        };

        var json = JsonSerializer.Serialize(data);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);

        await client.PostAsync(url + "/api/upload/confirm", content);
        return slug;
    }

    /// <summary>
    /// Captures the editor, puts the bitmap on the clipboard when one is available, shows a
    /// notification and closes the editor; nothing is uploaded.
    /// </summary>
    public async void CopyImage(object sender, RoutedEventArgs e)
    {

        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        RenderTargetBitmap bmp = await CaptureEditorAsync();
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

        if (clipboard != null) await clipboard.SetBitmapAsync(bmp);

        Notification resultWindow = new Notification();
        resultWindow.SetValues("Copied", "Clipboard copied.", null);
        PlaceAtBottomRight(resultWindow, screen);
        resultWindow.Show();
        Close();
    }
}
