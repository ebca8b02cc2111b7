// Part of the relay stand-in (see Program.cs): call tokens. The call media server behind
// CallServerUrl is a host outside this repository.
using CyriLix.Client;

namespace RelayStub;

public static class CallApi
{
    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<RelayState>();
        var server = app.Configuration["CallServerUrl"];

        app.MapGet("/api/call/token", (HttpContext ctx, long conversationId) =>
        {
            var me = ctx.Me();
            lock (state.Sync)
            {
                if (state.MemberOf(conversationId, me) is not { } c) return RelayServer.Error(404, "No such conversation.");
                return Results.Json(string.IsNullOrEmpty(server)
                    ? new CallToken(false, "", "", "", "")
                    : new CallToken(true, server, RelayState.NewToken(), $"conversation-{c.Id}", c.TitleFor(state, me)));
            }
        });
    }
}
