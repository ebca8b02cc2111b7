// Part of the relay stand-in (see Program.cs): the host, its settings and the token check.
using System.Security.Claims;

namespace RelayStub;

public static class RelayServer
{
    // The /api routes that need no access token.
    private static readonly HashSet<string> OpenPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "/api/auth/register", "/api/auth/login", "/api/auth/refresh", "/api/auth/revoke", "/api/branding",
    };

    /// <summary>
    /// Builds the app from command-line settings: --urls, --AccessTokenSeconds (default 900),
    /// --CallServerUrl (unset by default), --Branding:AppName and the other Branding values.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var seconds = builder.Configuration.GetValue("AccessTokenSeconds", 900);
        builder.Services.AddSingleton(new RelayState(TimeSpan.FromSeconds(seconds)));
        builder.Services.AddSignalR();

        var app = builder.Build();
        var state = app.Services.GetRequiredService<RelayState>();
        app.Use(async (ctx, next) =>
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            string? token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim()
                : ctx.Request.Path.StartsWithSegments("/hubs") ? ctx.Request.Query["access_token"].ToString() : null;
            var userId = string.IsNullOrEmpty(token) ? null : state.UserForAccessToken(token);
            if (userId is not null)
                ctx.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId)], "Bearer"));
            var path = ctx.Request.Path;
            var guarded = path.StartsWithSegments("/api") || path.StartsWithSegments("/media") || path.StartsWithSegments("/hubs");
            if (userId is null && guarded && !OpenPaths.Contains(path.Value!.TrimEnd('/')))
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        AccountApi.Map(app);
        ConversationApi.Map(app);
        ProfileApi.Map(app);
        InviteApi.Map(app);
        RingtoneApi.Map(app);
        CallApi.Map(app);
        KeyApi.Map(app);
        app.MapHub<MessagesHub>("/hubs/messages");
        return app;
    }

    /// <summary>The signed-in caller's user id, set by the token check.</summary>
    public static string Me(this HttpContext ctx) => ctx.User.FindFirstValue(ClaimTypes.NameIdentifier)!;

    /// <summary>A multipart form with its "photo" file part; the bytes are null when that part is missing or empty.</summary>
    public static async Task<(IFormCollection Form, byte[]? Photo, string? ContentType)> ReadPhotoAsync(this HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form.Files["photo"] is not { Length: > 0 } file) return (form, null, null);
        using var bytes = new MemoryStream();
        await file.CopyToAsync(bytes);
        return (form, bytes.ToArray(), file.ContentType);
    }

    /// <summary>The error shape the client shows: { "error": "…" }.</summary>
    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
