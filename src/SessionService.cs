/*
 * Keeps the login session in a JSON file under the user's local application data folder and
 * mirrors it into GlobalState. SaveCurrentSession writes the current GlobalState tokens and
 * profile to that file. LoadSessionIntoGlobal reads the file back and passes it to
 * SetSessionIntoGlobal, which hands the tokens to the Supabase client and copies the returned
 * session into GlobalState. Plan details come from the "app_metadata" claim inside the access
 * token's payload. Any failed or expired restore goes through RemoveSession, which deletes the
 * file and clears the login fields.
 */
using System.Text.Json;
using PriraRen;
using PriraRen.Views.Services;
using Supabase;
using System;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

public static class SessionService
{
    /// <summary>
    /// Per-user folder; SaveCurrentSession creates it if it is absent.
    /// </summary>
    private static readonly string FolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriraRen");
    private static readonly string FilePath = Path.Combine(FolderPath, "session.json");

    /// <summary>
    /// Mirrors the token's "app_metadata" object. PlanName stays "Free" when the claim has no
    /// plan_name key.
    /// </summary>
    public class AppMetadata
    {
        [JsonPropertyName("is_pro")]
        public bool IsPro { get; set; }

        [JsonPropertyName("current_period_end")]
        public string? CurrentPeriodEnd { get; set; }

        [JsonPropertyName("interval")]
        public string? Interval { get; set; }

        [JsonPropertyName("organization_id")]
        public string? OrganizationId { get; set; }

        [JsonPropertyName("plan_name")]
        public string? PlanName { get; set; } = "Free";
    }

    /// <summary>
    /// Reads only the middle (payload) segment of a three-part token and returns null on any
    /// malformed input instead of throwing.
    /// </summary>
    public static AppMetadata? GetAppMetadata(string accessToken)
    {
        try
        {
            var parts = accessToken.Split('.');
            if (parts.Length != 3) return null;

            var payloadSegment = parts[1];
            payloadSegment = payloadSegment.Replace('-', '+').Replace('_', '/');
            // Base64url drops padding, so it is restored here: a 10-character segment gets "=="
            // and an 11-character one gets "=", giving 12. A remainder of 1 is left alone, so the
            // decode throws and the method returns null.
            switch (payloadSegment.Length % 4)
            {
                case 2: payloadSegment += "=="; break;
                case 3: payloadSegment += "="; break;
            }

            var jsonBytes = Convert.FromBase64String(payloadSegment);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(jsonBytes));
            var payload = doc.RootElement;
            // A token without this claim yields null, and callers then keep their earlier plan
            // values.
            if (payload.TryGetProperty("app_metadata", out var appMeta))
            {
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                return JsonSerializer.Deserialize<AppMetadata>(appMeta.GetRawText(), options);
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The file is overwritten on each call. UserId is not stored, because SetSessionIntoGlobal
    /// takes it from the restored session.
    /// </summary>
    public static void SaveCurrentSession()
    {
        if (!Directory.Exists(FolderPath))
            Directory.CreateDirectory(FolderPath);

        var data = new SessionData
        {
            AccessToken = GlobalState.AccessToken,
            RefreshToken = GlobalState.RefreshToken,
            UserName = GlobalState.UserName,
            UserEmail = GlobalState.UserEmail,
            AvatarUrl = GlobalState.AvatarUrl,
            ExpireAt = GlobalState.ExpireAt,
            IsLoggedIn = GlobalState.IsLoggedIn,
        };

        // Updates the plan fields only. ExpiryDate changes only when the period end parses, so an
        // unparsable value keeps the previous date.
        var meta = GetAppMetadata(GlobalState.AccessToken ?? string.Empty);
        if (meta != null)
        {
            GlobalState.CurrentPlan = meta.PlanName;
            GlobalState.IsProStatus = meta.IsPro;
            if (DateTime.TryParse(meta.CurrentPeriodEnd, out var parsedDate))
                GlobalState.ExpiryDate = parsedDate;
        }

        var json = System.Text.Json.JsonSerializer.Serialize(data);
        File.WriteAllText(FilePath, json);
    }

    /// <summary>
    /// Any read or deserialize error is swallowed, leaving GlobalState unchanged.
    /// </summary>
    public static async Task LoadSessionIntoGlobal()
    {
        if (!File.Exists(FilePath)) return;

        try
        {
            var json = File.ReadAllText(FilePath);
            // A file containing JSON null gives null data, which SetSessionIntoGlobal treats as a
            // no-op.
            var data = System.Text.Json.JsonSerializer.Deserialize<SessionData>(json);

            await SetSessionIntoGlobal(data);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Restores a session from saved data, or from a sign-in link's tokens, into GlobalState.
    /// </summary>
    public static async Task SetSessionIntoGlobal(SessionData? data)
    {
        try
        {
            var supabase = await SupabaseService.GetClient();

            if (supabase == null)
                throw new Exception("Supabase client is not initialized.");

            // Null data leaves GlobalState untouched. Missing tokens throw into the catch below,
            // which removes the session.
            if (data != null)
            {
                // Check if tokens are not null before using them
                if (data.AccessToken == null || data.RefreshToken == null)
                    throw new Exception("Access token is null.");

                // The client may return refreshed tokens, so GlobalState takes them from the
                // session rather than from the file.
                var session = await supabase.Auth.SetSession(data.AccessToken, data.RefreshToken);
                Console.WriteLine("Session restored from disk." + session);

                if (session == null || session.User == null || session.Expired())
                {
                    RemoveSession();
                    return;
                }

                GlobalState.AccessToken = session.AccessToken;
                GlobalState.RefreshToken = session.RefreshToken;
                GlobalState.UserId = session.User.Id;
                GlobalState.UserEmail = session.User.Email;

                // Falls back to "User" when the metadata has no full_name entry.
                session.User.UserMetadata.TryGetValue("full_name", out var name);
                GlobalState.UserName = name?.ToString() ?? "User";

                GlobalState.ExpireAt = session.ExpiresAt();
                GlobalState.IsLoggedIn = true;

                var meta = GetAppMetadata(GlobalState.AccessToken ?? string.Empty);
                if (meta != null)
                {
                    GlobalState.CurrentPlan = meta.PlanName;
                    GlobalState.IsProStatus = meta.IsPro;
                    if (DateTime.TryParse(meta.CurrentPeriodEnd, out var parsedDate))
                        GlobalState.ExpiryDate = parsedDate;
                }
            }
        }
        catch (Exception)
        {
            // Any failure here, including a missing client, clears the login state and the saved
            // file.
            RemoveSession();
        }
    }

    public static void RemoveSession()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
                Console.WriteLine("Session file deleted.");
            }

            // The plan fields CurrentPlan, IsProStatus and ExpiryDate are left as they were.
            GlobalState.AccessToken = null;
            GlobalState.RefreshToken = null;
            GlobalState.UserId = null;
            GlobalState.UserName = null;
            GlobalState.UserEmail = null;
            GlobalState.AvatarUrl = null;
            GlobalState.IsLoggedIn = false;
            GlobalState.ExpireAt = null;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error during logout: " + ex.Message);
        }
    }
}
