// Stand-in for the Supabase client library, which NuGet does not serve here. The sign-in service
// itself is not rebuilt: a session is taken as handed in, and its user and expiry are read from
// the access token's own claims (sub, email, user_metadata, exp). A token that is not a JWT is
// refused, and so is one that claims a paid plan (is_pro), which only the service could vouch for.
// Only the members PriraRen calls are here.
using System.Text;
using System.Text.Json;

namespace Supabase;

public class SupabaseOptions
{
    public bool AutoRefreshToken { get; set; }
    public bool AutoConnectRealtime { get; set; }
}

public class Client
{
    public Client(string url, string key, SupabaseOptions? options = null) { }

    public Auth Auth { get; } = new();

    public Task InitializeAsync() => Task.CompletedTask;
}

public class Auth
{
    public Task<Session> SetSession(string accessToken, string refreshToken)
    {
        var parts = accessToken.Split('.');
        if (parts.Length != 3) throw new ArgumentException("The access token is not a JWT.");

        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        using var claims = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        var root = claims.RootElement;

        // Without the service no signature can be checked, so no paid plan is taken on trust.
        if (root.TryGetProperty("app_metadata", out var app) && app.TryGetProperty("is_pro", out var isPro)
            && isPro.ValueKind == JsonValueKind.True)
            throw new UnauthorizedAccessException("The stand-in cannot vouch for a paid plan.");

        var metadata = new Dictionary<string, object>();
        if (root.TryGetProperty("user_metadata", out var meta) && meta.ValueKind == JsonValueKind.Object)
            foreach (var property in meta.EnumerateObject())
                metadata[property.Name] = property.Value.Clone();

        return Task.FromResult(new Session
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()).UtcDateTime,
            User = new User
            {
                Id = root.TryGetProperty("sub", out var sub) ? sub.GetString() : null,
                Email = root.TryGetProperty("email", out var email) ? email.GetString() : null,
                UserMetadata = metadata
            }
        });
    }
}

public class Session
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public User? User { get; set; }
    internal DateTime ExpiresAtUtc { get; set; }

    public DateTime ExpiresAt() => ExpiresAtUtc;

    public bool Expired() => ExpiresAtUtc <= DateTime.UtcNow;
}

public class User
{
    public string? Id { get; set; }
    public string? Email { get; set; }
    public Dictionary<string, object> UserMetadata { get; set; } = new();
}
