/*
 * Runs the application shell. At startup it loads saved capture history into the tray menu,
 * restores the login session, registers a global capture hotkey and handles sign-in links, whether
 * they arrive at launch or later through protocol activation. A hotkey string such as
 * "Ctrl+Shift+S" is parsed twice: once into numeric modifier and key codes for the OS-level hotkey
 * object, and once into a KeyGesture for the view model. Pressing the hotkey opens at most one
 * overlay window at a time. Each URL passed to ProcessNewCapture joins a five-entry history, which
 * is rebuilt into the tray submenu and written to a JSON file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using PriraRen.Helpers;
using PriraRen.ViewModels;
using PriraRen.ViewModels.Storages;
using PriraRen.Views;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Web;

namespace PriraRen;

public class App : Application
{
    /// <summary>
    /// Serves as the application's DataContext and as the main window's DataContext, so both see
    /// the same login and gesture state.
    /// </summary>
    public AppViewModel SharedAppViewModel { get; } = new AppViewModel();
    /// <summary>
    /// Holds the overlay windows opened by CaptureArea. Closed or hidden entries are pruned before
    /// each use, so at most one live overlay is kept.
    /// </summary>
    private readonly List<OverlayWindow> _overlays = new();

    /// <summary>
    /// Holds the currently registered OS hotkey. It is disposed before a new one is registered and
    /// again on exit.
    /// </summary>
    private IDisposable? _hotKey;
    private MainWindow? _mainWindow;
    private string? _primaryHotkey;

    private NativeMenu? _historyMenu;
    /// <summary>
    /// Holds capture history, newest first and capped at five entries. It is replaced wholesale by
    /// LoadHistoryFromDisk.
    /// </summary>
    private List<CaptureLink> _history = new();

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Is null until Avalonia has set Application.Current to this instance.
    /// </summary>
    public static App? CurrentApp => (App?)Current;

  

    public void ProcessNewCapture(string url)
    {
        // New captures go to the front, so the menu lists the newest first. With five entries
        // already present, the insert makes six and the oldest, now at index 5, is removed.
        _history.Insert(0, new CaptureLink { Url = url, Time = DateTime.Now });
        if (_history.Count > 5) _history.RemoveAt(5);

        // Updates the menu before saving, so a failed write never holds back the visible history.
        UpdateMenuUI();
        SaveHistoryToDisk();
    }

    public void UpdateMenuUI()
    {
        // Finds the submenu by its header text, so renaming "Previous Capture" in the tray markup
        // would make this method silently do nothing.
        var trayIcon = TrayIcon.GetIcons(this).FirstOrDefault();
        if (trayIcon?.Menu == null) return;

        var previousCaptureItem = trayIcon.Menu.Items
            .OfType<NativeMenuItem>()
            .FirstOrDefault(x => x.Header?.ToString() == "Previous Capture");

        if (previousCaptureItem != null)
        {
            // Creates the submenu on first use. Clearing and rebuilding it on every call keeps it
            // identical to _history.
            if (previousCaptureItem.Menu == null) previousCaptureItem.Menu = new NativeMenu();
            previousCaptureItem.Menu.Items.Clear();

            if (_history == null || _history.Count == 0)
            {
                previousCaptureItem.Menu.Items.Add(new NativeMenuItem { Header = "No captures yet", IsEnabled = false });
                return;
            }

            foreach (var link in _history)
            {
                var item = new NativeMenuItem
                {
                    Header = $"🔗 {link.Time:HH:mm:ss}"
                };
                // Each iteration's link is captured separately, so every item opens its own URL.
                item.Click += (s, e) => OpenUrl(link.Url);
                previousCaptureItem.Menu.Items.Add(item);
            }
        }
    }

    public void OpenUrl(string url)
    {
        try
        {
            // Hands the URL to the platform's default opener. On any other OS nothing happens, and
            // launch failures are ignored.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
        }
        catch (Exception) { }
    }
    public class CaptureLink
    {
        public string Url { get; set; }
        public DateTime Time { get; set; }
        /// <summary>
        /// Uses the same HH:mm:ss form as the tray item headers.
        /// </summary>
        public string Title => "Link - " + Time.ToString("HH:mm:ss");
    }
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }
    private string GetHistoryFilePath()
    {
        // Resolves to a "PriraRen" folder under local application data, which is created if absent
        // so that writes here do not fail on a first run.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriraRen");
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        return Path.Combine(folder, "history.json");
    }

    private void SaveHistoryToDisk()
    {
        try
        {
            // Serializes the whole list, Url and Time per entry, overwriting the previous file.
            // Any failure leaves the old file in place.
            var json = JsonSerializer.Serialize(_history);
            File.WriteAllText(GetHistoryFilePath(), json);
        }
        catch { /* Fail silently for history */ }
    }

    private void LoadHistoryFromDisk()
    {
        try
        {
            var path = GetHistoryFilePath();
            // A missing file keeps the current, initially empty, list. A JSON "null" or unreadable
            // content yields an empty list instead of an exception.
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                _history = JsonSerializer.Deserialize<List<CaptureLink>>(json) ?? new List<CaptureLink>();
            }
        }
        catch
        {
            _history = new List<CaptureLink>();
        }
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        // History is loaded only when the tray icon has a menu, since the menu is the only place
        // it is shown.
        var myTray = TrayIcon.GetIcons(this)?.FirstOrDefault();
        if (myTray?.Menu != null)
        {
            LoadHistoryFromDisk(); // Load from disk first!
            UpdateMenuUI();        // Then update the UI
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the main window does not end the process; the app keeps running in the tray
            // until ExitApp calls Shutdown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The stored session must be in GlobalState before IsLoggedIn is read below.
            await SessionService.LoadSessionIntoGlobal();

            var settings = new SettingsStorage();
            _primaryHotkey = settings.GetPrimaryHotkey();
            // Must be set before RegisterHotkey, which updates CaptureGesture only when
            // DataContext is an AppViewModel.
            DataContext = SharedAppViewModel;

            if (GlobalState.IsLoggedIn)
            {
                SharedAppViewModel.LoginVm.SyncWithGlobalState();
            }
            else
            {
                SharedAppViewModel.LoginVm.RemoveUser();
            }

            RegisterHotkey(_primaryHotkey);

            // Handles a sign-in link that was present when the app was launched.
            if (GlobalAppData.InitialUrl != null) await ParseAuthUrl(GlobalAppData.InitialUrl);
        }
        var activatable = Application.Current?.TryGetFeature<IActivatableLifetime>();
        if (activatable != null)
        {
            // Links delivered while the app is already running arrive through OnActivated.
            activatable.Activated += OnActivated;
        }
        base.OnFrameworkInitializationCompleted();
   
    }
    public async Task ParseAuthUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            var queryParams = HttpUtility.ParseQueryString(uri.Fragment.TrimStart('#'));

            if (string.IsNullOrEmpty(uri.Fragment))
            {
                queryParams = HttpUtility.ParseQueryString(uri.Query.TrimStart('?'));
            }

            string? accessToken = queryParams.Get("access_token");
            string? refreshToken = queryParams.Get("refresh_token");

            SharedAppViewModel.LoginVm.SetAuthData("Parsed URL Tokens" + accessToken);

            // Both tokens are required. If either is missing, the method stops before any login
            // attempt.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            {
                Console.WriteLine("Authentication tokens not found in URL.");
                return;
            }
            if (CurrentApp?.SharedAppViewModel?.LoginVm != null)
            {
                await CurrentApp.SharedAppViewModel.LoginVm.AutoLoginHandler(accessToken, refreshToken);
                // Shows the main window at view index 0 once login completes, posting to the UI
                // thread because this continuation may run elsewhere.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    ShowMainWindow(0);
                });
            }

            Console.WriteLine("Logged in successfully!");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ParseAuthUrl Error: {ex.Message}");
        }
    }

    private async void OnActivated(object? sender, ActivatedEventArgs args)
    {
        // Only protocol (URI) activations are handled. Other activation kinds are ignored.
        if (args is ProtocolActivatedEventArgs protocolArgs && protocolArgs?.Uri != null)
        {
            await ParseAuthUrl(protocolArgs.Uri.ToString());
        }
    }
    public void ShowMainWindow(int? index = null)
    {
        var desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktop == null) return;

        // Brings an already-visible window forward instead of creating a second one.
        if (_mainWindow != null && _mainWindow.IsVisible)
        {
            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.WindowState = WindowState.Normal;
            }

            _mainWindow.Activate();
            _mainWindow.Focus();
            try
            {
                // Sets Topmost briefly and clears it about 120 ms later on the UI thread, which
                // lifts the window above others without pinning it there.
                _mainWindow.Topmost = true;
                Task.Run(async () =>
                {
                    await Task.Delay(120);
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        try { _mainWindow.Topmost = false; } catch { }
                    });
                });
            }
            catch { }

         
            if (index.HasValue)
            {
                // Looks up the view as the window's content first, then by the name
                // "MainViewRoot".
                var view = (_mainWindow.Content as MainView) ?? _mainWindow.FindControl<MainView>("MainViewRoot");
                view?.ShowIndex(index.Value);
            }
            return;
        }

   
        if (_mainWindow == null)
        {
            _mainWindow = new MainWindow
            {
                DataContext = SharedAppViewModel
            };

            // Clearing the field on close means the next call builds a fresh window. A window that
            // was only hidden is reused and shown again.
            _mainWindow.Closed += (s, e) => _mainWindow = null;
        }

        // Makes this window the desktop lifetime's main window.
        desktop.MainWindow = _mainWindow;
        _mainWindow.Show();
        _mainWindow.Activate();
        _mainWindow.Focus();

       
        if (index.HasValue)
        {
            var view = (_mainWindow.Content as MainView) ?? _mainWindow.FindControl<MainView>("MainViewRoot");
            view?.ShowIndex(index.Value);
        }
    }

    public void RegisterHotkey(string hotkeyString)
    {
        // 1. Update the UI Bindable gesture
        if (DataContext is PriraRen.ViewModels.AppViewModel viewModel)
        {
            if (!string.IsNullOrEmpty(hotkeyString))
            {
                try
                {
                    // A string that yields no key gives a null gesture, so the UI shows no
                    // shortcut.
                    viewModel.CaptureGesture = ParseToKeyGesture(hotkeyString);
                }
                catch (Exception) { viewModel.CaptureGesture = null; }
            }
            else
            {
                viewModel.CaptureGesture = null;
            }
        }

        // 2. Cleanup Previous
        if (_hotKey != null)
        {
            // The old registration is always released. Passing an empty string therefore clears
            // the hotkey, because ParseHotkey then fails and nothing new is registered.
            try { _hotKey.Dispose(); } catch (Exception) { } finally { _hotKey = null; }
        }

        // Give OS time to release the key
        System.Threading.Thread.Sleep(50);

        // 3. Parse and Register
        if (ParseHotkey(hotkeyString, out var modifiers, out var vkCode))
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Both hotkey types take the same modifier and key codes and the same
                    // callback, which opens the capture overlay.
                    _hotKey = new GlobalHotKey(modifiers, vkCode, () => CaptureArea(null, EventArgs.Empty));
                }
                else
                {
                    _hotKey = new CrossPlatformHotKey(modifiers, vkCode, () => CaptureArea(null, EventArgs.Empty));
                }
            }
            // A hotkey that could not be registered is not shown on the tray as if it were active.
            catch (Exception) { if (DataContext is AppViewModel failedViewModel) failedViewModel.CaptureGesture = null; }
        }
    }
    private bool ParseHotkey(string hotkey, out uint modifiers, out uint vkCode)
    {
        modifiers = 0;
        vkCode = 0;

        // Every part but the last is a modifier and the last part is the key. For example,
        // "Ctrl+Shift+S" gives modifiers 0x2 | 0x4 = 0x6 and key S = 0x53. Unknown modifier words
        // are skipped.
        var parts = hotkey.Split('+');
        if (parts.Length == 0) return false;

        foreach (var part in parts[..^1])
        {
            var lowerPart = part.Trim().ToLower();
            // These bit values follow the Win32 hotkey modifier constants: Alt 1, Control 2, Shift
            // 4, Win 8.
            if (lowerPart == "ctrl" || lowerPart == "control") modifiers |= 0x0002;
            else if (lowerPart == "alt") modifiers |= 0x0001;
            else if (lowerPart == "shift") modifiers |= 0x0004;
            else if (lowerPart == "win" || lowerPart == "super" || lowerPart == "cmd" || lowerPart == "meta")
                modifiers |= 0x0008;
        }

        var keyPart = parts[^1].Trim();
        // A lone digit is the digit key ("5" is D5, 0x35), as ParseToKeyGesture reads it.
        if (keyPart.Length == 1 && char.IsDigit(keyPart[0])) keyPart = "D" + keyPart;

        // A multi-digit key part such as "44" is taken as a raw virtual-key code. An empty key
        // part fails both parses and returns false.
        if (uint.TryParse(keyPart, out uint parsedVkCode))
        {
            vkCode = parsedVkCode;
            return true;
        }
        else if (Enum.TryParse<Key>(keyPart, true, out var key))
        {
            vkCode = KeyToVirtualKey(key);
            // A key that KeyToVirtualKey does not map gives 0, which counts as a failed parse.
            return vkCode != 0;
        }

        return false;
    }

    /// <summary>
    /// Maps Avalonia keys to Windows virtual-key codes. Letters and digits equal their ASCII
    /// uppercase values, so Key.A is 0x41 and Key.D0 is 0x30. For example, Key.F5 gives 0x74. Every
    /// unlisted key gives 0.
    /// </summary>
    private static uint KeyToVirtualKey(Key key)
    {
        return key switch
        {

            Key.A => 0x41,
            Key.B => 0x42,
            Key.C => 0x43,
            Key.D => 0x44,
            Key.E => 0x45,
            Key.F => 0x46,
            Key.G => 0x47,
            Key.H => 0x48,
            Key.I => 0x49,
            Key.J => 0x4A,
            Key.K => 0x4B,
            Key.L => 0x4C,
            Key.M => 0x4D,
            Key.N => 0x4E,
            Key.O => 0x4F,
            Key.P => 0x50,
            Key.Q => 0x51,
            Key.R => 0x52,
            Key.S => 0x53,
            Key.T => 0x54,
            Key.U => 0x55,
            Key.V => 0x56,
            Key.W => 0x57,
            Key.X => 0x58,
            Key.Y => 0x59,
            Key.Z => 0x5A,

            Key.D0 => 0x30,
            Key.D1 => 0x31,
            Key.D2 => 0x32,
            Key.D3 => 0x33,
            Key.D4 => 0x34,
            Key.D5 => 0x35,
            Key.D6 => 0x36,
            Key.D7 => 0x37,
            Key.D8 => 0x38,
            Key.D9 => 0x39,

            Key.F1 => 0x70,
            Key.F2 => 0x71,
            Key.F3 => 0x72,
            Key.F4 => 0x73,
            Key.F5 => 0x74,
            Key.F6 => 0x75,
            Key.F7 => 0x76,
            Key.F8 => 0x77,
            Key.F9 => 0x78,
            Key.F10 => 0x79,
            Key.F11 => 0x7A,
            Key.F12 => 0x7B,

            Key.Space => 0x20,
            Key.Enter => 0x0D,
            Key.Escape => 0x1B,
            Key.Back => 0x08,
            Key.Tab => 0x09,
            Key.PrintScreen => 0x2C,
            Key.Insert => 0x2D,
            Key.Delete => 0x2E,
            Key.Home => 0x24,
            Key.End => 0x23,
            Key.PageUp => 0x21,
            Key.PageDown => 0x22,
            Key.Left => 0x25,
            Key.Up => 0x26,
            Key.Right => 0x27,
            Key.Down => 0x28,
            _ => 0
        };
    }

    private Avalonia.Input.KeyGesture? ParseToKeyGesture(string hotkeyString)
    {
        if (string.IsNullOrWhiteSpace(hotkeyString)) return null;

        // Unlike ParseHotkey, every part is checked, so a non-modifier word anywhere becomes the
        // key. If there are several, the last recognised one wins.
        var parts = hotkeyString.Split('+', StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return null;

        KeyModifiers modifiers = KeyModifiers.None;
        Key key = Key.None;

        foreach (var part in parts)
        {
            var lower = part.ToLower();

            if (lower == "ctrl" || lower == "control") modifiers |= KeyModifiers.Control;
            else if (lower == "alt" || lower == "option") modifiers |= KeyModifiers.Alt;
            else if (lower == "shift") modifiers |= KeyModifiers.Shift;
            else if (lower == "cmd" || lower == "command" || lower == "meta" || lower == "win" || lower == "super")
                modifiers |= KeyModifiers.Meta;
            else
            {
                // Try to parse the key
                if (part.Length == 1 && char.IsDigit(part[0]))
                    key = Enum.Parse<Key>("D" + part); // e.g., "3" -> Key.D3
                else if (part.StartsWith("D") && part.Length == 2 && char.IsDigit(part[1]))
                    key = Enum.Parse<Key>(part);
                else if (Enum.TryParse<Key>(part, true, out var parsedKey))
                    key = parsedKey;
            }
        }

        // Modifiers alone, or an unrecognised key, give no gesture.
        if (key == Key.None) return null;

        return new KeyGesture(key, modifiers);
    }

    private void OpenHelp(object? sender, EventArgs e)
    {
        string url = "https://www.screen-capture.example/support";

        try
        {
            // UseShellExecute lets the system open the address in the default browser. Errors are
            // ignored.
            using var process = new Process();
            process.StartInfo.FileName = url;
            process.StartInfo.UseShellExecute = true; 
            process.Start();
        }
        catch (Exception) { }
    }

    private void CaptureArea(object? sender, EventArgs e)
    {

        // On macOS, without screen-recording permission, the setup window is shown instead of an
        // overlay.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (!MacPermissionsService.HasScreenRecordingPermission())
            {
                new PermissionSetupWindow().Show();
                return;
            }
        }

        // Drops overlays that were closed or hidden, so a finished capture does not block a new
        // one.
        _overlays.RemoveAll(o => o == null || !o.IsVisible);

        var existingOverlay = _overlays.FirstOrDefault();
        // A second hotkey press focuses the open overlay rather than stacking another.
        if (existingOverlay != null)
        {
            existingOverlay.Activate();
            existingOverlay.Focus();
            return;
        }

        var overlay = new OverlayWindow();
        _overlays.Add(overlay);

        overlay.Activate();
        overlay.Focus(); 
        overlay.Show();
    }

    private void OpenApp(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void ExitApp(object? sender, EventArgs e)
    {
        // Releases the OS hotkey before shutdown. The shutdown itself must be explicit because of
        // OnExplicitShutdown.
        _hotKey?.Dispose();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }
}
