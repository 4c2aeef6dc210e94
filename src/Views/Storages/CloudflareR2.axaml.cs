/*
 * Asks the user to confirm deleting an R2 connection in a dialog owned by the hosting window. The
 * control runs its CloudflareR2Model's delete command only after a Yes answer and only when that
 * command can execute.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PriraRen.ViewModels.Storages;

namespace PriraRen.Views.Storages;

public partial class CloudflareR2 : UserControl
{
    public CloudflareR2()
    {
        InitializeComponent();
    }

    Window? GetParentWindow()
    {
        // Yields null when the control is detached or its root is not a Window.
        return VisualRoot as Window;
    }

    private async void OnDeleteConnectionClick(object sender, RoutedEventArgs e)
    {
        var window = GetParentWindow();
        if (window == null)
        {
            // With no owner window, no dialog is shown and nothing is deleted.
            return;
        }

        var result = await MessageBox.Show(
            window,
            "Are you sure you want to delete this R2 connection? This cannot be undone.",
            "Confirm Delete",
            MessageBox.MessageBoxButtons.YesNo
            );

        if (result == MessageBox.MessageBoxResult.Yes)
        {
            if (DataContext is CloudflareR2Model vm && vm.DeleteConnectionCommand.CanExecute(null))
            {
                vm.DeleteConnectionCommand.Execute(null);
            }
        }
    }
}
