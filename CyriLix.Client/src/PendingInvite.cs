namespace CyriLix.Client;

/// <summary>
/// A connection invite addressed to this user.
/// </summary>
public sealed record PendingInvite(
    long InviteId,
    string FromUserId,
    string FromDisplayName,
    string? Note,
    DateTime CreatedAt,
    DateTime ExpiresAt);
