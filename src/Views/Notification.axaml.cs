// Notification.axaml.cs
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Markup.Xaml;
    using Avalonia.Threading;
    using PriraRen.ViewModels;
    using System.Diagnostics;
    using System.Threading.Tasks;

    namespace PriraRen.Views
    {
        public partial class Notification : Window
        {
            private readonly NotificationViewModel _vm;

            public Notification()
            {
                // The window closes itself three seconds after construction, whatever SetValues or
                // OpenUrl do; the delay continuation runs off the UI thread, so Close is posted to
                // the dispatcher.
                InitializeComponent();
                // — Auto-close timer —
                Task.Delay(3000).ContinueWith(_ =>
                {
                    // ensure UI thread for Close()
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => this.Close());
                });

                _vm = new NotificationViewModel();
                DataContext = _vm;
            }

            public void SetValues(string title, string text, string? url = null)
            {
                if (DataContext is NotificationViewModel vm)
                {
                    vm.NotificationTitle = title;
                    vm.NotificationText = text;
                    // The link is enabled only for a non-empty url; for example, null or "" leaves
                    // IsEnable false.
                    vm.IsEnable = !string.IsNullOrEmpty(url);
                    vm.Url = url;
                }
            }

            /// <summary>
            /// UseShellExecute makes the operating system open Url with its default handler, such
            /// as a browser for a web address. The window then closes early; with an empty Url
            /// nothing happens and the timer still closes it.
            /// </summary>
            private async void OpenUrl(object sender, RoutedEventArgs e)
            {
                if (!string.IsNullOrEmpty(_vm.Url))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = _vm.Url,
                        UseShellExecute = true
                    });
                    this.Close();
                }
            }

            private void InitializeComponent()
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
