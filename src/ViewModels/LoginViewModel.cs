using System.ComponentModel;
using System.Runtime.CompilerServices;
using PriraRen.Views.Services;

namespace PriraRen.ViewModels;

/// <summary>
/// The Account tab's state, copied from GlobalState. The one instance is App.SharedAppViewModel.LoginVm,
/// also reachable as Current.
/// </summary>
public class LoginViewModel : INotifyPropertyChanged
{
    public static LoginViewModel? Current { get; private set; }

    public LoginViewModel()
    {
        // Each new instance replaces Current, so the last one constructed is the one reached this
        // way.
        Current = this;
    }

    public bool IsLoggedIn { get; private set; }
    public bool IsLoggedOut => !IsLoggedIn;
    public bool IsProStatus { get; private set; }
    public string? ID { get; private set; }
    public string? UserName { get; private set; }
    public string? UserEmail { get; private set; }
    public string? Plan { get; private set; }
    public string? NextInvoiceDate { get; private set; }
    public bool HasNextInvoiceDate => NextInvoiceDate != null;
    public string? StatusMessage { get; private set; }

    public void SetAuthData(string status)
    {
        StatusMessage = status;
        // Only the status message is announced; the account fields are left as they are.
        OnPropertyChanged(nameof(StatusMessage));
    }

    /// <summary>
    /// Signs in with a link's tokens the way a saved session is restored, then saves the session.
    /// </summary>
    public async Task AutoLoginHandler(string accessToken, string refreshToken)
    {
        await SessionService.SetSessionIntoGlobal(new SessionData { AccessToken = accessToken, RefreshToken = refreshToken });
        // Checked after the restore completes. On failure nothing is saved and the account fields
        // are cleared.
        if (GlobalState.IsLoggedIn)
        {
            SessionService.SaveCurrentSession();
            SyncWithGlobalState();
        }
        else
        {
            RemoveUser();
        }
    }

    public void SyncWithGlobalState()
    {
        IsLoggedIn = GlobalState.IsLoggedIn;
        IsProStatus = GlobalState.IsProStatus;
        ID = GlobalState.UserId;
        UserName = GlobalState.UserName;
        UserEmail = GlobalState.UserEmail;
        Plan = GlobalState.CurrentPlan;
        // Only the date part is kept. A null expiry leaves this null, which makes
        // HasNextInvoiceDate false.
        NextInvoiceDate = GlobalState.ExpiryDate?.ToString("yyyy-MM-dd");
        // An empty name tells bindings that every property changed, including IsLoggedOut and
        // HasNextInvoiceDate, which are derived.
        OnPropertyChanged(string.Empty);
    }

    public void RemoveUser()
    {
        IsLoggedIn = false;
        IsProStatus = false;
        ID = UserName = UserEmail = Plan = NextInvoiceDate = null;
        OnPropertyChanged(string.Empty);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
