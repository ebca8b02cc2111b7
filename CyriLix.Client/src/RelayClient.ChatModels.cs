using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;

namespace CyriLix.Client;

/// <summary>Presence of a user: whether they are online and when they were last seen.</summary>
public sealed record PresenceInfo(string UserId, bool IsOnline, DateTime? LastSeenAtUtc);

/// <summary>A chat message that was edited.</summary>
public sealed record MessageEdited(long Id, long ConversationId, string Body, DateTime EditedAtUtc);

/// <summary>A chat message that was deleted.</summary>
public sealed record MessageDeleted(long Id, long ConversationId);

/// <summary>A member of a conversation with display name, role and status.</summary>
public sealed record ChatMember(string UserId, string DisplayName, string Role, string Status);

/// <summary>A conversation with its messages and members.</summary>
public sealed record ChatThread(
    long ConversationId,
    string Kind,
    string Title,
    long? ConnectionId,
    string MyRole,
    bool ServerReadable,
    IReadOnlyList<ChatMessage> Messages,
    IReadOnlyList<ChatMember> Members);
