namespace CyriLix.Client;

/// <summary>
/// A payment introduction addressed to this user — the counterpart to
/// <see cref="PendingInvite"/>, carrying a message and an amount in pounds.
/// </summary>
public sealed record PendingIntroduction(
    long IntroductionId,
    string FromUserId,
    string FromDisplayName,
    string? Message,
    decimal AmountPounds,
    DateTime CreatedAt,
    DateTime ExpiresAt);
