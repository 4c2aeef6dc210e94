using Avalonia.Controls;

namespace PriraRen;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the window's markup; the named controls exist only after this call.
        InitializeComponent();
    }
}
