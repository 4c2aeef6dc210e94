using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using PriraRen.ViewModels;
using Xunit;

namespace PriraRen.Tests;

/// <summary>
/// Sign in by link, the saved session and the token's plan claims, through App and SessionService.
/// </summary>
public class AccountTests
{
    private static readonly string SessionFile = Path.Combine(TestAppBuilder.DataFolder, "data", "PriraRen", "session.json");

    /// <summary>
    /// An unsigned token with the claims a free user's token carries, expiring after the given time.
    /// </summary>
    private static string MakeToken(TimeSpan expiresIn, object? appMetadata = null)
    {
        static string Part(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var claims = new
        {
            sub = "user-1",
            email = "ada@example.com",
            exp = DateTimeOffset.UtcNow.Add(expiresIn).ToUnixTimeSeconds(),
            user_metadata = new { full_name = "Ada Lovelace" },
            app_metadata = appMetadata ?? new { plan_name = "Free", current_period_end = "2027-01-31" }
        };
        return $"{Part(new { alg = "HS256", typ = "JWT" })}.{Part(claims)}.signature";
    }

    private static async Task SignInAsync(string accessToken)
        => await App.CurrentApp!.ParseAuthUrl($"priraren://auth#access_token={accessToken}&refresh_token=refresh-1");

    [AvaloniaFact]
    public async Task A_link_with_tokens_signs_in_and_saves_the_session()
    {
        await SignInAsync(MakeToken(TimeSpan.FromHours(1)));

        var login = App.CurrentApp!.SharedAppViewModel.LoginVm;
        Assert.Same(login, LoginViewModel.Current);
        Assert.True(login.IsLoggedIn);
        Assert.Equal(("Ada Lovelace", "ada@example.com", "Free", "user-1"), (login.UserName, login.UserEmail, login.Plan, login.ID));
        Assert.Equal("2027-01-31", login.NextInvoiceDate);
        Assert.False(login.IsProStatus);
        Assert.Contains("refresh-1", File.ReadAllText(SessionFile));
    }

    [AvaloniaFact]
    public async Task A_link_without_tokens_or_with_a_bad_token_leaves_it_signed_out()
    {
        SessionService.RemoveSession();
        App.CurrentApp!.SharedAppViewModel.LoginVm.RemoveUser();

        await App.CurrentApp.ParseAuthUrl("priraren://auth#error=access_denied");
        Assert.False(LoginViewModel.Current!.IsLoggedIn);

        await SignInAsync("not-a-jwt");
        Assert.False(LoginViewModel.Current.IsLoggedIn);
        Assert.False(File.Exists(SessionFile));
    }

    [AvaloniaFact]
    public async Task The_saved_session_is_restored_and_an_expired_one_removed()
    {
        await SignInAsync(MakeToken(TimeSpan.FromHours(1)));
        GlobalState.IsLoggedIn = false;
        GlobalState.UserName = null;

        await SessionService.LoadSessionIntoGlobal();
        Assert.True(GlobalState.IsLoggedIn);
        Assert.Equal("Ada Lovelace", GlobalState.UserName);
        Assert.True(GlobalState.ExpireAt > DateTime.UtcNow);

        var saved = File.ReadAllText(SessionFile);
        File.WriteAllText(SessionFile, saved.Replace(GlobalState.AccessToken!, MakeToken(TimeSpan.FromHours(-1))));
        await SessionService.LoadSessionIntoGlobal();
        Assert.False(GlobalState.IsLoggedIn);
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public void App_metadata_is_read_from_a_good_token_and_null_otherwise()
    {
        var meta = SessionService.GetAppMetadata(MakeToken(TimeSpan.FromHours(1), new { is_pro = true, interval = "month" }));
        Assert.NotNull(meta);
        Assert.True(meta.IsPro);
        Assert.Equal("Free", meta.PlanName);
        Assert.Equal("month", meta.Interval);

        Assert.Null(SessionService.GetAppMetadata("header.payload"));
        Assert.Null(SessionService.GetAppMetadata("a.%%%.c"));
        var withoutClaim = MakeToken(TimeSpan.FromHours(1)).Split('.');
        withoutClaim[1] = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"user-1\"}")).TrimEnd('=');
        Assert.Null(SessionService.GetAppMetadata(string.Join('.', withoutClaim)));
    }
}
