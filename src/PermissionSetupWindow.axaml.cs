using Avalonia.Controls;
using Avalonia.Interactivity;
using PriraRen.Helpers;

namespace PriraRen;

public partial class PermissionSetupWindow : Window
{
    public PermissionSetupWindow()
    {
        InitializeComponent();
    }

    private void OnGrantScreenClick(object sender, RoutedEventArgs e)
    {
        // First register the app to trigger native popup
        MacPermissionsService.RequestScreenRecordingPermission();

        // Then open settings to allow user to verify
        MacPermissionsService.OpenSystemSettings("ScreenCapture");
    }

    /// <summary>
    /// Accessibility has no request call here; the user grants it in System Settings only.
    /// </summary>
    private void OnGrantAccessibilityClick(object sender, RoutedEventArgs e)
    {
        MacPermissionsService.OpenSystemSettings("Accessibility");
    }

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        // Only screen recording gates moving on; without it the window simply stays open.
        if (MacPermissionsService.HasScreenRecordingPermission())
        {
            // Open Main Window
            var mainWindow = new MainWindow();
            mainWindow.Show();
            this.Close();
        }
    }
}
