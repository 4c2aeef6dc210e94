using Avalonia.Controls;

namespace PriraRen.Views;

/// <summary>
/// The small "Uploading…" window shown while the editor's upload runs.
/// </summary>
public partial class Loading : Window
{
    public Loading()
    {
        InitializeComponent();
    }
}
