/// <summary>
/// Holds the user's tokens, profile, login flag and plan details as process-wide static properties,
/// which SessionService fills from a restored session and partly clears when the session is
/// removed.
/// </summary>
public static class GlobalState
{
    public static string? AccessToken { get; set; }
    public static string? RefreshToken { get; set; }
    public static string? UserId { get; set; }
    public static string? UserName { get; set; }
    public static string? UserEmail { get; set; }
    public static string? AvatarUrl { get; set; }

    public static DateTime? ExpireAt { get; set; }

    public static bool IsLoggedIn { get; set; }

    public static string? CurrentPlan { get; set; }
    public static bool IsProStatus { get; set; }
    public static DateTime? ExpiryDate { get; set; }
}
