/*
 * Holds pending invites and introductions with their combined count, and the signed-in user's
 * profile and invite or email-confirmation flags.
 */
namespace CyriLix.Client;

public sealed record PendingItems(
    IReadOnlyList<PendingInvite> Invites,
    IReadOnlyList<PendingIntroduction> Introductions)
{
    /// <summary>
    /// A null list counts as zero, so three invites and null introductions give a total of 3.
    /// </summary>
    public int Total => (Invites?.Count ?? 0) + (Introductions?.Count ?? 0);
}

public sealed record MeInfo(
    string UserId,
    string Email,
    string DisplayName,
    bool Verified = false,
    bool CanSendInvites = true,
    bool VerificationRequiredToInvite = false,
    bool EmailConfirmed = true,
    bool EmailConfirmationRequired = false);
