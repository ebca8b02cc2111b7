namespace CyriLix.Client;

/// <summary>
/// Summary of an invite's recipient, lifetime, usage and state. Carries no
/// token.
/// </summary>
public sealed record InviteSummary(
    long Id,
    string ToEmail,
    string Note,
    DateTime CreatedAtUtc,
    DateTime ExpiresAtUtc,
    int UseCount,
    int? MaxUses,
    bool IsRevoked,
    bool IsRedeemable);
