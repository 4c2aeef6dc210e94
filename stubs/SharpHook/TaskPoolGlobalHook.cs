// Stand-in for the SharpHook global keyboard hook library, which NuGet does not serve here.
// It does the real work on X11 through the RECORD extension (libXtst/libX11 via P/Invoke):
// a data connection records every client's KeyPress/KeyRelease events on a background thread,
// and a control connection is used for keysym lookups and to stop recording on Dispose.
using System.Runtime.InteropServices;
using SharpHook.Data;

namespace SharpHook;

public readonly struct KeyboardEventData
{
    public KeyboardEventData(KeyCode keyCode) => KeyCode = keyCode;

    public KeyCode KeyCode { get; }
}

public sealed class KeyboardHookEventArgs : EventArgs
{
    public KeyboardHookEventArgs(KeyboardEventData data) => Data = data;

    public KeyboardEventData Data { get; }
}

public sealed class TaskPoolGlobalHook : IDisposable
{
    private const int KeyPress = 2;
    private const int KeyRelease = 3;
    private const int XRecordFromServer = 0;
    private const nuint XRecordAllClients = 3;

    private readonly object _sync = new();
    private readonly XRecordInterceptProc _interceptProc;
    private IntPtr _control;
    private nuint _context;
    private bool _disposed;

    public TaskPoolGlobalHook()
    {
        // Kept in a field so the delegate outlives the native callback registration.
        _interceptProc = OnIntercept;
    }

    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
    public event EventHandler<KeyboardHookEventArgs>? KeyReleased;

