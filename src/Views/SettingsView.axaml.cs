using Avalonia.Controls;

namespace PriraRen.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
