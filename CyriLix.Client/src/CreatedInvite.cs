namespace CyriLix.Client;

/// <summary>
/// A newly created invite: its id, the URL the sender shares, and when it
/// expires.
/// </summary>
public sealed record CreatedInvite(
    long InviteId,
    string Url,
    DateTime ExpiresAt);
