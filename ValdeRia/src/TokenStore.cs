using Windows.Security.Credentials;

namespace ValdeRia;

/// <summary>
/// Persists the login session in the Windows Credential Manager (through PasswordVault). The
/// password field holds the bearer token; the username holds userId|displayName|email|refreshToken.
/// </summary>
public static class TokenStore
{
    private const string Resource = "CyriLix.Token";

    /// <summary>Persists the session token together with its refresh token, replacing any stored one.</summary>
    public static void Save(string token, string userId, string displayName, string email, string refreshToken)
    {
        // Clear first so only one credential ever exists under the resource; Load reads just the
        // first.
        Clear();
        var vault = new PasswordVault();
        // The split in Load caps at four parts, so a pipe inside the refresh token survives; the
        // display name and email are escaped so a pipe in them can't shift the later fields.
        var username = $"{userId}|{Escape(displayName)}|{Escape(email)}|{refreshToken ?? ""}";
        vault.Add(new PasswordCredential(Resource, username, token));
    }

    // Only '%' and '|' are escaped, which Uri.UnescapeDataString in Load turns back.
    private static string Escape(string? field) => (field ?? "").Replace("%", "%25").Replace("|", "%7C");

    /// <summary>Reads a stored token, if any. Returns null if nothing's stored or it's unreadable.</summary>
    public static Saved? Load()
    {
        try
        {
            var vault = new PasswordVault();
            var creds = vault.FindAllByResource(Resource);
            if (creds.Count == 0) return null;

            var cred = creds[0];
            // PasswordVault returns credentials with an empty password until it is retrieved
            // explicitly.
            cred.RetrievePassword();
            var parts = cred.UserName.Split('|', 4);
            var userId = parts.Length > 0 ? parts[0] : "";
            var displayName = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : null;
            var email = parts.Length > 2 ? Uri.UnescapeDataString(parts[2]) : null;
            var refreshToken = parts.Length > 3 && !string.IsNullOrEmpty(parts[3]) ? parts[3] : null;
            // A missing user id or token counts as no session, so a partial entry never reaches
            // the caller.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(cred.Password)) return null;

            return new Saved(cred.Password, userId, string.IsNullOrEmpty(displayName) ? null : displayName,
                string.IsNullOrEmpty(email) ? null : email, refreshToken);
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            var vault = new PasswordVault();
            foreach (var c in vault.FindAllByResource(Resource))
                vault.Remove(c);
        }
        catch
        {
            // nothing to clear
        }
    }

    // ---- first run -------------------------------------------------------

    // Tracked in the registry rather than inferred from whether a token was ever stored.
    // HKCU is per-user and per-machine.
    private const string FirstRunKeyPath = @"Software\Welbevio Selnebex\CyriLix";
    private const string FirstRunValue = "HasSeenFirstRun";

    public static bool HasSeenFirstRun
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(FirstRunKeyPath, writable: false);
            // Only the value's presence counts; its content is never read.
            return key?.GetValue(FirstRunValue) is not null;
        }
    }

    /// <summary>Records that the first run has been seen on this machine.</summary>
    public static void MarkFirstRunSeen()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(FirstRunKeyPath);
        key?.SetValue(FirstRunValue, "1");
    }

    public sealed record Saved(string Token, string UserId, string? DisplayName, string? Email, string? RefreshToken);
}
