namespace CyriLix.Client;

/// <summary>
/// AccessExpiresAtUtc may be null. Callers must handle a token with no known expiry.
/// </summary>
public sealed record LoginResult(
    string Token, string RefreshToken, DateTime? AccessExpiresAtUtc,
    string UserId, string DisplayName, string? Email,
    // Whether the user has verified their email. Null on an older server that doesn't send it yet.
    bool? EmailConfirmed = null)
{
    /// <summary>
    /// Whether the address on file is verified. Null (an older server) defaults to true.
    /// </summary>
    public bool AddressConfirmed => EmailConfirmed ?? true;
}
