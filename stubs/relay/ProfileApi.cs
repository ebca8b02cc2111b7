// Part of the relay stand-in (see Program.cs): profiles, avatars, contacts and aliases.
using CyriLix.Client;

namespace RelayStub;

public static class ProfileApi
{
    private sealed record ProfileBody(string? DisplayName, string? Headline, string? Bio, string? Company, string? Location, string? Website);

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<RelayState>();

        app.MapGet("/api/profile/{userId}", (HttpContext ctx, string userId) =>
        {
            var me = ctx.Me();
            lock (state.Sync)
            {
                if (!state.Accounts.TryGetValue(userId, out var a)) return RelayServer.Error(404, "No such user.");
                return Results.Json(new ProfileView(a.Id, a.DisplayName, a.Headline, a.Bio, a.Company, a.Location, a.Website,
                    a.Avatar is not null, a.AvatarUpdatedAt, false, null, a.MemberSince, a.Id == me, state.Partners(me).Contains(a.Id)));
            }
        });

        app.MapPut("/api/profile", (HttpContext ctx, ProfileBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.DisplayName)) return RelayServer.Error(400, "Your display name can't be blank.");
            lock (state.Sync)
            {
                var a = state.Accounts[ctx.Me()];
                a.DisplayName = b.DisplayName.Trim();
                a.Headline = b.Headline ?? "";
                a.Bio = b.Bio ?? "";
                a.Company = b.Company ?? "";
                a.Location = b.Location ?? "";
                a.Website = b.Website ?? "";
            }
            return Results.NoContent();
        });

        app.MapPost("/api/profile/photo", async (HttpContext ctx) =>
        {
            var (_, photo, type) = await ctx.Request.ReadPhotoAsync();
            if (photo is null) return RelayServer.Error(400, "Attach a photo.");
            lock (state.Sync)
            {
                var a = state.Accounts[ctx.Me()];
                (a.Avatar, a.AvatarType, a.AvatarUpdatedAt) = (photo, type, DateTime.UtcNow);
            }
            return Results.NoContent();
        });

        app.MapGet("/media/contact/{userId}/avatar", (string userId) =>
        {
            lock (state.Sync)
                return state.Accounts.TryGetValue(userId, out var a) && a.Avatar is not null
                    ? Results.Bytes(a.Avatar, a.AvatarType ?? "application/octet-stream")
                    : Results.NotFound();
        });

        app.MapGet("/api/contacts", (HttpContext ctx) =>
        {
            lock (state.Sync)
                return Results.Json(state.Partners(ctx.Me()).Select(u => new ContactOption(u, state.NameOf(u)))
                    .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToList());
        });

        // No client call sets an alias, so the caller's list is always empty.
        app.MapGet("/api/contact-aliases", () => Results.Json(Array.Empty<AliasView>()));
    }
}
