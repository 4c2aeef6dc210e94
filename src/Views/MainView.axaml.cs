/*
 * Hosts a navigation list that switches among three content panels: login at index 0, hotkeys at 1
 * and settings at 2. The constructor loads the markup, looks up the named controls, subscribes to
 * selection changes, then selects the requested index, and every visibility change passes through
 * UpdateVisibility. A tunnelling pointer handler pulls focus onto the view, and the help handler
 * opens a support page through the operating system.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Diagnostics;

namespace PriraRen.Views;

public partial class MainView : UserControl
{
    private ListBox _navList;
    private Control _hotkeyContent;
    private Control _settingsContent;
    private Control _loginContent;

    public static WindowState WindowState { get; internal set; }

    /// <summary>
    /// A null index falls back to 0, so the view opens on the login panel.
    /// </summary>
    public MainView() : this(index: null) { }

    public MainView(int? index)
    {
        InitializeComponent();
        // The lookups must follow loading the markup, or FindControl finds nothing and every later
        // step quietly does nothing.
        CacheControls();
        HookEvents();
        ShowIndex(index.GetValueOrDefault());

        // This adds focus to the main window when clicked
        // Overrides the off focus just to take the focus away from textboxes.
        AddHandler(InputElement.PointerPressedEvent, (_, _) =>
        {
            this.Focus();
        }, RoutingStrategies.Tunnel);
    }

    private void CacheControls()
    {
        _navList = this.FindControl<ListBox>("NavList");
        _hotkeyContent = this.FindControl<Control>("HotkeyContent");
        _settingsContent = this.FindControl<Control>("SettingsContent");
        _loginContent = this.FindControl<Control>("LoginContent");
    }

    private void HookEvents()
    {
        if (_navList != null)
        {
            _navList.SelectionChanged += (_, _) =>
            {
                UpdateVisibility();
            };
        }
    }

    public void ShowIndex(int index)
    {
        if (_navList != null)
        {
            _navList.SelectedIndex = index;
        }
        UpdateVisibility();
    }

    private void UpdateVisibility()
    {
        // If any named control is missing, no panel's visibility is touched.
        if (_navList == null || _hotkeyContent == null || _settingsContent == null || _loginContent == null)
        {
            return;
        }

        // An index with no mapped panel, such as -1 when nothing is selected, hides all three
        // panels.
        _hotkeyContent.IsVisible = _navList.SelectedIndex == 1;
        _settingsContent.IsVisible = _navList.SelectedIndex == 2;
        _loginContent.IsVisible = _navList.SelectedIndex == 0;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        string url = "https://www.capture-app.example/support";

        try
        {
            using var process = new Process();
            process.StartInfo.FileName = url;
            // With shell execution the address is handed to the system's default handler; any
            // exception from launching is caught, so the click then has no effect.
            process.StartInfo.UseShellExecute = true;
            process.Start();
        }
        catch (Exception)
        {
        }
    }
}
