/*
 * Code-behind for an Avalonia control that asks the user to confirm before deleting an S3
 * connection, then runs the bound view model's delete command only after a Yes answer.
 */
using Avalonia.Controls;
using PriraRen.ViewModels.Storages;

namespace PriraRen.Views.Storages;

public partial class AmazonS3 : UserControl
{
    public AmazonS3()
    {
        InitializeComponent();
    }

    private Window? GetParentWindow()
    {
        // Yields null when the root is not a Window, so the dialog then has no owner.
        return VisualRoot as Window;
    }

    private async void OnDeleteConnectionClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var result = await MessageBox.Show(
            GetParentWindow(),
            "Are you sure you want to delete this S3 connection? This cannot be undone.",
            "Confirm Delete",
            MessageBox.MessageBoxButtons.YesNo);
        if (result == MessageBox.MessageBoxResult.Yes)
        {
            // Does nothing if the DataContext is a different type or the command currently refuses
            // to run.
            if (DataContext is AmazonS3Model vm && vm.DeleteConnectionCommand.CanExecute(null))
            {
                vm.DeleteConnectionCommand.Execute(null);
            }
        }
    }
}
