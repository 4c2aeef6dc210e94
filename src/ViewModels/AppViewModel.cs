using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Input;

namespace PriraRen.ViewModels;

/// <summary>
/// The App's DataContext: the tray menu binds CaptureGesture, the views take LoginVm.
/// </summary>
public class AppViewModel : INotifyPropertyChanged
{
    private KeyGesture? _captureGesture;

    /// <summary>
    /// Created once with this view model, and its constructor also makes it LoginViewModel.Current.
    /// </summary>
    public LoginViewModel LoginVm { get; } = new LoginViewModel();

    public KeyGesture? CaptureGesture
    {
        get => _captureGesture;
        set
        {
            // The change is raised on every set, even with an equal gesture, so the tray binding
            // always refreshes.
            _captureGesture = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
