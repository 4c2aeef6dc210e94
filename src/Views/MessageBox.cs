/*
 * Shows a modal yes/no dialog over a parent window and returns the button the user chose. Show
 * builds a fixed-size window centered on its owner, with the message above a row holding the two
 * buttons. Each click handler records its answer in a shared local and closes the window, and the
 * awaited ShowDialog ends only once the window closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Threading.Tasks;

namespace PriraRen.Views;
public static class MessageBox
{
    public enum MessageBoxButtons { YesNo }
    public enum MessageBoxResult { Yes, No }

    public static async Task<MessageBoxResult> Show(Window parent, string message, string title, MessageBoxButtons buttons)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 340, Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false
        };
        // Wrapping keeps long messages within the fixed 340-pixel width.
        var msg = new TextBlock { Text = message, Margin = new Avalonia.Thickness(20, 20, 20, 10),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center };
        var yes = new Button { Content = "Yes", Width = 80, Margin = new Avalonia.Thickness(10), HorizontalContentAlignment = HorizontalAlignment.Center };
        var no  = new Button { Content = "No",  Width = 80, Margin = new Avalonia.Thickness(10), HorizontalContentAlignment = HorizontalAlignment.Center };
        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        btnPanel.Children.Add(yes);
        btnPanel.Children.Add(no);
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(msg);
        panel.Children.Add(btnPanel);
        dialog.Content = panel;
        // Defaults to No, so closing the window any other way, such as from its title bar, returns
        // No.
        var result = MessageBoxResult.No;
        yes.Click += (_, __) => { result = MessageBoxResult.Yes; dialog.Close(); };
        no.Click  += (_, __) => { result = MessageBoxResult.No;  dialog.Close(); };
        // Blocks until the window closes, so result already holds the clicked answer.
        await dialog.ShowDialog(parent);
        return result;
    }
}