    /// <summary>
    /// Starts recording on a background thread; the task ends after Dispose, or at once when no
    /// X display can be opened.
    /// </summary>
    public Task RunAsync() => Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);

    private void Run()
    {
        XInitThreads();
        var control = XOpenDisplay(null);
        var data = XOpenDisplay(null);
        if (control == IntPtr.Zero || data == IntPtr.Zero)
        {
            if (control != IntPtr.Zero) XCloseDisplay(control);
            if (data != IntPtr.Zero) XCloseDisplay(data);
            return;
        }

        // XRecordRange is zeroed by XRecordAllocRange; device_events (first, last) sits at byte 18.
        var range = XRecordAllocRange();
        Marshal.WriteByte(range, 18, KeyPress);
        Marshal.WriteByte(range, 19, KeyRelease);
        var clients = XRecordAllClients;
        var context = XRecordCreateContext(control, 0, ref clients, 1, ref range, 1);
        XFree(range);
        XSync(control, false);

        lock (_sync)
        {
            if (_disposed || context == 0)
            {
                if (context != 0) XRecordFreeContext(control, context);
                XCloseDisplay(data);
                XCloseDisplay(control);
                return;
            }
            _control = control;
            _context = context;
        }

        // Blocks until Dispose disables the context from the control connection.
        XRecordEnableContext(data, context, _interceptProc, IntPtr.Zero);

        lock (_sync)
        {
            XRecordFreeContext(control, context);
            XCloseDisplay(data);
            XCloseDisplay(control);
            _control = IntPtr.Zero;
        }
    }

    private void OnIntercept(IntPtr closure, IntPtr interceptData)
    {
        var intercept = Marshal.PtrToStructure<XRecordInterceptData>(interceptData);
        if (intercept.Category == XRecordFromServer && intercept.Data != IntPtr.Zero)
        {
            // Raw wire event: byte 0 is the event type, byte 1 the X keycode.
            var type = Marshal.ReadByte(intercept.Data, 0) & 0x7F;
            var keycode = Marshal.ReadByte(intercept.Data, 1);
            if (type is KeyPress or KeyRelease)
            {
                var keysym = XkbKeycodeToKeysym(_control, keycode, 0, 0);
                var args = new KeyboardHookEventArgs(new KeyboardEventData(MapKeysym(keysym)));
                if (type == KeyPress) KeyPressed?.Invoke(this, args);
                else KeyReleased?.Invoke(this, args);
            }
        }
        XRecordFreeData(interceptData);
    }

    private static KeyCode MapKeysym(nuint keysym) => keysym switch
    {
        >= 0x61 and <= 0x7A => KeyCode.VcA + (int)(keysym - 0x61), // a..z
        >= 0x41 and <= 0x5A => KeyCode.VcA + (int)(keysym - 0x41), // A..Z
        >= 0x30 and <= 0x39 => KeyCode.Vc0 + (int)(keysym - 0x30), // 0..9
        >= 0xFFBE and <= 0xFFC9 => KeyCode.VcF1 + (int)(keysym - 0xFFBE), // F1..F12
        0x20 => KeyCode.VcSpace,
        0xFF0D => KeyCode.VcEnter,
        0xFF1B => KeyCode.VcEscape,
        0xFF08 => KeyCode.VcBackspace,
        0xFF09 => KeyCode.VcTab,
        0xFF61 => KeyCode.VcPrintScreen,
        0xFF63 => KeyCode.VcInsert,
        0xFFFF => KeyCode.VcDelete,
        0xFF50 => KeyCode.VcHome,
        0xFF57 => KeyCode.VcEnd,
        0xFF55 => KeyCode.VcPageUp,
        0xFF56 => KeyCode.VcPageDown,
        0xFF51 => KeyCode.VcLeft,
        0xFF52 => KeyCode.VcUp,
        0xFF53 => KeyCode.VcRight,
        0xFF54 => KeyCode.VcDown,
        0x3B => KeyCode.VcSemicolon,
        0x3D => KeyCode.VcEquals,
        0x2C => KeyCode.VcComma,
        0x2D => KeyCode.VcMinus,
        0x2E => KeyCode.VcPeriod,
        0x2F => KeyCode.VcSlash,
        0x60 => KeyCode.VcBackQuote,
        0x5B => KeyCode.VcOpenBracket,
        0x5C => KeyCode.VcBackslash,
        0x5D => KeyCode.VcCloseBracket,
        0x27 => KeyCode.VcQuote,
        0xFFE1 => KeyCode.VcLeftShift,
        0xFFE2 => KeyCode.VcRightShift,
        0xFFE3 => KeyCode.VcLeftControl,
        0xFFE4 => KeyCode.VcRightControl,
        0xFFE9 => KeyCode.VcLeftAlt,
        0xFFEA => KeyCode.VcRightAlt,
        0xFFE7 or 0xFFEB => KeyCode.VcLeftMeta, // Meta_L, Super_L
        0xFFE8 or 0xFFEC => KeyCode.VcRightMeta, // Meta_R, Super_R
        _ => KeyCode.VcUndefined
    };

    /// <summary>
    /// Stops recording; the background thread then frees the context and closes both displays.
    /// Does not wait for that thread.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            if (_context != 0)
            {
                XRecordDisableContext(_control, _context);
                XFlush(_control);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XRecordInterceptData
    {
        public nuint IdBase;
        public nuint ServerTime;
        public nuint ClientSeq;
        public int Category;
        public int ClientSwapped;
        public IntPtr Data;
        public nuint DataLen;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void XRecordInterceptProc(IntPtr closure, IntPtr interceptData);

    private const string LibX11 = "libX11.so.6";
    private const string LibXtst = "libXtst.so.6";

    [DllImport(LibX11)] private static extern int XInitThreads();
    [DllImport(LibX11)] private static extern IntPtr XOpenDisplay(string? displayName);
    [DllImport(LibX11)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(LibX11)] private static extern int XFlush(IntPtr display);
    [DllImport(LibX11)] private static extern int XSync(IntPtr display, bool discard);
    [DllImport(LibX11)] private static extern int XFree(IntPtr data);
    [DllImport(LibX11)] private static extern nuint XkbKeycodeToKeysym(IntPtr display, byte keycode, int group, int level);

    [DllImport(LibXtst)] private static extern IntPtr XRecordAllocRange();
    [DllImport(LibXtst)]
    private static extern nuint XRecordCreateContext(IntPtr display, int datumFlags, ref nuint clients, int clientCount,
        ref IntPtr ranges, int rangeCount);
    [DllImport(LibXtst)]
    private static extern int XRecordEnableContext(IntPtr display, nuint context, XRecordInterceptProc callback, IntPtr closure);
    [DllImport(LibXtst)] private static extern int XRecordDisableContext(IntPtr display, nuint context);
    [DllImport(LibXtst)] private static extern int XRecordFreeContext(IntPtr display, nuint context);
    [DllImport(LibXtst)] private static extern void XRecordFreeData(IntPtr data);
}
