// Part of the relay stand-in (see Program.cs): the Conversations and messages table.
using CyriLix.Client;
using Microsoft.AspNetCore.SignalR;

namespace RelayStub;

public sealed class Member
{
    public required string Role { get; init; }
    /// <summary>The newest message id the member has marked read.</summary>
    public long LastReadId { get; set; }
}

public sealed class Conversation
{
    public required long Id { get; init; }
    public required string Kind { get; init; }
    public string Title { get; init; } = "";
    public Dictionary<string, Member> Members { get; } = new();
    public List<Message> Messages { get; } = new();
    public DateTime LastActivityUtc { get; set; } = DateTime.UtcNow;

    public string TitleFor(RelayState state, string userId) => Kind != "Direct" ? Title
        : Members.Keys.FirstOrDefault(u => u != userId) is { } other ? state.NameOf(other) : Title;
}

public sealed class Message
{
    public required long Id { get; init; }
    public required long ConversationId { get; init; }
    public required string FromUserId { get; init; }
    public string Body { get; set; } = "";
    public DateTime SentAt { get; } = DateTime.UtcNow;
    public byte[]? Photo { get; init; }
    public string? PhotoType { get; init; }
    public DateTime? EditedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsEncrypted { get; init; }
    public string? SenderDeviceId { get; init; }
    /// <summary>Ciphertext by recipient (user, device): from the send, a backfill or a re-key.</summary>
    public Dictionary<(string UserId, string DeviceId), (int Type, string Ciphertext)> Envelopes { get; } = new();
}

public static class ConversationApi
{
    private sealed record CreateBody(string? Kind, string? Title, string? JoinPolicy, int? MaxMembers, string[]? MemberIds);
    private sealed record SendBody(string? Body);

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<RelayState>();
        var hub = app.Services.GetRequiredService<IHubContext<MessagesHub>>();

        app.MapGet("/api/conversations", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (state.Sync)
                return Results.Json(state.Conversations.Values.Where(c => c.Members.ContainsKey(me))
                    .OrderByDescending(c => c.LastActivityUtc).Select(c => Summary(state, c, me)).ToList());
        });

        app.MapPost("/api/conversations", (HttpContext ctx, CreateBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Title)) return RelayServer.Error(400, "Give the group a name.");
            lock (state.Sync)
            {
                var c = new Conversation { Id = state.NextId(), Kind = b.Kind ?? "PrivateGroup", Title = b.Title.Trim() };
                c.Members[ctx.Me()] = new Member { Role = "Owner" };
                foreach (var id in b.MemberIds ?? [])
                    if (state.Accounts.ContainsKey(id)) c.Members.TryAdd(id, new Member { Role = "Member" });
                state.Conversations[c.Id] = c;
                return Results.Json(new CreateGroupResult(c.Id));
            }
        });

        app.MapGet("/api/conversations/{id:long}", (HttpContext ctx, long id, string? deviceId) =>
        {
            var me = ctx.Me();
            lock (state.Sync)
            {
                if (state.MemberOf(id, me) is not { } c) return RelayServer.Error(404, "No such conversation.");
                var messages = c.Messages.Select(m =>
                {
                    (int Type, string Ciphertext)? env = deviceId is not null && m.Envelopes.TryGetValue((me, deviceId), out var e) ? e : null;
                    return new ChatMessage(m.Id, m.FromUserId, state.NameOf(m.FromUserId), m.IsEncrypted ? "" : m.Body, m.SentAt,
                        m.FromUserId == me, m.Photo is not null, m.EditedAtUtc, m.IsDeleted, m.IsEncrypted,
                        env?.Type, env?.Ciphertext, m.SenderDeviceId);
                }).ToList();
                var members = c.Members.Select(p => new ChatMember(p.Key, state.NameOf(p.Key), p.Value.Role, "Active")).ToList();
                return Results.Json(new ChatThread(c.Id, c.Kind, c.TitleFor(state, me), null, c.Members[me].Role,
                    c.Kind == "OpenGroup", messages, members));
            }
        });

        // The REST sends: the same effect as the hub's SendMessage.
        async Task<IResult> Send(HttpContext ctx, long id, string? body, byte[]? photo = null, string? photoType = null)
        {
            var (sent, status, error) = Post(state, ctx.Me(), id, body, photo, photoType);
            if (sent is null) return RelayServer.Error(status, error!);
            await hub.Clients.Users(sent.Value.To).SendAsync("message", sent.Value.Message);
            return Results.Ok();
        }

        app.MapPost("/api/conversations/{id:long}/messages", (HttpContext ctx, long id, SendBody b) => Send(ctx, id, b.Body));

        app.MapPost("/api/conversations/{id:long}/messages/photo", async (HttpContext ctx, long id) =>
        {
            var (form, photo, type) = await ctx.Request.ReadPhotoAsync();
            if (photo is null) return RelayServer.Error(400, "Attach a photo.");
            return await Send(ctx, id, form["body"].ToString(), photo, type);
        });

        app.MapGet("/media/message/{id:long}/photo", (HttpContext ctx, long id) =>
        {
            lock (state.Sync)
                return state.Messages.TryGetValue(id, out var m) && m.Photo is not null && state.MemberOf(m.ConversationId, ctx.Me()) is not null
                    ? Results.Bytes(m.Photo, m.PhotoType ?? "application/octet-stream")
                    : Results.NotFound();
        });

        app.MapGet("/api/presence/{userId}", (string userId) =>
        {
            lock (state.Sync)
                return state.Accounts.ContainsKey(userId) ? Results.Json(state.Presence(userId)) : RelayServer.Error(404, "No such user.");
        });
    }

    /// <summary>Stores a message from a member; for a non-member or an empty message, the reason and nothing stored.</summary>
    public static ((IncomingChatMessage Message, List<string> To)? Sent, int Status, string? Error) Post(
        RelayState state, string userId, long conversationId, string? body, byte[]? photo = null, string? photoType = null)
    {
        lock (state.Sync)
        {
            if (state.MemberOf(conversationId, userId) is not { } c)
                return (null, 404, "You're not a member of that conversation.");
            if (string.IsNullOrWhiteSpace(body) && photo is null) return (null, 400, "There's nothing to send.");
            var m = new Message { Id = state.NextId(), ConversationId = c.Id, FromUserId = userId, Body = body ?? "", Photo = photo, PhotoType = photoType };
            Add(state, c, m);
            return ((new IncomingChatMessage(m.Id, c.Id, userId, state.NameOf(userId), m.Body, m.SentAt, photo is not null),
                c.Members.Keys.ToList()), 200, null);
        }
    }

    public static void Add(RelayState state, Conversation c, Message m)
    {
        c.Messages.Add(m);
        state.Messages[m.Id] = m;
        c.LastActivityUtc = m.SentAt;
    }

    private static ConversationSummary Summary(RelayState state, Conversation c, string me)
    {
        var title = c.TitleFor(state, me);
        var last = c.Messages.LastOrDefault();
        var preview = last is null ? null : last.IsEncrypted ? "🔒 Encrypted message" : last.Photo is not null ? "📷 Photo" : last.Body;
        var unread = c.Messages.Count(m => m.Id > c.Members[me].LastReadId && m.FromUserId != me);
        return new ConversationSummary(c.Id, c.Kind, title, title.Length > 0 ? char.ToUpperInvariant(title[0]).ToString() : "?",
            c.LastActivityUtc, preview, last?.FromUserId == me, last is null ? null : state.NameOf(last.FromUserId), unread, null,
            c.Kind == "Direct" ? c.Members.Keys.FirstOrDefault(u => u != me) : null);
    }
}
