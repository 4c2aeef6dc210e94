using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using Brushes = Avalonia.Media.Brushes;
using Colors = Avalonia.Media.Colors;
using Matrix = Avalonia.Matrix;
using Path = Avalonia.Controls.Shapes.Path;
using Point = Avalonia.Point;
using RectangleGeometry = Avalonia.Media.RectangleGeometry;
using Size = Avalonia.Size;

namespace PriraRen.Views
{
    public partial class OverlayWindow : Window, INotifyPropertyChanged
    {
        private Avalonia.Media.IImage? _zoomSource;



        public static readonly DirectProperty<OverlayWindow, Avalonia.Media.IImage?> ZoomSourceProperty =
            AvaloniaProperty.RegisterDirect<OverlayWindow, Avalonia.Media.IImage?>(
                nameof(ZoomSource),
                o => o.ZoomSource,
                (o, v) => o.ZoomSource = v);
        private void DebugSaveImage(Avalonia.Media.IImage image)
        {
            if (!(image is Avalonia.Media.Imaging.CroppedBitmap cb)) return;
            if (!(cb.Source is Avalonia.Media.Imaging.Bitmap bmp)) return;

            var dpi = bmp.Dpi; // Vector
            var size = cb.Size; // Avalonia.Size

            // Calculate pixel size: size * dpi / 96.0
            var pxWidth = (int)Math.Round(size.Width * dpi.X / 96.0);
            var pxHeight = (int)Math.Round(size.Height * dpi.Y / 96.0);

            var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(pxWidth, pxHeight), dpi);
            using (var ctx = rtb.CreateDrawingContext()) {
                // Draw with logical rect
                ctx.DrawImage(cb, new Avalonia.Rect(size));
            }

            try {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var path = System.IO.Path.Combine(desktop, "cropped_debug.png");
                rtb.Save(path);
                Console.WriteLine($"Debug: Cropped screenshot saved to {path}");
            }
            catch (Exception ex) {
                Console.WriteLine($"Debug Save Failed: {ex.Message}");
            }
        }

        /// <summary>
        /// True only from a press on the canvas until the matching release.
        /// </summary>
        private bool _isSelecting;
        private Point _startPoint;
        private Line? _hLine;
        private Line? _vLine;
        private Cursor? _currentCursor;
        /// <summary>
        /// Captured once in the constructor. The magnifier, color picker and final crop all read
        /// this frozen image, never the live screen.
        /// </summary>
        private Bitmap? _screenshot;
        private string _pickerColor;
        private TranslateTransform _pickerTranslate;
        private TranslateTransform _translate;
        /// <summary>
        /// Device pixels per DIP. Outside macOS it comes from the screen scaling; on macOS it is
        /// the ratio of captured pixels to points.
        /// </summary>
        private double _scaling;
        private bool _isVisible;

        private Avalonia.Controls.Shapes.Path? _maskPath;

        private PixelRect? _pixelUnion;
        
        /// <summary>
        /// Distance of the info panel from the pointer in DIPs.
        /// </summary>
        private const double OffsetX = 12;
        private const double OffsetY = 12;

        private const int ZoomSize = 40;
        private const int ZoomScale = 4;

        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
        private static extern int CGDisplayShowCursor(uint display);

        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
        private static extern int CGDisplayHideCursor(uint display);

        // macOS Objective-C runtime imports for accurate window level
        [DllImport("/usr/lib/libobjc.dylib")]
        private static extern IntPtr objc_getClass(string className);

        [DllImport("/usr/lib/libobjc.dylib")]
        private static extern IntPtr sel_registerName(string selector);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_nint(IntPtr receiver, IntPtr selector, nint arg);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_nuint(IntPtr receiver, IntPtr selector, nuint arg);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_bool(IntPtr receiver, IntPtr selector, bool arg);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_ptr(IntPtr receiver, IntPtr selector, IntPtr arg);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_retPtr(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern nuint objc_msgSend_retNuint(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern CGRect objc_msgSend_CGRect(IntPtr receiver, IntPtr selector);

        // On x86_64 a CGRect comes back through memory, which takes objc_msgSend_stret; arm64 has
        // no such variant and returns it from plain objc_msgSend.
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend_stret")]
        private static extern CGRect objc_msgSend_stret_CGRect(IntPtr receiver, IntPtr selector);

        private static CGRect GetCGRect(IntPtr receiver, IntPtr selector) =>
            RuntimeInformation.ProcessArchitecture == Architecture.X64
                ? objc_msgSend_stret_CGRect(receiver, selector)
                : objc_msgSend_CGRect(receiver, selector);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_retPtr_nuint(IntPtr receiver, IntPtr selector, nuint index);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern nuint objc_msgSend_count(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_setFrame(IntPtr receiver, IntPtr selector, CGRect frame, bool display);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        private void SuppressHotkey(bool suppress)
        {
            // Windows and other platforms keep separate flags, so a set and its later clear always
            // reach the same one.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                GlobalHotKey.IsSuppressed = suppress;
            else
                CrossPlatformHotKey.IsSuppressed = suppress;
        }

        private const uint kCGDirectMainDisplay = 0;
        private int _cursorHideCount = 0;

        // NSWindow level constants for macOS
        private const nint CGShieldingWindowLevel = 2147483630;
        private const nint kCGOverlayWindowLevel = 102;
        private const nint kCGDockWindowLevel = 20;
        private const nint kCGMainMenuWindowLevel = 24;

        // NSWindowCollectionBehavior flags
        private const nuint NSWindowCollectionBehaviorCanJoinAllSpaces = 1 << 0;
        private const nuint NSWindowCollectionBehaviorFullScreenAuxiliary = 1 << 8;
        private const nuint NSWindowCollectionBehaviorStationary = 1 << 4;
        private const nuint NSWindowCollectionBehaviorIgnoresCycle = 1 << 6;

        // NSApplicationPresentationOptions - for hiding menu bar and dock
        private const nuint NSApplicationPresentationAutoHideDock = 1 << 0;
        private const nuint NSApplicationPresentationHideDock = 1 << 1;
        private const nuint NSApplicationPresentationAutoHideMenuBar = 1 << 2;
        private const nuint NSApplicationPresentationHideMenuBar = 1 << 3;
        private const nuint NSApplicationPresentationDisableProcessSwitching = 1 << 5;
        private const nuint NSApplicationPresentationDisableHideApplication = 1 << 8;
        private nuint _originalPresentationOptions = 0;
        private bool _presentationOptionsChanged = false;
        private CGRect _currentScreenFrame = new();
        private double _mainScreenHeight;

        /// <summary>
        /// Raised with a rectangle in canvas DIPs relative to the window.
        /// </summary>
        public event Action<Rect>? SelectionCompleted;

        public Avalonia.Media.IImage? ZoomSource
        {
            get => _zoomSource;
            set
            {
                if (ReferenceEquals(_zoomSource, value)) return;
                // Update the direct property so bound controls are notified
                SetAndRaise(ZoomSourceProperty, ref _zoomSource, value);
                OnPropertyChanged(nameof(ZoomSource));
            }
        }
        public bool isVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged(nameof(isVisible));
                }
            }
        }

        public double ScreenWidth { get; private set; }

        public double ScreenHeight { get; private set; }

        // --- Cursor suppression: native show/hide on macOS ---
        private void ShowSystemCursor()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Undo every hide call we made
                while (_cursorHideCount > 0)
                {
                    CGDisplayShowCursor(kCGDirectMainDisplay);
                    _cursorHideCount--;
                }

                CGDisplayShowCursor(kCGDirectMainDisplay);

