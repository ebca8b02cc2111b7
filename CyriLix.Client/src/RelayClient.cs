/*
 * Declares immutable records for a user profile, a call token, contact choices, a new group's
 * conversation id, a per-contact alias and ringtone details, with only the value equality and
 * deconstruction records provide.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace CyriLix.Client;

/// <summary>
/// AvatarUpdatedAt and VerifiedAt are nullable, unlike MemberSince, so readers must check them for
/// null before use.
/// </summary>
public sealed record ProfileView(
    string UserId,
    string DisplayName,
    string Headline,
    string Bio,
    string Company,
    string Location,
    string Website,
    bool HasAvatar,
    DateTime? AvatarUpdatedAt,
    bool IsVerified,
    DateTime? VerifiedAt,
    DateTime MemberSince,
    bool IsSelf,
    bool CanMessage);

public sealed record CallToken(
    bool Configured,
    string ServerUrl,
    string Token,
    string RoomName,
    string Title);

public sealed record ContactOption(string UserId, string DisplayName);
public sealed record CreateGroupResult(long ConversationId);
public sealed record AliasView(
    string ContactUserId,
    string AliasName,
    bool HasAliasAvatar,
    string RingtoneKey);

public sealed record RingtoneInfo(
    string Key,
    string Title,
    string Url,
    bool IsBuiltIn,
    bool IsSilent);
