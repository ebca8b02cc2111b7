namespace CyriLix.Client;

/// <summary>
/// A single message delivered to us by the server as ciphertext.
/// </summary>
public sealed record IncomingEncryptedChatMessage(
    long Id,
    long ConversationId,
    string FromUserId,
    string SenderDisplayName,
    string SenderDeviceId,
    DateTime SentAt,
    IReadOnlyList<EncryptedEnvelope>? Envelopes = null);

/// <summary>
/// Wire shape for an envelope addressed to one recipient device.
/// </summary>
public sealed record EncryptedEnvelope(
    string RecipientUserId,
    string RecipientDeviceId,
    int CiphertextType,
    string Ciphertext);
