// Part of the relay stand-in (see Program.cs): the Keys table and the encrypted send.
using CyriLix.Client;
using Microsoft.AspNetCore.SignalR;

namespace RelayStub;

public sealed record PreKey(int Id, string PublicKey);

/// <summary>A device's published keys: the JSON that SignalClient.Register returns.</summary>
public sealed record Device(string DeviceId, int RegistrationId, string IdentityKey, int SignedPreKeyId,
    string SignedPreKeyPublic, string SignedPreKeySignature, int KyberPreKeyId, string KyberPreKeyPublic,
    string KyberPreKeySignature, List<PreKey>? PreKeys)
{
    /// <summary>Unused one-time prekeys, oldest first.</summary>
    public Queue<PreKey> Pool { get; } = new(PreKeys ?? []);
}

public static class KeyApi
{
    private sealed record OneTimeBody(string? DeviceId, List<PreKey>? PreKeys);

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<RelayState>();
        var hub = app.Services.GetRequiredService<IHubContext<MessagesHub>>();

        app.MapPost("/api/keys/register", async (HttpContext ctx, Device d) =>
        {
            var me = ctx.Me();
            bool hadOther;
            lock (state.Sync)
            {
                var devices = state.Accounts[me].Devices;
                hadOther = devices.Keys.Any(k => k != d.DeviceId);
                devices[d.DeviceId] = d;
            }
            if (hadOther)
                await hub.Clients.User(me).SendAsync("deviceAdded", new DeviceAdded(d.DeviceId, $"A new device ({d.DeviceId[..Math.Min(8, d.DeviceId.Length)]})"));
            return Results.NoContent();
        });

        app.MapPost("/api/keys/onetime", (HttpContext ctx, OneTimeBody b) =>
        {
            lock (state.Sync)
            {
                if (b.DeviceId is null || !state.Accounts[ctx.Me()].Devices.TryGetValue(b.DeviceId, out var d))
                    return RelayServer.Error(404, "No such device.");
                foreach (var k in b.PreKeys ?? []) d.Pool.Enqueue(k);
                return Results.NoContent();
            }
        });

        app.MapGet("/api/keys/count", (HttpContext ctx, string deviceId) =>
        {
            lock (state.Sync)
                return Results.Json(new KeyCountResponse(state.Accounts[ctx.Me()].Devices.TryGetValue(deviceId, out var d) ? d.Pool.Count : 0));
        });

        app.MapGet("/api/keys/{userId}", (string userId) =>
        {
            lock (state.Sync)
            {
                if (!state.Accounts.TryGetValue(userId, out var a)) return RelayServer.Error(404, "No such user.");
                var bundles = a.Devices.Values.Select(d =>
                {
                    var one = d.Pool.TryDequeue(out var k) ? k : null;
                    return new DeviceBundle(d.DeviceId, d.RegistrationId, d.IdentityKey, d.SignedPreKeyId, d.SignedPreKeyPublic,
                        d.SignedPreKeySignature, d.KyberPreKeyId, d.KyberPreKeyPublic, d.KyberPreKeySignature, one?.Id, one?.PublicKey);
                }).ToList();
                return Results.Json(new UserBundles(userId, bundles));
            }
        });

        app.MapPost("/api/keys/backfill", (HttpContext ctx, BackfillRequest b) =>
        {
            var me = ctx.Me();
            lock (state.Sync) Keep(state, me, me, b.RecipientDeviceId, b.Envelopes);
            return Results.NoContent();
        });

        app.MapPost("/api/keys/rekey-backfill", (HttpContext ctx, RekeyBackfillRequest b) =>
        {
            lock (state.Sync) Keep(state, ctx.Me(), b.RecipientUserId, b.RecipientDeviceId, b.Envelopes);
            return Results.NoContent();
        });

        app.MapPost("/api/conversations/{id:long}/messages/encrypted", async (HttpContext ctx, long id, SendEncryptedRequest b) =>
        {
            var me = ctx.Me();
            IncomingEncryptedChatMessage sent;
            List<string> members;
            lock (state.Sync)
            {
                if (state.MemberOf(id, me) is not { } c) return RelayServer.Error(404, "You're not a member of that conversation.");
                if (b.Envelopes is not { Count: > 0 }) return RelayServer.Error(400, "There's nothing to send.");
                var m = new Message { Id = state.NextId(), ConversationId = id, FromUserId = me, IsEncrypted = true, SenderDeviceId = b.SenderDeviceId };
                foreach (var e in b.Envelopes) m.Envelopes[(e.RecipientUserId, e.RecipientDeviceId)] = (e.CiphertextType, e.Ciphertext);
                ConversationApi.Add(state, c, m);
                sent = new IncomingEncryptedChatMessage(m.Id, id, me, state.NameOf(me), b.SenderDeviceId, m.SentAt, b.Envelopes);
                members = c.Members.Keys.ToList();
            }
            await hub.Clients.Users(members).SendAsync("encryptedMessage", sent);
            return Results.Json(new SendResult(sent.Id, sent.SentAt));
        });
    }

    /// <summary>Keeps each envelope for (user, device) on its message, where both the sender and that user are members.</summary>
    private static void Keep(RelayState state, string sender, string userId, string deviceId, IEnumerable<BackfillEnvelope> envelopes)
    {
        foreach (var e in envelopes)
            if (state.Messages.TryGetValue(e.MessageId, out var m) && state.MemberOf(m.ConversationId, sender) is not null
                && state.MemberOf(m.ConversationId, userId) is not null)
                m.Envelopes[(userId, deviceId)] = (e.CiphertextType, e.Ciphertext);
    }
}
