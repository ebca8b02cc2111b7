namespace CyriLix.Client;

/// <summary>A single chat message delivered to us by the server.</summary>
public sealed record IncomingChatMessage(
    long Id,
    long ConversationId,
    string FromUserId,
    string SenderDisplayName,
    string Body,
    DateTime SentAt,
    bool HasPhoto = false);
