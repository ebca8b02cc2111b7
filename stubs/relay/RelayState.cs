// Part of the relay stand-in (see Program.cs): the relay's whole state, in memory only.
using System.Security.Cryptography;
using CyriLix.Client;

namespace RelayStub;

public sealed record Mail(string To, string Subject, string Body);

public sealed class Account
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public required string DisplayName { get; set; }
    public required byte[] Salt { get; init; }
    public required byte[] PasswordHash { get; init; }
    public bool EmailConfirmed { get; set; }
    public string? Code { get; set; }
    public DateTime MemberSince { get; } = DateTime.UtcNow;
    public DateTime? LastSeenAtUtc { get; set; }
    public string Headline { get; set; } = "";
    public string Bio { get; set; } = "";
    public string Company { get; set; } = "";
    public string Location { get; set; } = "";
    public string Website { get; set; } = "";
    public byte[]? Avatar { get; set; }
    public string? AvatarType { get; set; }
    public DateTime? AvatarUpdatedAt { get; set; }
    public string DefaultRingtone { get; set; } = "builtin:classic";
    public Dictionary<string, Device> Devices { get; } = new();
}

/// <summary>Every table of the relay. Readers and writers hold <see cref="Sync"/>.</summary>
public sealed class RelayState(TimeSpan accessTokenLifetime)
{
    public object Sync { get; } = new();
    public List<Mail> Outbox { get; } = new();
    public Dictionary<string, Account> Accounts { get; } = new();
    public Dictionary<string, (string UserId, DateTime ExpiresAt)> AccessTokens { get; } = new();
    public Dictionary<string, string> RefreshTokens { get; } = new();
    public Dictionary<long, Conversation> Conversations { get; } = new();
    public Dictionary<long, Message> Messages { get; } = new();
    public Dictionary<long, Invite> Invites { get; } = new();
    /// <summary>Open hub connections by user id.</summary>
    public Dictionary<string, HashSet<string>> Connections { get; } = new();
    private long _nextId;

    public long NextId() => ++_nextId;

    public string NameOf(string userId) => Accounts.TryGetValue(userId, out var a) ? a.DisplayName : "Deleted user";

    /// <summary>The users who share a conversation with this one.</summary>
    public HashSet<string> Partners(string userId) => Conversations.Values
        .Where(c => c.Members.ContainsKey(userId)).SelectMany(c => c.Members.Keys).Where(u => u != userId).ToHashSet();

    /// <summary>The conversation when the user is a member of it, else null.</summary>
    public Conversation? MemberOf(long conversationId, string userId) =>
        Conversations.TryGetValue(conversationId, out var c) && c.Members.ContainsKey(userId) ? c : null;

    public PresenceInfo Presence(string userId) => new(userId, Connections.ContainsKey(userId),
        Accounts.TryGetValue(userId, out var a) ? a.LastSeenAtUtc : null);

    public Account? ByEmail(string email) =>
        Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public string? UserForAccessToken(string token)
    {
        lock (Sync)
            return AccessTokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTime.UtcNow ? t.UserId : null;
    }

    public RefreshResult IssueTokens(string userId)
    {
        var access = NewToken();
        var refresh = NewToken();
        var expires = DateTime.UtcNow + accessTokenLifetime;
        AccessTokens[access] = (userId, expires);
        RefreshTokens[refresh] = userId;
        return new RefreshResult(access, refresh, expires);
    }

    public LoginResult SignIn(Account a)
    {
        var t = IssueTokens(a.Id);
        return new LoginResult(t.Token, t.RefreshToken, t.AccessExpiresAtUtc, a.Id, a.DisplayName, a.Email, a.EmailConfirmed);
    }

    /// <summary>The user, their tokens, devices and memberships go.</summary>
    public void DeleteAccount(string userId)
    {
        Accounts.Remove(userId);
        foreach (var t in AccessTokens.Where(t => t.Value.UserId == userId).ToList()) AccessTokens.Remove(t.Key);
        foreach (var t in RefreshTokens.Where(t => t.Value == userId).ToList()) RefreshTokens.Remove(t.Key);
        foreach (var c in Conversations.Values) c.Members.Remove(userId);
    }

    /// <summary>Mail is not sent: it is printed and kept in the outbox.</summary>
    public void Send(string to, string subject, string body)
    {
        Outbox.Add(new Mail(to, subject, body));
        Console.WriteLine($"[mail] to {to}: {subject}\n{body}");
    }

    /// <summary>A snapshot of the mail sent to one address, oldest first.</summary>
    public List<Mail> MailTo(string email)
    {
        lock (Sync) return Outbox.Where(m => string.Equals(m.To, email, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
}
