namespace CyriLix.Client;

/// <summary>
/// Outcome of redeeming an invite: the conversation, if any, and the other
/// side's identity.
/// </summary>
public sealed record RedeemInviteResult(
    long? ConversationId,
    string OtherUserId,
    string OtherDisplayName,
    bool AlreadyConnected = false);
