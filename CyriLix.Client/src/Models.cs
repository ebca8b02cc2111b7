/*
 * Immutable records carry a chat client's data: token refresh results, app branding, conversation
 * list entries and single messages. They hold no logic, and record syntax gives them positional
 * construction and value equality.
 */
using System;

namespace CyriLix.Client;

public sealed record RefreshResult(string Token, string RefreshToken, DateTime? AccessExpiresAtUtc);

public sealed record Branding(
    string AppName, string? PrimaryColor, string? LogoUrl, string? SupportUrl, string? Tagline);

public sealed record ConversationSummary(
    long ConversationId,
    string Kind,
    string Title,
    string AvatarLetter,
    DateTime LastActivityUtc,
    string? LastMessagePreview,
    bool LastMessageFromMe,
    string? LastMessageSender,
    int UnreadCount,
    long? ConnectionId,
    string? OtherUserId = null);

/// <summary>
/// The trailing parameters have defaults, so a caller passing only the first six values gets an
/// unedited, undeleted, unencrypted message with no photo.
/// </summary>
public sealed record ChatMessage(
    long Id,
    string FromUserId,
    string SenderDisplayName,
    string? Body,
    DateTime SentAt,
    bool Mine,
    bool HasPhoto    = false,
    DateTime? EditedAtUtc = null,
    bool IsDeleted   = false,
    bool IsEncrypted = false,
    int?   CiphertextType = null,
    string? Ciphertext    = null,
    string? SenderDeviceId = null);
