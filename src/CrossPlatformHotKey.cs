/*
 * Detects global key combinations through one SharpHook keyboard hook that every instance shares.
 * The constructor converts Windows-style modifier flags and a virtual-key code into SharpHook key
 * codes. It then adds the instance to a static list under a lock, starting the hook on the first
 * registration. Each hook press or release walks that list: modifier keys update every live
 * instance's set of held modifiers, and a press of an instance's trigger key posts its callback to
 * the Avalonia UI thread when its modifiers are held and suppression is off. Disposing the last
 * registered instance unsubscribes and disposes the hook, so a later constructor starts a fresh
 * one.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using SharpHook;
using SharpHook.Data;

namespace PriraRen;

/// <summary>
/// Cross-platform hotkey implementation using SharpHook.
/// </summary>
public sealed class CrossPlatformHotKey : IDisposable
{
    /// <summary>
    /// Checked only when a trigger key is pressed, so modifier tracking keeps running while
    /// suppressed and the held-modifier state is still correct once the flag is cleared.
    /// </summary>
    public static bool IsSuppressed { get; set; } = false;
    
    /// <summary>
    /// Shared by all instances and walked by both hook handlers; the code shown reads and changes
    /// it only while holding _lock.
    /// </summary>
    private static readonly List<CrossPlatformHotKey> _registeredHotkeys = [];
    private static readonly object _lock = new();
    private static TaskPoolGlobalHook? _globalHook;
    /// <summary>
    /// Guards EnsureHookStarted so one hook runs at a time; Dispose resets it once the list becomes
    /// empty.
    /// </summary>
    private static bool _hookStarted;
    
    private readonly HashSet<KeyCode> _requiredModifiers;
    private readonly KeyCode _triggerKey;
    /// <summary>
    /// Left and right variants are stored as separate entries, so releasing one side of a modifier
    /// leaves the other side counted as held.
    /// </summary>
    private readonly HashSet<KeyCode> _currentlyPressedModifiers = [];
    private readonly Action _callback;
    private bool _disposed;

    public CrossPlatformHotKey(uint modifiers, uint vk, Action callback)
    {
        // Validated before any static state is touched, so a null callback never leaves a
        // half-registered instance in the list.
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        _requiredModifiers = ConvertModifiersToKeyCodes(modifiers);
        _triggerKey = ConvertVkToKeyCode(vk);

        lock (_lock)
        {
            // Starting the hook and adding the instance inside one lock keeps a concurrent Dispose
            // of the last other instance from tearing the hook down between the two steps.
            EnsureHookStarted();
            _registeredHotkeys.Add(this);
        }
    }

    private static void EnsureHookStarted()
    {
        if (_hookStarted) return;
        
        _globalHook = new TaskPoolGlobalHook();
        _globalHook.KeyPressed += OnGlobalKeyPressed;
        _globalHook.KeyReleased += OnGlobalKeyReleased;
        
        // Run the hook - this is non-blocking
        _ = _globalHook.RunAsync();
        _hookStarted = true;
    }

    /// <summary>
    /// Handles every key press from the hook, for all instances at once. A modifier press is
    /// recorded in each live instance. A press of a trigger key fires only the instances whose
    /// trigger it is. Extra held modifiers do not block a match: Ctrl+Shift+A still fires a hotkey
    /// that requires only Ctrl with A.
    /// </summary>
    private static void OnGlobalKeyPressed(object? sender, KeyboardHookEventArgs e)
    {
        lock (_lock)
        {
            foreach (var hotkey in _registeredHotkeys)
            {
                if (hotkey._disposed) continue;
                
                // Track modifier keys
                if (IsModifierKey(e.Data.KeyCode))
                {
                    // The set ignores duplicates, so repeated press events for a modifier that is
                    // held down leave one entry.
                    hotkey._currentlyPressedModifiers.Add(e.Data.KeyCode);
                }
                // Check if this is our trigger key
                else if (e.Data.KeyCode == hotkey._triggerKey)
                {
                    // Check if all required modifiers are pressed
                    if (hotkey.AreAllModifiersPressed() && !IsSuppressed)
                    {
                        // Invoke callback on UI thread
                        Dispatcher.UIThread.Post(() => hotkey._callback());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only modifier releases matter here; releasing the trigger key changes no state.
    /// </summary>
    private static void OnGlobalKeyReleased(object? sender, KeyboardHookEventArgs e)
    {
        lock (_lock)
        {
            foreach (var hotkey in _registeredHotkeys)
            {
                if (hotkey._disposed) continue;
                
                if (IsModifierKey(e.Data.KeyCode))
                {
                    hotkey._currentlyPressedModifiers.Remove(e.Data.KeyCode);
                }
            }
        }
    }

    /// <summary>
    /// Required modifiers always hold the left variants, because ConvertModifiersToKeyCodes
    /// produces only those, so each check accepts either side. Example: required {VcLeftControl,
    /// VcLeftShift} with held {VcRightControl, VcLeftShift} returns true; with held
    /// {VcRightControl} alone, the Shift check fails and the method returns false.
    /// </summary>
    private bool AreAllModifiersPressed()
    {
        // With no required modifiers, the trigger key alone fires the hotkey.
        if (_requiredModifiers.Count == 0) return true;
        
        foreach (var required in _requiredModifiers)
        {
            // For modifiers, check both left and right variants
            var isPressed = required switch
            {
                KeyCode.VcLeftShift => _currentlyPressedModifiers.Contains(KeyCode.VcLeftShift) || 
                                       _currentlyPressedModifiers.Contains(KeyCode.VcRightShift),
                KeyCode.VcLeftControl => _currentlyPressedModifiers.Contains(KeyCode.VcLeftControl) || 
                                         _currentlyPressedModifiers.Contains(KeyCode.VcRightControl),
                KeyCode.VcLeftAlt => _currentlyPressedModifiers.Contains(KeyCode.VcLeftAlt) || 
                                     _currentlyPressedModifiers.Contains(KeyCode.VcRightAlt),
                KeyCode.VcLeftMeta => _currentlyPressedModifiers.Contains(KeyCode.VcLeftMeta) || 
                                      _currentlyPressedModifiers.Contains(KeyCode.VcRightMeta),
                _ => _currentlyPressedModifiers.Contains(required)
            };
            
            if (!isPressed) return false;
        }
        return true;
    }

    private static bool IsModifierKey(KeyCode keyCode)
    {
        return keyCode is KeyCode.VcLeftShift or KeyCode.VcRightShift
            or KeyCode.VcLeftControl or KeyCode.VcRightControl
            or KeyCode.VcLeftAlt or KeyCode.VcRightAlt
            or KeyCode.VcLeftMeta or KeyCode.VcRightMeta;
    }

    /// <summary>
    /// Translates Windows hotkey modifier bits into left-variant key codes; bits other than these
    /// four are ignored. Example: 0x0006 sets the control and shift bits and yields {VcLeftControl,
    /// VcLeftShift}.
    /// </summary>
    private static HashSet<KeyCode> ConvertModifiersToKeyCodes(uint modifiers)
    {
        var result = new HashSet<KeyCode>();
        
        // Use VcLeft* variants as the canonical form
        if ((modifiers & 0x0002) != 0) // MOD_CONTROL
            result.Add(KeyCode.VcLeftControl);
        if ((modifiers & 0x0001) != 0) // MOD_ALT
            result.Add(KeyCode.VcLeftAlt);
        if ((modifiers & 0x0004) != 0) // MOD_SHIFT
            result.Add(KeyCode.VcLeftShift);
        if ((modifiers & 0x0008) != 0) // MOD_WIN
            result.Add(KeyCode.VcLeftMeta);
        
        return result;
    }

    /// <summary>
    /// Any code not listed maps to VcUndefined; for example, 0x41 maps to VcA, while 0x60 falls
    /// through to VcUndefined.
    /// </summary>
    private static KeyCode ConvertVkToKeyCode(uint vk)
    {
        // Map common Windows Virtual Key codes to SharpHook KeyCodes
        return vk switch
        {
            // Letters A-Z (VK_A=0x41 to VK_Z=0x5A)
            0x41 => KeyCode.VcA,
            0x42 => KeyCode.VcB,
            0x43 => KeyCode.VcC,
            0x44 => KeyCode.VcD,
            0x45 => KeyCode.VcE,
            0x46 => KeyCode.VcF,
            0x47 => KeyCode.VcG,
            0x48 => KeyCode.VcH,
            0x49 => KeyCode.VcI,
            0x4A => KeyCode.VcJ,
            0x4B => KeyCode.VcK,
            0x4C => KeyCode.VcL,
            0x4D => KeyCode.VcM,
            0x4E => KeyCode.VcN,
            0x4F => KeyCode.VcO,
            0x50 => KeyCode.VcP,
            0x51 => KeyCode.VcQ,
            0x52 => KeyCode.VcR,
            0x53 => KeyCode.VcS,
            0x54 => KeyCode.VcT,
            0x55 => KeyCode.VcU,
            0x56 => KeyCode.VcV,
            0x57 => KeyCode.VcW,
            0x58 => KeyCode.VcX,
            0x59 => KeyCode.VcY,
            0x5A => KeyCode.VcZ,
            
            // Numbers 0-9 (VK_0=0x30 to VK_9=0x39)
            0x30 => KeyCode.Vc0,
            0x31 => KeyCode.Vc1,
            0x32 => KeyCode.Vc2,
            0x33 => KeyCode.Vc3,
            0x34 => KeyCode.Vc4,
            0x35 => KeyCode.Vc5,
            0x36 => KeyCode.Vc6,
            0x37 => KeyCode.Vc7,
            0x38 => KeyCode.Vc8,
            0x39 => KeyCode.Vc9,
            
            // Function keys F1-F12 (VK_F1=0x70 to VK_F12=0x7B)
            0x70 => KeyCode.VcF1,
            0x71 => KeyCode.VcF2,
            0x72 => KeyCode.VcF3,
            0x73 => KeyCode.VcF4,
            0x74 => KeyCode.VcF5,
            0x75 => KeyCode.VcF6,
            0x76 => KeyCode.VcF7,
            0x77 => KeyCode.VcF8,
            0x78 => KeyCode.VcF9,
            0x79 => KeyCode.VcF10,
            0x7A => KeyCode.VcF11,
            0x7B => KeyCode.VcF12,
            
            // Special keys
            0x20 => KeyCode.VcSpace,
            0x0D => KeyCode.VcEnter,
            0x1B => KeyCode.VcEscape,
            0x08 => KeyCode.VcBackspace,
            0x09 => KeyCode.VcTab,
            0x2C => KeyCode.VcPrintScreen,  // VK_PRINT
            0x2D => KeyCode.VcInsert,
            0x2E => KeyCode.VcDelete,
            0x24 => KeyCode.VcHome,
            0x23 => KeyCode.VcEnd,
            0x21 => KeyCode.VcPageUp,
            0x22 => KeyCode.VcPageDown,
            0x25 => KeyCode.VcLeft,
            0x26 => KeyCode.VcUp,
            0x27 => KeyCode.VcRight,
            0x28 => KeyCode.VcDown,
            
            // OEM keys
            0xBA => KeyCode.VcSemicolon,    // VK_OEM_1 (US)
            0xBB => KeyCode.VcEquals,       // VK_OEM_PLUS
            0xBC => KeyCode.VcComma,        // VK_OEM_COMMA
            0xBD => KeyCode.VcMinus,        // VK_OEM_MINUS
            0xBE => KeyCode.VcPeriod,       // VK_OEM_PERIOD
            0xBF => KeyCode.VcSlash,        // VK_OEM_2 (US)
            0xC0 => KeyCode.VcBackQuote,    // VK_OEM_3 (US)
            0xDB => KeyCode.VcOpenBracket,  // VK_OEM_4 (US)
            0xDC => KeyCode.VcBackslash,    // VK_OEM_5 (US)
            0xDD => KeyCode.VcCloseBracket, // VK_OEM_6 (US)
            0xDE => KeyCode.VcQuote,        // VK_OEM_7 (US)
            
            // Default fallback for unknown VK codes
            _ => KeyCode.VcUndefined
        };
    }

    /// <summary>
    /// A second call returns at once. The flag is set before the lock is taken, so handlers that
    /// run before the removal already skip this instance.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        
        lock (_lock)
        {
            _registeredHotkeys.Remove(this);
            
            // Stop hook if no more hotkeys registered
            if (_registeredHotkeys.Count == 0 && _globalHook != null)
            {
                // Handlers are detached before the hook is disposed, so no event reaches them
                // while it shuts down.
                _globalHook.KeyPressed -= OnGlobalKeyPressed;
                _globalHook.KeyReleased -= OnGlobalKeyReleased;
                _globalHook.Dispose();
                _globalHook = null;
                // Cleared together with the null hook so the next constructor's EnsureHookStarted
                // creates and runs a new hook.
                _hookStarted = false;
            }
        }
    }
}