                return;
            }
        }

        private void HideSystemCursor()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                CGDisplayHideCursor(kCGDirectMainDisplay);
                // The counter lets ShowSystemCursor balance however many hides were made.
                _cursorHideCount++;
                return;
            }
        }

        /// <summary>
        /// Set cursor for target. If a PointerEventArgs is supplied, any pointer capture is released first.
        /// </summary>
        private void SetCursor(InputElement target, StandardCursorType type, PointerEventArgs? e = null)
        {
            // Release any previous capture first (safe no-op if none)
            e?.Pointer.Capture(null);

            // Clear the target's cursor first
            target.Cursor = null;

            // Create and assign the cursor
            var c = new Cursor(type);
            _currentCursor = c; // Keep reference to prevent GC
            target.Cursor = c;

            // Also hide the hardware cursor at macOS level for the invisible cursor
            if (type == StandardCursorType.None)
                HideSystemCursor();
            else
                ShowSystemCursor();
        }

        public static Bitmap CaptureRegion(int x, int y, int width, int height)
        {
            // A zero size is raised to one pixel, because an empty capture cannot become a bitmap.
            width = Math.Max(1, width);
            height = Math.Max(1, height);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return CaptureRegionMacOS(x, y, width, height);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return CaptureRegionWindows(x, y, width, height);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return CaptureRegionLinux(x, y, width, height);
            }

            throw new PlatformNotSupportedException("Screen capture not supported on this platform");
        }

        private static Bitmap CaptureRegionMacOS(int x, int y, int width, int height)
        {
            string tempFile = System.IO.Path.GetTempFileName();
            string tempPath = tempFile + ".png";

            try
            {
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "screencapture",
                        Arguments = $"-x -R{x},{y},{width},{height} \"{tempPath}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };

                // Log the exact region being captured
                Console.WriteLine($"[CaptureRegionMacOS] Capturing region: x={x}, y={y}, width={width}, height={height}");

                process.Start();
                // Blocks the calling thread until the tool exits. The constructor reaches this
                // synchronously.
                process.WaitForExit();

                // Failure is detected by a non-zero exit code or a missing output file.
                if (process.ExitCode != 0 || !System.IO.File.Exists(tempPath))
                {
                    var error = process.StandardError.ReadToEnd();
                    Console.WriteLine($"[CaptureRegionMacOS] Failed: {error}");
                    throw new Exception("Failed to capture screen on macOS");
                }

                // The image is decoded here, before the finally block deletes the temp file.
                var bitmap = new Avalonia.Media.Imaging.Bitmap(tempPath);
                // Quick diagnostic so you can compare expected vs actual capture size:
                Console.WriteLine($"[CaptureRegionMacOS] Captured bitmap size: {bitmap.PixelSize.Width}x{bitmap.PixelSize.Height}");
                return bitmap;
            }
            finally
            {
                try { System.IO.File.Delete(tempFile); } catch { }
                if (System.IO.File.Exists(tempPath))
                {
                    try { System.IO.File.Delete(tempPath); } catch { }
                }
            }
        }

        private static Bitmap ConvertToAvaloniaBitmap(System.Drawing.Bitmap bmp)
        {
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // Rewinds the stream after Save; otherwise decoding would start at the end of the PNG.
            ms.Position = 0;
            return new Bitmap(ms);
        }

        public static Bitmap CaptureRegionWindows(int x, int y, int width, int height)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);

            using var bmp = new System.Drawing.Bitmap(
                width,
                height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using var g = System.Drawing.Graphics.FromImage(bmp);
            // Source coordinates are global device pixels and may be negative for monitors left of
            // or above the primary.
            g.CopyFromScreen(x, y, 0, 0,
                new System.Drawing.Size(width, height),
                System.Drawing.CopyPixelOperation.SourceCopy);

            return ConvertToAvaloniaBitmap(bmp);
        }

        private static Bitmap CaptureRegionLinux(int x, int y, int width, int height)
        {
            string tempFile = System.IO.Path.GetTempFileName();
            string tempPath = tempFile + ".png";

            try
            {
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "import",
                        Arguments = $"-window root -crop {width}x{height}+{x}+{y} \"png32:{tempPath}\"", // RGBA, which Skia can copy from
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                process.Start();
                process.WaitForExit();

                if (!System.IO.File.Exists(tempPath))
                {
                    throw new Exception("Failed to capture screen on Linux");
                }

                return new Bitmap(tempPath);
            }
            finally
            {
                try { System.IO.File.Delete(tempFile); } catch { }
                if (System.IO.File.Exists(tempPath))
                {
                    try { System.IO.File.Delete(tempPath); } catch { }
                }
            }
        }

        private PixelRect GetAllScreensBounds()
        {
            // Falls back to the main window's Screens when this window has none yet.
            var screens = Screens ?? (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Screens;
            if (screens == null || screens.All == null || screens.All.Count == 0)
                return new PixelRect(0, 0, 0, 0);

            // The union can contain areas no monitor covers. Example: (0, 0, 1920, 1080) and
            // (1920, 0, 2560, 1440) give (0, 0, 4480, 1440), and the strip under the smaller
            // screen is captured too.
            var union = screens.All[0].Bounds;
            for (int i = 1; i < screens.All.Count; i++)
            {
                union = union.Union(screens.All[i].Bounds);
            }
            return union;
        }

        public OverlayWindow()
        {
            // Initialize here (outside InitializeComponent)
            _pickerColor = "#FFFFFF";
            _pickerTranslate = new TranslateTransform();
            _translate = new TranslateTransform();
            _scaling = 1.0;

            InitializeComponent(true);

            Background = Brushes.Transparent;
            DataContext = this;

            // The hotkey flag is set only while this window is active. Closed clears it as well,
            // so it never stays set after the overlay is gone.
            Activated += (_, _) => SuppressHotkey(true);
            Deactivated += (_, _) => SuppressHotkey(false);
            Closed += (_, _) => SuppressHotkey(false);

            // Get macOS full screen frame IMMEDIATELY before any layout/positioning calculations
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Must run before the capture and sizing below, because
                // CaptureAndDisplayScreenshot and the size branch both read _currentScreenFrame,
                // which this call sets.
                GetMacOSFullScreenFrame();
            }

            // Capture the screen and display it
            CaptureAndDisplayScreenshot();

            // Use total desktop bounds (union of all screen rects) in device pixels
            var bounds = GetAllScreensBounds();
            _pixelUnion = bounds;

            // Determine scaling factor from the screen actually hit by the bounds
            var screens = Screens ?? (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Screens;
            double scalingFactor = 1.0;
            if (screens?.All != null && screens.All.Count > 0)
            {
                // Find which screen contains the top-left of our bounds
                var screen = screens.All.FirstOrDefault(s =>
                    bounds.X >= s.Bounds.X &&
                    bounds.X < s.Bounds.X + s.Bounds.Width &&
                    bounds.Y >= s.Bounds.Y &&
                    bounds.Y < s.Bounds.Y + s.Bounds.Height);

                // The union's top-left corner may lie on no screen. Example: screens at (0, 0) and
                // (1920, −200) give a union corner of (0, −200). In that case the primary screen's
                // scaling is used.
                screen ??= screens.Primary;

                // A single scaling factor is applied to the whole union, even when monitors
                // differ.
                scalingFactor = screen?.Scaling ?? 1.0;
            }

            // On macOS the scaling is derived from the captured bitmap instead
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                _scaling = scalingFactor;
            }

            Console.WriteLine($"[OverlayWindow] Screen scaling factor: {_scaling}");

            // IMPORTANT: Use the stored macOS screen frame, NOT the Avalonia Screens API
            // The Avalonia Screens API might return the wrong screen if the window isn't fully positioned yet
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && _currentScreenFrame.Width > 0 && _currentScreenFrame.Height > 0)
            {
                // Use the macOS screen frame we detected at the start
                this.Width = _currentScreenFrame.Width;
                this.Height = _currentScreenFrame.Height;
                Console.WriteLine($"[OverlayWindow] Using macOS screen: {this.Width}x{this.Height} at ({_currentScreenFrame.X}, {_currentScreenFrame.Y})");
            }
            else
            {
                // Fallback for other platforms or if macOS detection failed
                Position = new PixelPoint(bounds.X, bounds.Y);
                // The union in device pixels becomes DIPs. Example: 3840 pixels at 1.5 gives a
                // window 2560 DIPs wide.
                this.Width = bounds.Width / scalingFactor;
                this.Height = bounds.Height / scalingFactor;
            }

            // Match the Overlay's size to the window's current (DIP) size.
            if (Overlay != null)
            {
                Overlay.Width = this.Width;
                Overlay.Height = this.Height;
            }


            Topmost = true;
            CanResize = false;

            // Reuse existing TranslateTransforms from the layout, otherwise create them
            if (RootBorder?.RenderTransform is TranslateTransform rootTransform)
            {
                // The XAML declares a TranslateTransform on RootBorder, so that one is reused and
                // moving _translate moves the panel.
                _translate = rootTransform;
            }
            else
            {
                _translate = new TranslateTransform();
                if (RootBorder != null) RootBorder.RenderTransform = _translate;
            }

            if (PickerWrap?.RenderTransform is TranslateTransform pickerTransform)
            {
                _pickerTranslate = pickerTransform;
            }
            else
            {
                // PickerWrap has no transform in the XAML, so one is created and attached here.
                _pickerTranslate = new TranslateTransform();
                if (PickerWrap != null) PickerWrap.RenderTransform = _pickerTranslate;
            }

            // Ensure zoom panel is above grid lines and zoom UI
            if (RootBorder != null) RootBorder.ZIndex = 1003;
            // Ensure picker toolbar is above zoom image
            if (Picker != null) Picker.ZIndex = 1004;

            if (PART_Canvas != null)
            {
                PART_Canvas.PointerMoved += Canvas_PointerMoved;
                PART_Canvas.PointerPressed += Canvas_PointerPressed;
                PART_Canvas.PointerReleased += Canvas_PointerReleased;
            }

            // Ensure selection rectangle is transparent
            if (SelectionRect != null)
            {
                SelectionRect.Fill = Brushes.Transparent;
                SelectionRect.Stroke = Brushes.White;
                SelectionRect.StrokeThickness = 1;
                SelectionRect.IsHitTestVisible = false;
                // Set ZIndex high (grid lines are at 1002)
                SelectionRect.ZIndex = 1001;
            }

            // Key bindings --------------------------------------------------
            // --- Key UP ---
            KeyUp += OverlayWindow_KeyUp;
            SelectionCompleted += OpenEditor;

            // --- Window opened: suppress native cursor and show custom ---
            Opened += OverlayWindow_Opened;

            // Ensure cursor restored when closed externally.
            Closed += OverlayWindow_Closed;

            KeyDown += OverlayWindow_KeyDown;

            // React to layout/resize
            base.PropertyChanged += OverlayWindow_PropertyChanged;
        }

        private void OverlayWindow_Closed(object? sender, EventArgs e)
        {
            ShowSystemCursor();
            Console.WriteLine("[OverlayWindow] Window closed");
        }

        /// <summary>
        /// Toggles the visibility of each picker UI element based on 'enable'.
        /// </summary>
        private void EnablePicker(bool enable)
        {
            // Does nothing until ResizeCanvasToWindow has created the lines on Opened, so Alt
            // pressed earlier has no effect.
            if (PART_Canvas == null || Picker == null || RootBorder == null || _hLine == null || _vLine == null) return;

            // When the picker is enabled, hide the zoom panel and lines and show the picker wrap
            RootBorder.IsVisible = !enable;
            _hLine.IsVisible = !enable;
            _vLine.IsVisible = !enable;

            PickerWrap.IsVisible = enable;
        }

        /// <summary>
        /// Handles key down events: the left Alt key enables the color picker.
        /// </summary>
        private void OverlayWindow_KeyDown(object? sender, KeyEventArgs e)
        {
            // Only the left Alt key shows the picker. An Alt-click with either Alt still copies
            // the color, since the press handler checks the modifier flag.
            if (e.Key == Key.LeftAlt)
            {
                EnablePicker(true);
            }
        }

        /// <summary>
        /// Refreshes the screenshot and magnifier image. 
        /// We are directly capturing freshly screen each time 
        /// instead of making a static screenshot and refreshing it to allow dynamic overlay,
        /// we just want the screenshot taken at the moment of capture only.
        /// </summary>
        private void CaptureAndDisplayScreenshot()
        {
            int captureX = 0, captureY = 0, captureWidth = 0, captureHeight = 0;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Use the macOS screen frame we detected in Init (in points)

                if (_currentScreenFrame.Width > 0 && _currentScreenFrame.Height > 0)
                {
                    captureX = (int)_currentScreenFrame.X;
                    // Cocoa's Y grows upwards from the main screen's bottom; screencapture's grows
                    // downwards from its top.
                    captureY = (int)(_mainScreenHeight - _currentScreenFrame.Y - _currentScreenFrame.Height);
                    // Use the logical dimensions for capture - the screencapture tool will handle native resolution
                    captureWidth = (int)_currentScreenFrame.Width;
                    captureHeight = (int)_currentScreenFrame.Height;
                    Console.WriteLine($"[CaptureAndDisplayScreenshot] Capturing from screen at x={captureX}, w={captureWidth}, h={captureHeight}");
                }
                else
                {

                    // Fallback: try to get the macOS frame again
                    var macFrame = GetMacOSFullScreenFrame();
                    if (macFrame.HasValue)
                    {
                        // Y is flipped as in the main path.
                        captureX = (int)macFrame.Value.x;
                        captureY = (int)(_mainScreenHeight - macFrame.Value.y - macFrame.Value.height);

                        captureWidth = (int)macFrame.Value.width;
                        captureHeight = (int)macFrame.Value.height;
                    }
                    else
                    {
                        captureWidth = (int)Width;
                        captureHeight = (int)Height;
                    }
                }
            }
            else
            {
                // On other platforms (Windows/Linux), use the Avalonia Screens API
                var bounds = GetAllScreensBounds();
                // Windows and Linux capture the whole union in device pixels, so the screenshot
                // origin equals the window position set in the constructor.
                captureX = bounds.X;
                captureY = bounds.Y;
                captureWidth = bounds.Width;
                captureHeight = bounds.Height;
            }

            var capture = CaptureRegion(captureX, captureY, captureWidth, captureHeight);
            _screenshot = capture;
            FullScreenImage.Source = capture;

            // Calculate scaling: on macOS, if we capture at 3600px and display at 1800 DIPs, scaling = 2.0
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && captureWidth > 0)
            {
                // On macOS this overrides the screen scaling. The scaling block in the constructor
                // skips macOS so that this value stays in place.
                _scaling = (double)capture.PixelSize.Width / captureWidth;
                Console.WriteLine($"[CaptureAndDisplayScreenshot] Calculated scaling: {_scaling} (should be ~1.0 for 1x capture)");
            }

            Console.WriteLine($"[CaptureAndDisplayScreenshot] Captured bitmap: {capture.PixelSize.Width}x{capture.PixelSize.Height}");
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // --- Helper-Methode zum sauberen Reset ---
        private void ResetCursor(InputElement target, PointerEventArgs e)
        {
            // 1) Pointer-Capture aufheben
            e.Pointer.Capture(null);

            // 2) Cursor "hart" zurücksetzen
            target.Cursor = null;               // gezwungener Reset
            target.Cursor = new Cursor(StandardCursorType.Arrow);
        }

        public void DisableOverlay()
        {
            ShowSystemCursor();
            Console.WriteLine("[OverlayWindow] Disabling overlay, closing window.");
            Close();
        }

        /// <summary>
        /// Selects the entire screen (Ctrl+A).
        /// </summary>
        public void SelectAllScreen()
        {
            if (PART_Canvas == null || SelectionRect == null) return;

            // Get the actual canvas dimensions (logical/DIP units)
            double canvasWidth = PART_Canvas.Width;
            double canvasHeight = PART_Canvas.Height;

            // Set the selection rectangle to fill the entire canvas
            SelectionRect.SetValue(Canvas.LeftProperty, 0.0);
            SelectionRect.SetValue(Canvas.TopProperty, 0.0);
            SelectionRect.Width = canvasWidth;
            SelectionRect.Height = canvasHeight;
            SelectionRect.IsVisible = true;

            // Calculate the selection rect in canvas (logical) coordinates
            var rect = new Rect(0, 0, canvasWidth, canvasHeight);

            // Hide selection rectangle and update mask
            SelectionRect.IsVisible = false;
            UpdateMask(null);

            // Signal that the full-screen area has been selected; OpenEditor crops it and opens the editor
            SelectionCompleted?.Invoke(rect);
        }

        // ---------------------------------------------------------------------
        // Lines / magnifier helpers
        // ---------------------------------------------------------------------
        private void ResizeCanvasToWindow()
        {
            if (PART_Canvas == null) return;

            // PART_Canvas coordinates are in logical units (DIPs). Match canvas to window bounds.
            double w = Bounds.Width;   // logical units (DIP)
            double h = Bounds.Height;  // logical units (DIP)

            PART_Canvas.Width = w;
            PART_Canvas.Height = h;

            // Update mask path
            if (_maskPath == null)
            {
                // Created once and kept: the fill is black at alpha 160 of 255. It stays hidden
                // until a press starts a drag.
                _maskPath = new Path
                {
                    Fill = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0), 1),
                    IsHitTestVisible = false,
                    Data = new RectangleGeometry(new Rect(0, 0, w, h))
                };
                _maskPath.IsVisible = false; // keep hidden until drag
                _maskPath.ZIndex = 900;
                PART_Canvas.Children.Add(_maskPath);
            }
            else
            {
                _maskPath.Data = new RectangleGeometry(new Rect(0, 0, w, h));
            }

            // --- Selection rectangle styling ---
            if (SelectionRect != null)
            {
                SelectionRect.Fill = Brushes.Transparent;
                SelectionRect.Stroke = Brushes.White;
                SelectionRect.StrokeThickness = 1;
                SelectionRect.IsHitTestVisible = false;
                SelectionRect.ZIndex = 1001;
            }

            // Lazy-create lines
            if (_hLine == null)
            {
                _hLine = new Line
                {
                    Stroke = new SolidColorBrush(Color.Parse("#808080"), 1),
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                    StartPoint = new Point(0, h / 2),
                    EndPoint = new Point(w, h / 2),
                    Effect = new DropShadowEffect
                    {
                        Color = Colors.White,   // weißer Schatten
                        BlurRadius = 0,         // kein Weichzeichnen
                        OffsetX = 0,
                        OffsetY = 0
                    }
                };
                _hLine.ZIndex = 1002;
                PART_Canvas.Children.Add(_hLine);
            }
            if (_vLine == null)
            {
                _vLine = new Line
                {
                    Stroke = new SolidColorBrush(Color.Parse("#808080"), 1),
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                    StartPoint = new Point(w / 2, 0),
                    EndPoint = new Point(w / 2, h),
                    Effect = new DropShadowEffect
                    {
                        Color = Colors.White,   // weißer Schatten
                        BlurRadius = 0,         // kein Weichzeichnen
                        OffsetX = 0,
                        OffsetY = 0
                    }
                };
                _vLine.ZIndex = 1002;
                PART_Canvas.Children.Add(_vLine);
            }

            // Center the lines
            double cx = w / 2, cy = h / 2;
            if (_hLine != null)
            {
                _hLine.StartPoint = new Point(0, cy);
                _hLine.EndPoint = new Point(w, cy);
            }
            if (_vLine != null)
            {
                _vLine.StartPoint = new Point(cx, 0);
                _vLine.EndPoint = new Point(cx, h);
            }



            // Update mask based on selection rect visibility
            if (SelectionRect != null && SelectionRect.IsVisible)
            {
                var left = Canvas.GetLeft(SelectionRect);
                var top = Canvas.GetTop(SelectionRect);
                var rectW = SelectionRect.Width;
                var rectH = SelectionRect.Height;
                UpdateMask(new Rect(left, top, rectW, rectH));
            }
            else
            {
                UpdateMask(null);
            }
        }

        private bool TryGetCursorPos(out POINT point)
        {
            point = default;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return GetCursorPos(out point);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                try
                {
                    IntPtr NSEvent = objc_getClass("NSEvent");
                    IntPtr selMouseLocation = sel_registerName("mouseLocation");
                    CGPoint pt = objc_msgSend_mouseLocation(NSEvent, selMouseLocation);

                    // Without a detected screen frame there is nothing to convert against, so the
                    // method falls through and returns false.
                    if (_currentScreenFrame.Width > 0 && _currentScreenFrame.Height > 0)
                    {
                        // Convert from NSEvent coordinates (bottom-left origin) to top-left origin
                        point.X = (int)(pt.X - _currentScreenFrame.X);
                        // NSEvent reports a bottom-left origin in global points. This flips Y into
                        // the current screen's top-left system. Example: frame (0, 0, 1440, 900)
                        // and mouse Y 800 give 900 − 800 = 100. For frame (1440, 0, 1920, 1080)
                        // and mouse (2000, 1000) the result is (560, 80).
                        point.Y = (int)(_currentScreenFrame.Height - (pt.Y - _currentScreenFrame.Y));
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[TryGetCursorPos] macOS error: {ex.Message}");
                }
            }
            // Linux always reaches this line, so on Linux the crosshair starts at the 50, 50
            // default.
            return false;
        }

        private async void OverlayWindow_Opened(object? sender, EventArgs e)
        {
            // Force window to appear above macOS menu bar
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Runs on Opened, when the native window handle is available.
                SetMacOSWindowLevelAboveMenuBar();
            }


            // On macOS the Arrow SetCursor call below runs ShowSystemCursor, which undoes this
            // hide. Outside macOS both hide and show do nothing, and the invisible Avalonia cursor
            // is used instead.
            HideSystemCursor();

            // Initialize cursor display differently for macOS vs other platforms
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                SetCursor(this, StandardCursorType.Arrow);
            }
            else SetCursor(this, StandardCursorType.None);

            Console.WriteLine("[OverlayWindow] Overlay opened, cursor hidden.");

            ResizeCanvasToWindow();

            // Initialize crosshair based on current mouse position
            // On macOS, use direct window coordinates without scaling
            double initialX = 50;
            double initialY = 50;

            if (PART_Canvas != null && TryGetCursorPos(out var initialPos))
            {
                double cursorX, cursorY;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // macOS: cursor position is in window/canvas coordinates
                    cursorX = Math.Max(0, Math.Min(initialPos.X, PART_Canvas.Width));
                    cursorY = Math.Max(0, Math.Min(initialPos.Y, PART_Canvas.Height));
                }
                else
                {
                    // Windows/Linux: cursor position is in screen pixel coordinates, scale to DIPs
                    var canvasCoords = new Point(
                        (initialPos.X - this.Position.X) / _scaling,
                        (initialPos.Y - this.Position.Y) / _scaling
                    );
                    // Clamped to the canvas so the crosshair lines stay on screen.
                    cursorX = Math.Max(0, Math.Min(canvasCoords.X, PART_Canvas.Width));
                    cursorY = Math.Max(0, Math.Min(canvasCoords.Y, PART_Canvas.Height));
                }

                if (_hLine != null)
                {
                    _hLine.StartPoint = new Point(0, cursorY);
                    _hLine.EndPoint = new Point(PART_Canvas.Width, cursorY);
                }
                if (_vLine != null)
                {
                    _vLine.StartPoint = new Point(cursorX, 0);
                    _vLine.EndPoint = new Point(cursorX, PART_Canvas.Height);
                }

                // Update initial position for magnifier (reuse initialX/initialY vars)
                initialX = cursorX + OffsetX;
                initialY = cursorY + OffsetY;

                _translate.X = initialX;
                _translate.Y = initialY;

                // Picker wrap is placed at the mouse
                _pickerTranslate.X = cursorX;
                _pickerTranslate.Y = cursorY - 19;

                Console.WriteLine($"[OverlayWindow_Opened] Initial cursor at ({cursorX}, {cursorY}), RootBorder at ({initialX}, {initialY})");
            }

            // Apply bounds clamping to RootBorder after layout has been updated
            await Task.Delay(10);
            if (RootBorder != null && PART_Canvas != null)
            {
                var clampedLeft = Math.Min(initialX, PART_Canvas.Width - RootBorder.Width);
                var clampedTop = Math.Min(initialY, PART_Canvas.Height - RootBorder.Height);
                Canvas.SetLeft(RootBorder, Math.Max(0, clampedLeft));
                Canvas.SetTop(RootBorder, Math.Max(0, clampedTop));
            }

            // Focus a child control so that KeyUp/KeyDown events are routed to us.
            var toolbar = this.FindControl<Control>("Toolbar") ?? this.FindControl<Control>("PART_Toolbar");
            if (toolbar != null && toolbar.Focusable)
            {
                toolbar.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            }
        }

        private void OverlayWindow_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Both the bounds and the client size trigger a resize, so the canvas follows the
            // window from its first layout on.
            if (e.Property == Visual.BoundsProperty || e.Property == TopLevel.ClientSizeProperty)
                ResizeCanvasToWindow();
        }

        private Avalonia.Media.IImage CropToBitmap(Bitmap source, PixelRect rect)
        {
            // The crop rectangle is in source device pixels.
            var cb = new CroppedBitmap(source, rect);

            // If the cropped source is not a bitmap, return the cropped image as is.
            if (!(cb.Source is Bitmap bmp)) return cb;

            var dpi = bmp.Dpi;           // typically Vector(96*scale, 96*scale)
            var size = cb.Size;

            // We create a new bitmap with the correct device pixel dimensions and set the correct DPI.
            var rtb = new RenderTargetBitmap(new PixelSize(
                (int)Math.Round(size.Width * dpi.X / 96.0),
                (int)Math.Round(size.Height * dpi.Y / 96.0)
            ), dpi);

            using (var ctx = rtb.CreateDrawingContext())
            {
                // Draw with the LOGICAL 'size', not physical pixels.
                // Because the bitmap was initialized with the correct `dpi` vector,
                // the UI will automatically treat these logical units as the right size.
                ctx.DrawImage(cb, new Rect(size));
            }
            return rtb;
        }

        // Zoom area update (computes pixel selection relative to the screenshot)
        private void UpdateZoomArea(Point logicalPoint, PointerEventArgs e)
        {
            if (_screenshot == null || PART_Canvas == null) return;

            // Compute pixel-per-logical ratio from the screenshot (device pixels) and the canvas (logical DIPs).
            var pixelSize = _screenshot.PixelSize;
            // IMPORTANT: The PART_Canvas is bound to the Window's logical size (DIP), NOT the screenshot's pixel size.
            // We must calculate the ratio based on the actual Canvas dimensions on screen, 
            // otherwise the magnifier offset will be wrong (e.g. double offset on 2x screens).
            double canvasLogicalW = Math.Max(1.0, PART_Canvas.Width);
            double canvasLogicalH = Math.Max(1.0, PART_Canvas.Height);

            // Device pixels per DIP, taken from the frozen screenshot against the canvas. Example:
            // a 3840 pixel wide capture on a 1920 DIP canvas gives 2.0. Max(1.0) keeps a zero
            // width from dividing by zero.
            double pxPerLogicalX = pixelSize.Width / canvasLogicalW;
            double pxPerLogicalY = pixelSize.Height / canvasLogicalH;

            // Pointer position is provided in logical (DIP) units relative to PART_Canvas.
            // Convert to device pixel coordinates before cropping from the captured screenshot.
            int pixelCenterX = (int)Math.Round(logicalPoint.X * pxPerLogicalX);
            int pixelCenterY = (int)Math.Round(logicalPoint.Y * pxPerLogicalY);

            // Define the desired sample region in **logical** dimensions.
            // We convert these logical sizes into device-pixel sizes via the computed ratios.
            double zoomLogicalW = 10; // logical horizontal sample size
            double zoomLogicalH = 10;  // logical vertical sample size

            // The 10 DIP sample becomes 20 pixels at ratio 2.0. At ratio 1.25, 12.5 rounds to even
            // and gives 12. The size is never below one pixel.
            int zoomPixelW = Math.Max(1, (int)Math.Round(zoomLogicalW * pxPerLogicalX));
            int zoomPixelH = Math.Max(1, (int)Math.Round(zoomLogicalH * pxPerLogicalY));

            // The sample is centred on the pointer pixel. A centre of 400 with width 20 starts at
            // 390 and covers 390 to 409.
            int zoomX = pixelCenterX - zoomPixelW / 2;
            int zoomY = pixelCenterY - zoomPixelH / 2;

            // Create pixel rect and clamp it to the screenshot bounds (prevent negative or out-of-range crop)
            var desired = new PixelRect(zoomX, zoomY, zoomPixelW, zoomPixelH);
            var screenshotRect = new PixelRect(new PixelPoint(0, 0), pixelSize);
            // Near an edge the intersection shrinks the sample. ZoomImage stretches what is left
            // to fill the 80 DIP box, so pixels there look larger.
            var clamped = desired.Intersect(screenshotRect);

            // When the pointer lies outside the screenshot, both the magnifier image and the
            // picked color keep their last values, because PickColorAtPointer is skipped too.
            if (clamped.Width <= 0 || clamped.Height <= 0)
            {
                // Nothing to display (cursor outside screenshot) — keep the existing zoom image.
                return;
            }

            // Note: CropToBitmap produces an image whose source pixel dimensions equal the requested region,
            // and its DPI will match the source bitmap's DPI.
            var cropped = CropToBitmap(_screenshot, clamped);

            // The previous sample is released; the renderer keeps its own reference while it
            // still draws it.
            (ZoomImage.Source as IDisposable)?.Dispose();
            ZoomImage.Source = cropped;
            // The color is sampled on every move, even while the picker is hidden, so _pickerColor
            // is already current when an Alt-click copies it.
            PickColorAtPointer(e);

            if (ZoomBorder != null)
            {
                ZoomBorder.IsVisible = true;
            }



        }

        // GUI Canvas Updates
        private void Canvas_PointerMoved(object? sender, PointerEventArgs e)
        {


            if (PART_Canvas == null) return;

            // Keep the cross passed around the cursor
            var pos = e.GetPosition(PART_Canvas);

            // The info panel sits 12 DIPs right of and below the pointer, so it does not cover the
            // pointer.
            _translate.X = pos.X + OffsetX;
            _translate.Y = pos.Y + OffsetY;

            _pickerTranslate.X = pos.X;
            _pickerTranslate.Y = pos.Y - 19;
            UpdateZoomArea(pos, e);

            if (_hLine != null)
            {
                _hLine.StartPoint = new Point(0, pos.Y);
                _hLine.EndPoint = new Point(PART_Canvas.Width, pos.Y);
            }

            if (_vLine != null)
            {
                _vLine.StartPoint = new Point(pos.X, 0);
                _vLine.EndPoint = new Point(pos.X, PART_Canvas.Height);
            }


            // Update selection rectangle if dragging
            if (_isSelecting && SelectionRect != null)
            {
                // Min and Abs normalise the rectangle, so dragging up or left works. Example:
                // start (300, 200) and pointer (100, 250) give x 100, y 200, w 200, h 50.
                var x = Math.Min(_startPoint.X, pos.X);
                var y = Math.Min(_startPoint.Y, pos.Y);
                var w = Math.Abs(pos.X - _startPoint.X);
                var h = Math.Abs(pos.Y - _startPoint.Y);

                Canvas.SetLeft(SelectionRect, x);
                Canvas.SetTop(SelectionRect, y);
                // The size shown is in DIPs, truncated, not in captured pixels.
                Size.Text = $"Size: {(int)w} x {(int)h}";
                SelectionRect.Width = w;
                SelectionRect.Height = h;

                UpdateMask(new Rect(x, y, w, h));

                if (ZoomBorder != null)
                {
                    ZoomBorder.IsVisible = true;
                }
            }
            else
            {
                // With no drag in progress the mask has no hole.
                UpdateMask(null);
            }
        }

        private void PickColorAtPointer(PointerEventArgs e)
        {
            if (_screenshot == null || PART_Canvas == null) return;

            var pos = e.GetPosition(PART_Canvas);

            // Map the logical canvas position to the screenshot's pixel grid.
            var pixelSize = _screenshot.PixelSize;
            double canvasLogicalW = Math.Max(1.0, PART_Canvas.Width);
            double canvasLogicalH = Math.Max(1.0, PART_Canvas.Height);

            double pxPerLogicalX = pixelSize.Width / canvasLogicalW;
            double pxPerLogicalY = pixelSize.Height / canvasLogicalH;

            // The 'pos' is in logical coordinates.
            // We must convert to physical pixel coordinates to sample from the captured bitmap.
            int px = (int)Math.Round(pos.X * pxPerLogicalX);
            int py = (int)Math.Round(pos.Y * pxPerLogicalY);

            // Positions off the bitmap leave the previous color in place rather than sampling.
            if (px < 0 || py < 0 || px >= _screenshot.PixelSize.Width || py >= _screenshot.PixelSize.Height)
                return;

            // Create a 1x1 WriteableBitmap with the same pixel format/DPI as the captured screenshot,
            // then copy that single pixel into it.
            using WriteableBitmap wb = new WriteableBitmap(new PixelSize(1, 1), _screenshot.Dpi, _screenshot.Format);
            using (var fb = wb.Lock())
            {
                // Copies exactly one pixel into the 1 × 1 buffer. The buffer size passed is one
                // row, which is enough for a single pixel.
                _screenshot.CopyPixels(new PixelRect(px, py, 1, 1), fb.Address, fb.RowBytes, fb.RowBytes);
                byte[] px4 = new byte[4];
                Marshal.Copy(fb.Address, px4, 0, 4);

                // The four bytes are read as blue, green, red and alpha, in that order.
                var b = px4[0];
                var g = px4[1];
                var r = px4[2];
                var col = Avalonia.Media.Color.FromArgb(px4[3], r, g, b);
                // Alpha is dropped from the text, giving a six-digit form such as #1E90FF.
                var c = $"#{col.R:X2}{col.G:X2}{col.B:X2}";

                _pickerColor = c;
                PickerColor.Text = c;
            }
        }

        public void PlaceAtBottomRight(Window view, Avalonia.Platform.Screen screen)
        {
            if (screen != null)
            {
                int Offset = 20;
                // WorkingArea is in device pixels, so the DIP width and offset are scaled.
                // Example: 1920 − 300 × 1.25 − 20 × 1.25 = 1520.
                int x = (int)(screen.WorkingArea.Right - view.Width * screen.Scaling - Offset * screen.Scaling);
                int y = (int)(screen.WorkingArea.Bottom - view.Height * screen.Scaling - Offset * screen.Scaling);
                view.Position = new PixelPoint(x, y);
            }
        }

        private async Task CopyPickerColorToClipboardAsync()
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null && !string.IsNullOrEmpty(_pickerColor))
            {
                await clipboard.SetTextAsync(_pickerColor);
            }
            else
            {
                Console.WriteLine("Clipboard not available or color is empty");
            }
        }

        private void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (PART_Canvas == null || SelectionRect == null) return;

            // Check for modifier keys before starting selection
            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                CopyPickerColorToClipboardAsync();

                var win = new Notification();

                win.SetValues("Color Copied", "Color " + _pickerColor + " copied to clipboard.", "");
                // The notification goes to this overlay's screen, or to the primary screen.
                var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;

                PlaceAtBottomRight(win, screen);
                win.Cursor = new Cursor(StandardCursorType.Arrow);
                // On macOS this also runs ShowSystemCursor, which releases every hide counted so
                // far.
                SetCursor(win, StandardCursorType.Arrow); // should already be Arrow here...
                win.Show();


                EnablePicker(false);
                // Reset this cursor
                SetCursor(this, StandardCursorType.Arrow, e);
                // Hide first; Close is posted at background priority, so it runs after this
                // pointer handler returns.
                Hide();
                // The posted callback shows the cursor once more just before closing.
                ShowSystemCursor();
                Dispatcher.UIThread.Post(() => { ShowSystemCursor(); Close(); },
                        DispatcherPriority.Background);

                return;
            }

            // Default: start selection
            _isSelecting = true;
            _startPoint = e.GetPosition(PART_Canvas);
            SelectionRect.IsVisible = true;
            Canvas.SetLeft(SelectionRect, _startPoint.X);
            Canvas.SetTop(SelectionRect, _startPoint.Y);
            SelectionRect.Width = 0;
            SelectionRect.Height = 0;

            if (_maskPath != null)
            {
                _maskPath.IsVisible = true;
            }

            // A zero-size hole counts as no hole in UpdateMask, so the whole canvas stays dimmed
            // until the pointer moves.
            UpdateMask(new Rect(_startPoint.X, _startPoint.Y, 0, 0));
        }

        private Avalonia.Media.Imaging.Bitmap CropBitmap(Bitmap source, int x, int y, int width, int height)
        {
            // simple approach:
            var wb = new WriteableBitmap(new PixelSize(width, height), source.Dpi, source.Format);
            using (var fb = wb.Lock())
            {
                // The rectangle is in screenshot pixels and must lie inside the screenshot. The
                // buffer holds height rows of RowBytes.
                source.CopyPixels(new PixelRect(x, y, width, height), fb.Address, fb.RowBytes * height, fb.RowBytes);
            }
            return wb;
        }

        private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // The arrow cursor comes back on every release, even one without a drag.
            SetCursor(this, StandardCursorType.Arrow, e);
            Console.WriteLine("[OverlayWindow] Selection completed, cursor restored.");

            // A release with no press on the canvas before it does nothing beyond restoring the
            // cursor.
            if (!_isSelecting || PART_Canvas == null || SelectionRect == null)
                return;

            _isSelecting = false;

            // Berechne das Rechteck im Canvas (logical) Koordinatensystem
            var end = e.GetPosition(PART_Canvas);
            var rect = new Rect(
                Math.Min(_startPoint.X, end.X),
                Math.Min(_startPoint.Y, end.Y),
                Math.Abs(end.X - _startPoint.X),
                Math.Abs(end.Y - _startPoint.Y)
            );

            // Wenn die Auswahlfläche zu klein ist, wird die gesamte Schirmfläche übernommen
            if (rect.Width <= 10 || rect.Height <= 10)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // On macOS, full screen capture: keep the rect in logical DIP units,
                    // _scaling is applied when cropping the screenshot
                    rect = new Rect(0, 0, Width, Height);
                    Console.WriteLine($"[Canvas_PointerReleased] Full screen (macOS): rect={rect}, will crop to {rect.Width * _scaling}x{rect.Height * _scaling} pixels");
                }
                else
                {
                    // Calculate which screen contains the release point
                    int globalX = Position.X + (int)Math.Round(end.X * _scaling);
                    int globalY = Position.Y + (int)Math.Round(end.Y * _scaling);

                    // If no screen contains the point, the primary screen is used, so a release
                    // over a gap between monitors still yields a rectangle.
                    var screenAtPoint = Screens.ScreenFromPoint(new PixelPoint(globalX, globalY)) ?? Screens.Primary;
                    var screenBounds = screenAtPoint.Bounds;

                    // Convert global bounds to local rect relative to this window
                    double screenX = (screenBounds.X - Position.X) / _scaling;
                    double screenY = (screenBounds.Y - Position.Y) / _scaling;
                    double screenW = screenBounds.Width / _scaling;
                    double screenH = screenBounds.Height / _scaling;

                    rect = new Rect(screenX, screenY, screenW, screenH);
                }
            }

            SelectionRect.IsVisible = false;
            UpdateMask(null);
            // Subscribers receive the rectangle in canvas DIPs relative to the window origin,
            // before any cropping is done.
            SelectionCompleted?.Invoke(rect);
        }

        /// <summary>
        /// Handles SelectionCompleted (a release or Ctrl+A). The crop and editor launch are posted,
        /// so they run after the raising handler returns.
        /// </summary>
        private void OpenEditor(Rect rect)
        {
            Dispatcher.UIThread.Post(async () =>
            {
                // Hide the mask before hiding the overlay
                if (_maskPath != null)
                {
                    _maskPath.IsVisible = false;
                }

                // A zero-sized rectangle opens no editor. The overlay then stays open with the
                // mask hidden.
                if (_screenshot != null && rect.Width > 0 && rect.Height > 0)
                {
                    var overlayOrigin = this.Position;
                    // Convert to pixel coordinates for cropping
                    int cropX = overlayOrigin.X + (int)Math.Max(0, Math.Floor(rect.X * _scaling));
                    int cropY = overlayOrigin.Y + (int)Math.Max(0, Math.Floor(rect.Y * _scaling));
                    // Size is floored, and never drops below one pixel: a 0.4 DIP width at scaling
                    // 2 gives floor(0.8) = 0, which is raised to 1.
                    int cropW = Math.Max(1, (int)Math.Floor(rect.Width * _scaling));
                    int cropH = Math.Max(1, (int)Math.Floor(rect.Height * _scaling));

                    // Crop uses PIXEL coordinates relative to the screenshot (which is in pixels)
                    var cropped = CropBitmap(_screenshot, cropX - overlayOrigin.X, cropY - overlayOrigin.Y, cropW, cropH);

                    // Find the screen where the crop's center is
                    int centerX = cropX + cropW / 2;
                    int centerY = cropY + cropH / 2;
                    var editorScreen = Screens.ScreenFromPoint(new PixelPoint(centerX, centerY))
                                       ?? Screens.ScreenFromWindow(this)
                                       ?? Screens.Primary;

                    var editorWindow = new EditorWindow(cropped);
                    editorWindow.Cursor = new Cursor(StandardCursorType.Arrow);

                    // Ensure size is set before positioning.
                    // If Width or Height is NaN or 0, Avalonia will not open the window at the right place (or at all).
                    if (double.IsNaN(editorWindow.Width) || editorWindow.Width <= 0)
                        editorWindow.Width = 1024;
                    if (double.IsNaN(editorWindow.Height) || editorWindow.Height <= 0)
                        editorWindow.Height = 768;

                    // Position the new window slightly inside the screen's working area
                    int offset = (int)(20 * (editorScreen?.Scaling ?? 1.0));
                    var editorPixelPoint = new PixelPoint(
                        (editorScreen?.WorkingArea.X ?? 0) + offset,
                        (editorScreen?.WorkingArea.Y ?? 0) + offset
                    );

                    editorWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                    editorWindow.Position = editorPixelPoint;

                    // Close the overlay BEFORE showing the editor so the overlay
                    // does not occlude the editor window initially.
                    this.Close();

                    editorWindow.Show();

                    // Defer activation slightly to ensure the shown window is
                    // properly brought to the front and receives focus.
                    await Task.Delay(10);
                    editorWindow.Activate();
                }
            });
        }



        private void OverlayWindow_KeyUp(object? sender, KeyEventArgs e)
        {
            if (e == null) return;

            if (e.Key == Key.Escape)
            {
                // Cancel: restore the arrow cursor and close
                SetCursor(this, StandardCursorType.Arrow);
                // Hidden first and closed later at background priority, so the close runs after
                // the key handler finishes.
                Hide();

                Dispatcher.UIThread.Post(() => Close(),
                        DispatcherPriority.Background);
            }
            else if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Ctrl+A: select entire screen
                SelectAllScreen();
            }

            // Releasing any key, Alt included, hides the picker and restores the panel and lines.
            EnablePicker(false);
        }

        private void UpdateMask(Avalonia.Rect? hole)
        {
            if (_maskPath == null || PART_Canvas == null) return;

            var outer = new RectangleGeometry(new Rect(0, 0, PART_Canvas.Width, PART_Canvas.Height));
            // An exclude combination cuts the selection out of the dimmed area. An empty or
            // zero-sized hole leaves the full rectangle.
            if (hole.HasValue && hole.Value.Width > 0 && hole.Value.Height > 0)
            {
                var innerRect = new RectangleGeometry(hole.Value);
                _maskPath.Data = new CombinedGeometry
                {
                    Geometry1 = outer,
                    Geometry2 = innerRect,
                    GeometryCombineMode = GeometryCombineMode.Exclude
                };
            }
            else
            {
                _maskPath.Data = outer;
            }
        }

        // NSEvent.mouseLocation - returns a CGPoint, which comes back in registers
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern CGPoint objc_msgSend_mouseLocation(IntPtr receiver, IntPtr selector);


        // Method to hide menu bar and dock on macOS
        private void HideMacOSMenuBarAndDock()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return;

            try
            {
                IntPtr NSApplication = objc_getClass("NSApplication");
                IntPtr selSharedApp = sel_registerName("sharedApplication");
                IntPtr sharedApp = objc_msgSend_retPtr(NSApplication, selSharedApp);

                if (sharedApp == IntPtr.Zero)
                {
                    Console.WriteLine("[OverlayWindow] Could not get NSApplication");
                    return;
                }

                // Get current presentation options
                IntPtr selPresentationOptions = sel_registerName("presentationOptions");
                _originalPresentationOptions = objc_msgSend_retNuint(sharedApp, selPresentationOptions);

                // Hide menu bar and dock
                IntPtr selSetPresentationOptions = sel_registerName("setPresentationOptions:");
                var newOptions = NSApplicationPresentationHideMenuBar |
                                NSApplicationPresentationHideDock;
                objc_msgSend_void_nuint(sharedApp, selSetPresentationOptions, newOptions);
                _presentationOptionsChanged = true;

                Console.WriteLine("[OverlayWindow] Hidden menu bar and dock");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OverlayWindow] Failed to hide menu bar and dock: {ex.Message}");
            }
        }

        // Method to restore menu bar and dock on macOS
        private void RestoreMacOSMenuBarAndDock()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || !_presentationOptionsChanged)
                return;

            try
            {
                IntPtr NSApplication = objc_getClass("NSApplication");
                IntPtr selSharedApp = sel_registerName("sharedApplication");
                IntPtr sharedApp = objc_msgSend_retPtr(NSApplication, selSharedApp);

                if (sharedApp != IntPtr.Zero)
                {
                    IntPtr selSetPresentationOptions = sel_registerName("setPresentationOptions:");
                    objc_msgSend_void_nuint(sharedApp, selSetPresentationOptions, _originalPresentationOptions);
                    Console.WriteLine("[OverlayWindow] Restored menu bar and dock");
                }
                _presentationOptionsChanged = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OverlayWindow] Failed to restore menu bar and dock: {ex.Message}");
            }
        }

        // Method to set window to the shielding level above the menu bar on macOS
        private void SetMacOSWindowLevelAboveMenuBar()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return;

            try
            {
                var handlePlatform = TryGetPlatformHandle();
                if (handlePlatform == null)
                {
                    Console.WriteLine("[OverlayWindow] Could not get platform handle");
                    return;
                }

                var nsWindowHandle = handlePlatform.Handle;
                if (nsWindowHandle == IntPtr.Zero)
                {
                    Console.WriteLine("[OverlayWindow] NSWindow handle is null");
                    return;
                }

                // Explicitly set the window frame using setFrame:
                // This bypasses Avalonia's potentially incorrect multi-screen calculations
                if (_currentScreenFrame.Width > 0 && _currentScreenFrame.Height > 0)
                {
                    IntPtr selSetFrame = sel_registerName("setFrame:display:");
                    // NSScreen frames and NSWindow frames share Cocoa global coordinates with a
                    // bottom-left origin, so the screen frame can be passed unchanged.
                    objc_msgSend_setFrame(nsWindowHandle, selSetFrame, _currentScreenFrame, true);
                    Console.WriteLine($"[SetMacOSWindowLevelAboveMenuBar] Setting window frame to: x={_currentScreenFrame.X}, y={_currentScreenFrame.Y}, w={_currentScreenFrame.Width}, h={_currentScreenFrame.Height}");
                    
                    // Also update Avalonia properties to match, so internal layout is consistent
                    this.Width = _currentScreenFrame.Width;
                    this.Height = _currentScreenFrame.Height;
                    if (Overlay != null)
                    {
                        Overlay.Width = _currentScreenFrame.Width;
                        Overlay.Height = _currentScreenFrame.Height;
                    }
                    if (PART_Canvas != null)
                    {
                        PART_Canvas.Width = _currentScreenFrame.Width;
                        PART_Canvas.Height = _currentScreenFrame.Height;
                    }
                }

                // Set window level High
                IntPtr selSetLevel = sel_registerName("setLevel:");
                objc_msgSend_void_nint(nsWindowHandle, selSetLevel, CGShieldingWindowLevel);

                // Set collection behavior - IMPORTANT: DO NOT change collection behavior after showing
                // The FullScreenAuxiliary flag must be set BEFORE the window is shown, otherwise
                // macOS will prevent the window from appearing above the menu bar
                IntPtr selSetCollectionBehavior = sel_registerName("setCollectionBehavior:");
                var behavior = NSWindowCollectionBehaviorCanJoinAllSpaces |
                              NSWindowCollectionBehaviorStationary |
                              NSWindowCollectionBehaviorIgnoresCycle |
                              NSWindowCollectionBehaviorFullScreenAuxiliary;
                objc_msgSend_void_nuint(nsWindowHandle, selSetCollectionBehavior, behavior);

                // Keep window above menu bar and other windows
                IntPtr selSetHidesOnDeactivate = sel_registerName("setHidesOnDeactivate:");
                // Keeps the overlay visible when the application loses focus.
                objc_msgSend_void_bool(nsWindowHandle, selSetHidesOnDeactivate, false);

                // Make window key and order front
                IntPtr selMakeKeyAndOrderFront = sel_registerName("makeKeyAndOrderFront:");
                // A nil sender is allowed; this brings the window forward and gives it keyboard
                // focus.
                objc_msgSend_void_ptr(nsWindowHandle, selMakeKeyAndOrderFront, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OverlayWindow] Failed to set macOS window level: {ex.Message}");
            }
        }
        /// <summary>
        /// Four doubles in sequence, matching the 64-bit CGRect layout of origin then size.
        /// </summary>
        private struct CGRect
        {
            public double X;
            public double Y;
            public double Width;
            public double Height;
        }

        private struct CGPoint
        {
            public double X;
            public double Y;
        }

        /// <summary>
        /// Two 32-bit ints, matching the Win32 POINT layout used by GetCursorPos.
        /// </summary>
        private struct POINT
        {
            public int X;
            public int Y;
        }

        // Method to get the macOS frame of the screen under the mouse
        private (double x, double y, double width, double height)? GetMacOSFullScreenFrame()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return null;

            try
            {
                // Get mouse location in global coordinates
                IntPtr NSEvent = objc_getClass("NSEvent");
                IntPtr selMouseLocation = sel_registerName("mouseLocation");
                var mouseLoc = objc_msgSend_mouseLocation(NSEvent, selMouseLocation);
                Console.WriteLine($"[OverlayWindow] Mouse location: x={mouseLoc.X}, y={mouseLoc.Y}");

                IntPtr NSScreen = objc_getClass("NSScreen");
                IntPtr selScreens = sel_registerName("screens");
                IntPtr screens = objc_msgSend_retPtr(NSScreen, selScreens);

                if (screens == IntPtr.Zero)
                    return null;

                IntPtr selCount = sel_registerName("count");
                nuint count = objc_msgSend_count(screens, selCount);
                if (count == 0)
                    return null;

                IntPtr selObjectAtIndex = sel_registerName("objectAtIndex:");
                IntPtr selFrame = sel_registerName("frame");
                // The first screen is the main one, whose top is Y 0 for screencapture.
                _mainScreenHeight = GetCGRect(objc_msgSend_retPtr_nuint(screens, selObjectAtIndex, (nuint)0), selFrame).Height;

                // Find the screen containing the mouse
                IntPtr targetScreen = IntPtr.Zero;
                CGRect targetFrame = default;

                // The first screen whose frame contains the mouse wins. Right and top edges are
                // exclusive, so a point on a shared edge belongs to the next screen.
                for (nuint i = 0; i < count; i++)
                {
                    var screen = objc_msgSend_retPtr_nuint(screens, selObjectAtIndex, i);
                    if (screen != IntPtr.Zero)
                    {
                        var frame = GetCGRect(screen, selFrame);
                        // Check if mouse is within this screen's bounds
                        if (mouseLoc.X >= frame.X && mouseLoc.X < frame.X + frame.Width &&
                            mouseLoc.Y >= frame.Y && mouseLoc.Y < frame.Y + frame.Height)
                        {
                            targetScreen = screen;
                            targetFrame = frame;
                            Console.WriteLine($"[OverlayWindow] Found mouse on screen {i}: x={frame.X}, y={frame.Y}, w={frame.Width}, h={frame.Height}");
                            break;
                        }
                    }
                }

                // Fallback to main screen if not found
                if (targetScreen == IntPtr.Zero)
                {
                    targetScreen = objc_msgSend_retPtr_nuint(screens, selObjectAtIndex, (nuint)0);
                    if (targetScreen != IntPtr.Zero)
                    {
                        targetFrame = GetCGRect(targetScreen, selFrame);
                        Console.WriteLine($"[OverlayWindow] Fallback to main screen: x={targetFrame.X}, y={targetFrame.Y}, w={targetFrame.Width}, h={targetFrame.Height}");
                    }
                }

                if (targetScreen == IntPtr.Zero)
                    return null;

                // Store the current screen frame for absolute positioning
                _currentScreenFrame = targetFrame;

                Console.WriteLine($"[OverlayWindow] Using screen frame: x={targetFrame.X}, y={targetFrame.Y}, w={targetFrame.Width}, h={targetFrame.Height}");

                // Return the frame of the selected target screen
                return (targetFrame.X, targetFrame.Y, targetFrame.Width, targetFrame.Height);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OverlayWindow] Failed to get macOS screen frame: {ex.Message}");
            }

            return null;
        }
    }
}
