using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PriraRen.ViewModels;
using PriraRen.ViewModels.Storages;

namespace PriraRen.Views;

/// <summary>
/// Shows the capture hotkey and records a new one: after Record, the first key pressed with its
/// modifiers is saved in the form App.ParseHotkey reads ("Ctrl + Shift + K") and registered at once.
/// </summary>
public partial class HotkeyView : UserControl
{
    private bool _isRecording;

    public HotkeyView()
    {
        InitializeComponent();
        HotkeyText.Text = Utilities.FormatDisplayFriendlyHotkey(new SettingsStorage().GetPrimaryHotkey());
        // Tunnel, so the focused Record button does not take Enter or Space first.
        AddHandler(KeyDownEvent, OnRecordKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnRecordClick(object? sender, RoutedEventArgs e)
    {
        _isRecording = true;
        RecordButton.Content = "Press keys...";
    }

    private void OnRecordKeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers alone make no chord: wait for the key they go with.
        if (!_isRecording || e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
                or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }
        e.Handled = true;

        var hotkey = "";
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) hotkey += "Ctrl + ";
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) hotkey += "Shift + ";
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) hotkey += "Alt + ";
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta)) hotkey += "Cmd + ";
        hotkey += e.Key;

        new SettingsStorage().SetPrimaryHotkey(hotkey);
        App.CurrentApp?.RegisterHotkey(hotkey);
        HotkeyText.Text = Utilities.FormatDisplayFriendlyHotkey(hotkey);
        RecordButton.Content = "Record";
        _isRecording = false;
    }
}
