using Avalonia.Media;
using PriraRen.ViewModels.Storages;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PriraRen.ViewModels
{
    public class EditorViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        private readonly SettingsStorage _settingsStorage
        = new SettingsStorage();

        private double _zoomLevel = 1.0;
        private bool _isColorFlyoutOpen;
        private Color _lineColor = Color.FromArgb(255, 205, 0, 0);
        private double _thickness = 3.0;

        /// <summary>
        /// With no current login, the user is treated as not Pro.
        /// </summary>
        public bool IsProStatus => LoginViewModel.Current?.IsProStatus ?? false;
        public string R2Text => IsProStatus ? "R2" : "R2 (Pro only)";
        public string S3Text => IsProStatus ? "S3" : "S3 (Pro only)";

        public string blurTooltip => IsProStatus ? "Blur (B)" : "Blur Tool (Pro only)";
        public string stepTooltip => IsProStatus ? "Step Tool (S)" : "Step Tool (Pro only)";
        public string TitleWatermark => IsProStatus ? "Enter the title" : "Title (Pro only)";
        public EditorViewModel()
        {
            var hex = _settingsStorage.GetLineColor();
            if (!string.IsNullOrEmpty(hex))
            {
                try
                {
                    // A stored value that fails to parse leaves the default colour in place.
                    _lineColor = Avalonia.Media.Color.Parse(hex);
                }
                catch
                {
                }
            }


            _thickness = _settingsStorage.GetThickness();
        }
        public double WindowWidth { get; private set; }
        public double ImageHeight { get; private set; }
        public double WindowHeight { get; private set; }
        public double OriginalWidth { get; private set; }
        public double OriginalHeight { get; private set; }

        public void SetViewportSize(double screenWidth, double screenHeight, double cropImageWidth, double cropImageHeight)
        {
            OriginalWidth = cropImageWidth;
            OriginalHeight = cropImageHeight;

            // When the crop is wider than 80% of the screen, the window grows to 95% of the screen
            // in both dimensions, otherwise 80%. For example, on a 1920×1080 screen a 1600-wide
            // crop exceeds 1536, giving a 1824×1026 window.
            double scaleFactor = (cropImageWidth > screenWidth * 0.8) ? 0.95 : 0.8;

            WindowWidth = screenWidth * scaleFactor;
            WindowHeight = screenHeight * scaleFactor;

            // 160 units of window height are kept out of the image area, so an 864-high window
            // gives an ImageHeight of 704.
            ImageHeight = WindowHeight - 160;
            OnPropertyChanged(nameof(OriginalWidth));
            OnPropertyChanged(nameof(OriginalHeight));
            OnPropertyChanged(nameof(ImageHeight));
            OnPropertyChanged(nameof(WindowWidth));
            OnPropertyChanged(nameof(WindowHeight));
        }
        public double ZoomLevel
        {
            get => _zoomLevel;
            set
            {
                if (_zoomLevel != value)
                {
                    _zoomLevel = value;
                    OnPropertyChanged();
                }
            }
        }
        public bool IsColorFlyoutOpen
        {
            get => _isColorFlyoutOpen;
            set
            {
                if (_isColorFlyoutOpen != value)
                {
                    _isColorFlyoutOpen = value;
                    OnPropertyChanged();
                }
            }
        }
        public Color LineColor
        {
            get => _lineColor;
            set
            {
                if (_lineColor != value)
                {
                    _lineColor = value;
                    OnPropertyChanged();
                    // LineBrush is derived from LineColor, so it must be re-announced. Each read
                    // builds a new brush.
                    OnPropertyChanged(nameof(LineBrush));
                    // The colour is saved only when it actually changes.
                    _settingsStorage.SetLineColor(value.ToString());

                }
            }
        }
        public Avalonia.Media.IBrush LineBrush => new SolidColorBrush(LineColor);

        public double Thickness
        {
            get => _thickness;
            set
            {
                if (_thickness != value)
                {
                    _thickness = value;
                    OnPropertyChanged();
                    _settingsStorage.SetThickness(value);
                }
            }
        }
        public void RefreshLoginStatus()
        {
            // These properties are computed and raise no change events of their own, so this must
            // run after login status changes. Any new property that depends on IsProStatus needs a
            // line here.
            OnPropertyChanged(nameof(IsProStatus));
            OnPropertyChanged(nameof(R2Text));
            OnPropertyChanged(nameof(S3Text));
            OnPropertyChanged(nameof(blurTooltip));
            OnPropertyChanged(nameof(stepTooltip));
            OnPropertyChanged(nameof(TitleWatermark));
        }
        /// <summary>
        /// These are read from settings on every access and raise no change notification.
        /// </summary>
        public bool IsS3Enabled => _settingsStorage.GetS3IsEnabled();
        public bool IsR2Enabled => _settingsStorage.GetR2IsEnabled();
    }
}
