using CommunityToolkit.Mvvm.ComponentModel;

namespace PriraRen.ViewModels;

/// <summary>
/// The texts of a Notification popup and the link it opens when clicked.
/// </summary>
public partial class NotificationViewModel : ObservableObject
{
    [ObservableProperty] private string? _notificationTitle;
    [ObservableProperty] private string? _notificationText;
    [ObservableProperty] private bool _isEnable;
    [ObservableProperty] private string? _url;
}
