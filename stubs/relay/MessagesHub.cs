// Part of the relay stand-in (see Program.cs): the hub at /hubs/messages.
using CyriLix.Client;
using Microsoft.AspNetCore.SignalR;

namespace RelayStub;

public sealed class MessagesHub(RelayState state) : Hub
{
    private string Me => Context.UserIdentifier!;

    public override async Task OnConnectedAsync()
    {
        PresenceInfo? first = null;
        List<string> partners;
        lock (state.Sync)
        {
            if (!state.Connections.TryGetValue(Me, out var set)) state.Connections[Me] = set = new HashSet<string>();
            set.Add(Context.ConnectionId);
            if (set.Count == 1) first = state.Presence(Me);
            partners = state.Partners(Me).ToList();
        }
        if (first is not null) await Clients.Users(partners).SendAsync("presence", first);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        PresenceInfo? last = null;
        List<string> partners;
        lock (state.Sync)
        {
            if (state.Connections.TryGetValue(Me, out var set) && set.Remove(Context.ConnectionId) && set.Count == 0)
            {
                state.Connections.Remove(Me);
                if (state.Accounts.TryGetValue(Me, out var a)) a.LastSeenAtUtc = DateTime.UtcNow;
                last = state.Presence(Me);
            }
            partners = state.Partners(Me).ToList();
        }
        if (last is not null) await Clients.Users(partners).SendAsync("presence", last);
        await base.OnDisconnectedAsync(exception);
    }

    public async Task SendMessage(long conversationId, string body)
    {
        var (sent, _, error) = ConversationApi.Post(state, Me, conversationId, body);
        if (sent is null)
        {
            await Clients.Caller.SendAsync("sendRefused", new SendRefused(error!));
            return;
        }
        await Clients.Users(sent.Value.To).SendAsync("message", sent.Value.Message);
    }

    public async Task JoinConversation(long conversationId)
    {
        lock (state.Sync)
            if (state.MemberOf(conversationId, Me) is null) throw new HubException("You're not a member of that conversation.");
        await Groups.AddToGroupAsync(Context.ConnectionId, "conversation-" + conversationId);
    }

    public async Task MarkRead(long conversationId)
    {
        List<string> members;
        lock (state.Sync)
        {
            if (state.MemberOf(conversationId, Me) is not { } c) return;
            c.Members[Me].LastReadId = c.Messages.Count > 0 ? c.Messages[^1].Id : 0;
            members = c.Members.Keys.ToList();
        }
        await Clients.Users(members).SendAsync("read", new { conversationId, userId = Me });
    }

    public async Task RingConversation(long conversationId, bool video)
    {
        IncomingCall call;
        List<string> connections;
        lock (state.Sync)
        {
            if (state.MemberOf(conversationId, Me) is not { } c) throw new HubException("You're not a member of that conversation.");
            call = new IncomingCall(c.Id, Me, state.NameOf(Me), video, c.Kind, c.Kind == "Direct" ? state.NameOf(Me) : c.Title);
            connections = c.Members.Keys.SelectMany(u => state.Connections.GetValueOrDefault(u) ?? [])
                .Where(id => id != Context.ConnectionId).ToList();
        }
        await Clients.Clients(connections).SendAsync("incomingCall", call);
    }

    public Task DeclineCall(long conversationId) =>
        ToOtherMembers(conversationId, "callDeclined", () => new CallDeclined(state.NameOf(Me)));

    public Task CancelCall(long conversationId) =>
        ToOtherMembers(conversationId, "callCancelled", () => new CallCancelled(conversationId));

    public Task RequestRekey(long conversationId, string fromDeviceId) =>
        ToOtherMembers(conversationId, "rekeyRequested", () => new RekeyRequested(conversationId, Me, fromDeviceId));

    private async Task ToOtherMembers(long conversationId, string name, Func<object> payload)
    {
        object sent;
        List<string> others;
        lock (state.Sync)
        {
            if (state.MemberOf(conversationId, Me) is not { } c) throw new HubException("You're not a member of that conversation.");
            others = c.Members.Keys.Where(u => u != Me).ToList();
            sent = payload();
        }
        await Clients.Users(others).SendAsync(name, sent);
    }

    public Task EditMessage(long messageId, string body) => ChangeOwn(messageId, m =>
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        m.Body = body;
        m.EditedAtUtc = DateTime.UtcNow;
        return ("messageEdited", new MessageEdited(m.Id, m.ConversationId, m.Body, m.EditedAtUtc.Value));
    });

    public Task DeleteMessage(long messageId) => ChangeOwn(messageId, m =>
    {
        m.IsDeleted = true;
        m.Body = "";
        return ("messageDeleted", new MessageDeleted(m.Id, m.ConversationId));
    });

    /// <summary>Applies a change to one of the caller's own live messages and tells the members; others' messages stay as they are.</summary>
    private async Task ChangeOwn(long messageId, Func<Message, (string Event, object Payload)?> change)
    {
        (string Event, object Payload)? done = null;
        List<string> members = [];
        lock (state.Sync)
        {
            if (state.Messages.TryGetValue(messageId, out var m) && m.FromUserId == Me && !m.IsDeleted
                && state.MemberOf(m.ConversationId, Me) is { } c)
            {
                done = change(m);
                members = c.Members.Keys.ToList();
            }
        }
        if (done is { } d) await Clients.Users(members).SendAsync(d.Event, d.Payload);
    }
}
