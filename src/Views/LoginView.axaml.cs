/*
 * Code-behind for a login panel that opens a sign-in page or dashboard in the system browser,
 * choosing the launcher by OS. Logout clears the stored session, updates the shared login view
 * model and asks each open editor window to refresh its login status.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PriraRen.ViewModels;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PriraRen.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Property names match JSON keys regardless of case when deserializing with these options.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private bool _loginInProgress;

    /// <summary>
    /// Yields null whenever DataContext is not an AppViewModel.
    /// </summary>
    private LoginViewModel? Vm => (DataContext as AppViewModel)?.LoginVm;

    public LoginView()
    {
        InitializeComponent();
        // A DataContext set by a parent is kept; only a view created on its own gets the shared
        // login state.
        if (DataContext == null)
        {
            DataContext = App.CurrentApp.SharedAppViewModel.LoginVm;
        }
    }

    private async void LogoutHandler(object sender, RoutedEventArgs e)
    {
        if (App.CurrentApp.SharedAppViewModel.LoginVm != null)
        {
            SessionService.RemoveSession();
            LoginViewModel.Current.SyncWithGlobalState();
            LoginViewModel.Current?.RemoveUser();

            // The cast gives null outside a classic desktop lifetime, and then no windows are
            // refreshed.
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            if (lifetime != null)
            {
                foreach (var window in lifetime.Windows)
                {
                    // Only EditorWindow instances whose context is an EditorViewModel are
                    // refreshed.
                    if (window is EditorWindow editorWindow)
                    {
                        (editorWindow.DataContext as EditorViewModel)?.RefreshLoginStatus();
                    }
                }
            }
        }
    }

    private async void LoginHandler(object sender, RoutedEventArgs e)
    {
        var url = "https://www.capturehub.example/login?source=PriraRen";
        // UseShellExecute hands the URL to the default browser on Windows, while Linux and macOS
        // use xdg-open and open. On any other OS nothing is launched.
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

    private void OpenLinkHandler(object sender, RoutedEventArgs e)
    {
        var url = "https://www.capturehub.example/dashboard";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // cmd's start treats the empty quoted argument as the window title, so the quoted URL
            // is not taken as the title; CreateNoWindow hides the console.
            Process.Start(new ProcessStartInfo("cmd", $"/c start \"\" \"{url}\"") { CreateNoWindow = true });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            Process.Start("open", url);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            Process.Start("xdg-open", url);
        }
    }
}
