using Avalonia.Controls;

namespace PriraRen.Views.Storages;

public partial class Priraren : UserControl
{
    public Priraren()
    {
        InitializeComponent();
    }
}
