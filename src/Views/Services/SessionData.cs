namespace PriraRen.Views.Services;

/// <summary>
/// What session.json holds; the plan fields are read from the token again on load.
/// </summary>
public class SessionData
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    public string? AvatarUrl { get; set; }
    public DateTime? ExpireAt { get; set; }
    public bool IsLoggedIn { get; set; }
}
