// Part of the relay stand-in (see Program.cs): invitations.
using CyriLix.Client;

namespace RelayStub;

public sealed class Invite
{
    public required long Id { get; init; }
    public required string FromUserId { get; init; }
    /// <summary>Empty for a link invite.</summary>
    public string ToEmail { get; init; } = "";
    public string Note { get; init; } = "";
    public required string Url { get; init; }
    public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;
    public DateTime ExpiresAtUtc { get; } = DateTime.UtcNow.AddDays(14);
    public int UseCount { get; set; }
    public int? MaxUses { get; init; }
    public bool IsRevoked { get; set; }

    public bool IsRedeemable => !IsRevoked && ExpiresAtUtc > DateTime.UtcNow && (MaxUses is null || UseCount < MaxUses);
}

public static class InviteApi
{
    private sealed record EmailBody(string? ToEmail, string? Note);

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<RelayState>();

        app.MapPost("/api/invites/link", (HttpContext ctx, CreateInviteLinkRequest b) =>
        {
            lock (state.Sync) return Results.Json(Created(state, ctx, "", b.Note));
        });

        app.MapPost("/api/invites/email", (HttpContext ctx, EmailBody b) =>
        {
            var to = (b.ToEmail ?? "").Trim();
            lock (state.Sync)
            {
                var me = state.Accounts[ctx.Me()];
                if (!to.Contains('@')) return RelayServer.Error(400, "That email address doesn't look right.");
                if (string.Equals(to, me.Email, StringComparison.OrdinalIgnoreCase)) return RelayServer.Error(400, "You can't invite yourself.");
                var created = Created(state, ctx, to, b.Note);
                state.Send(to, $"{me.DisplayName} invited you to chat",
                    (string.IsNullOrWhiteSpace(b.Note) ? "" : b.Note + "\n\n") + $"Accept the invitation: {created.Url}");
                return Results.Json(created);
            }
        });

        app.MapGet("/api/invites", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (state.Sync)
                return Results.Json(state.Invites.Values.Where(i => i.FromUserId == me).Select(i => new InviteSummary(i.Id, i.ToEmail,
                    i.Note, i.CreatedAtUtc, i.ExpiresAtUtc, i.UseCount, i.MaxUses, i.IsRevoked, i.IsRedeemable)).ToList());
        });

        app.MapDelete("/api/invites/{id:long}", (HttpContext ctx, long id) =>
        {
            lock (state.Sync)
            {
                if (!state.Invites.TryGetValue(id, out var i) || i.FromUserId != ctx.Me()) return RelayServer.Error(404, "No such invitation.");
                i.IsRevoked = true;
                return Results.NoContent();
            }
        });

        app.MapGet("/api/pending", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var email = state.Accounts[ctx.Me()].Email;
                var open = state.Invites.Values.Where(i => i.IsRedeemable && string.Equals(i.ToEmail, email, StringComparison.OrdinalIgnoreCase))
                    .Select(i => new PendingInvite(i.Id, i.FromUserId, state.NameOf(i.FromUserId), i.Note, i.CreatedAtUtc, i.ExpiresAtUtc)).ToList();
                return Results.Json(new PendingItems(open, []));
            }
        });

        app.MapPost("/api/invites/{id:long}/accept", (HttpContext ctx, long id) =>
        {
            lock (state.Sync)
            {
                var me = state.Accounts[ctx.Me()];
                if (!state.Invites.TryGetValue(id, out var i) || i.FromUserId == me.Id || !state.Accounts.ContainsKey(i.FromUserId)
                    || (i.ToEmail.Length > 0 && !string.Equals(i.ToEmail, me.Email, StringComparison.OrdinalIgnoreCase)))
                    return RelayServer.Error(404, "That invitation isn't for you.");
                if (i.IsRevoked) return RelayServer.Error(400, "That invitation was withdrawn.");
                if (i.ExpiresAtUtc <= DateTime.UtcNow) return RelayServer.Error(400, "That invitation has expired.");

                var direct = state.Conversations.Values.FirstOrDefault(c => c.Kind == "Direct"
                    && c.Members.Count == 2 && c.Members.ContainsKey(me.Id) && c.Members.ContainsKey(i.FromUserId));
                var alreadyConnected = direct is not null;
                if (direct is null)
                {
                    if (!i.IsRedeemable) return RelayServer.Error(400, "That invitation has been used.");
                    direct = new Conversation { Id = state.NextId(), Kind = "Direct" };
                    direct.Members[i.FromUserId] = new Member { Role = "Member" };
                    direct.Members[me.Id] = new Member { Role = "Member" };
                    state.Conversations[direct.Id] = direct;
                }
                i.UseCount++;
                return Results.Json(new RedeemInviteResult(direct.Id, i.FromUserId, state.NameOf(i.FromUserId), alreadyConnected));
            }
        });
    }

    private static CreatedInvite Created(RelayState state, HttpContext ctx, string toEmail, string? note)
    {
        var i = new Invite
        {
            Id = state.NextId(), FromUserId = ctx.Me(), ToEmail = toEmail, Note = note ?? "",
            Url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/invite/{RelayState.NewToken()}",
            MaxUses = toEmail.Length > 0 ? 1 : null,
        };
        state.Invites[i.Id] = i;
        return new CreatedInvite(i.Id, i.Url, i.ExpiresAtUtc);
    }
}
