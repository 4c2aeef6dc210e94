/*
 * Registers one system-wide hotkey through the Win32 RegisterHotKey API, giving each instance its
 * own background STA thread that runs a message loop. The constructor assigns a process-unique id,
 * starts the thread, and blocks until the thread reports whether registration succeeded, throwing
 * if it did not. A matching WM_HOTKEY message posts the callback to the Avalonia UI thread unless
 * the static suppression flag is set. Dispose unregisters the hotkey, posts WM_QUIT to the thread,
 * and waits briefly for it to end.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;

namespace PriraRen;

public sealed class GlobalHotKey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int WM_QUIT = 0x0012;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    static extern bool TranslateMessage([In] ref MSG lpMsg);

    [DllImport("user32.dll")]
    static extern IntPtr DispatchMessage([In] ref MSG lpMsg);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool PostThreadMessage(uint idThread, uint Msg, UIntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// GetMessage fills this struct directly, so the field order and types must match the Win32 MSG
    /// layout.
    /// </summary>
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public UIntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public POINT pt;
    }

    private struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// Incremented atomically, so concurrent constructors get distinct ids; the first id is 1.
    /// </summary>
    private static int s_nextId;

    public static bool IsSuppressed { get; set; } = false;

    private readonly int _id;
    private readonly Thread _thread;
    private readonly Action _callback;
    private readonly uint _modifiers;
    private readonly uint _vk;
    private bool _disposed;
    private bool _registered;
    /// <summary>
    /// Stays zero until the thread starts running; Dispose posts WM_QUIT only when it is nonzero.
    /// </summary>
    private uint _nativeThreadId;
    private readonly ManualResetEventSlim _registrationComplete = new(false);

    public GlobalHotKey(uint modifiers, uint vk, Action callback)
    {
        _id = Interlocked.Increment(ref s_nextId);
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        _modifiers = modifiers;
        _vk = vk;

        _thread = new Thread(() =>
        {
            // Recorded before registration so Dispose can address this thread's message queue.
            _nativeThreadId = GetCurrentThreadId();
            try
            {
                // With a null window handle, WM_HOTKEY goes to the calling thread's queue, so
                // registration and the message loop must run on the same thread.
                _registered = RegisterHotKey(IntPtr.Zero, _id, _modifiers, _vk);
                _registrationComplete.Set();

                if (!_registered) return;

                MSG msg;
                // GetMessage blocks until a message arrives and returns 0 for WM_QUIT, which ends
                // the loop.
                while (GetMessage(out msg, IntPtr.Zero, 0, 0) != 0)
                {
                    // wParam carries the id of the hotkey that fired, which separates this
                    // instance's hotkey from any other message on the queue.
                    if (msg.message == WM_HOTKEY && (int)msg.wParam == _id)
                    {
                        if (!IsSuppressed)
                        {
                            Dispatcher.UIThread.Post(() => _callback());
                        }
                    }
                    else if (msg.message == WM_QUIT)
                    {
                        break;
                    }
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }
            }
            catch (Exception)
            {
                // Releases the constructor's wait even when registration throws; _registered stays
                // false, so the constructor then throws.
                _registrationComplete.Set();
            }
            finally
            {
                if (_registered)
                {
                    UnregisterHotKey(IntPtr.Zero, _id);
                }
            }
        });
        
        _thread.IsBackground = true;
        _thread.Name = $"GlobalHotKeyThread_{_id}";
        // Must be set before Start; a thread's apartment state cannot be changed once it is
        // running.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        
        // The thread signals on success, failure and exception alike; on failure the constructor
        // throws.
        _registrationComplete.Wait();
        
        if (!_registered)
        {
            throw new InvalidOperationException($"Failed to register hotkey. Modifiers: {modifiers}, VK: {vk}");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_registered)
            {
                UnregisterHotKey(IntPtr.Zero, _id);
            }
            if (_thread.IsAlive && _nativeThreadId != 0)
            {
                PostThreadMessage(_nativeThreadId, WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
                // The wait is capped at 2000 ms. The thread is a background thread, so a loop that
                // has not ended by then does not keep the process alive.
                _thread.Join(2000);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _registrationComplete?.Dispose();
        }
    }
}
