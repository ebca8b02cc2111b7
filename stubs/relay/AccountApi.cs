// Part of the relay stand-in (see Program.cs): the Account table.
using System.Security.Cryptography;
using CyriLix.Client;

namespace RelayStub;

public static class AccountApi
{
    private sealed record RegisterBody(string? Email, string? Password, string? DisplayName);
    private sealed record LoginBody(string? Email, string? Password);
    private sealed record RefreshBody(string? RefreshToken);
    private sealed record CodeBody(string? Code);

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<RelayState>();
        var config = app.Configuration;

        app.MapPost("/api/auth/register", (RegisterBody b) =>
        {
            var email = (b.Email ?? "").Trim();
            if (email.Length < 3 || !email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
                return RelayServer.Error(400, "That email address doesn't look right.");
            if (string.IsNullOrEmpty(b.Password)) return RelayServer.Error(400, "Choose a password.");
            lock (state.Sync)
            {
                if (state.ByEmail(email) is not null) return RelayServer.Error(400, "An account with that email already exists.");
                var salt = RandomNumberGenerator.GetBytes(16);
                var a = new Account
                {
                    Id = Guid.NewGuid().ToString("N"), Email = email, Salt = salt,
                    DisplayName = string.IsNullOrWhiteSpace(b.DisplayName) ? email[..email.IndexOf('@')] : b.DisplayName.Trim(),
                    PasswordHash = RelayState.Hash(b.Password, salt),
                };
                state.Accounts[a.Id] = a;
                MailCode(state, a);
                return Results.Json(state.SignIn(a));
            }
        });

        app.MapPost("/api/auth/login", (LoginBody b) =>
        {
            lock (state.Sync)
            {
                var a = state.ByEmail((b.Email ?? "").Trim());
                if (a is null || !CryptographicOperations.FixedTimeEquals(a.PasswordHash, RelayState.Hash(b.Password ?? "", a.Salt)))
                    return RelayServer.Error(401, "That email and password don't match an account.");
                return Results.Json(state.SignIn(a));
            }
        });

        app.MapPost("/api/auth/refresh", (RefreshBody b) =>
        {
            lock (state.Sync)
            {
                if (b.RefreshToken is null || !state.RefreshTokens.Remove(b.RefreshToken, out var userId))
                    return RelayServer.Error(401, "Your session has ended. Sign in again.");
                return Results.Json(state.IssueTokens(userId));
            }
        });

        app.MapPost("/api/auth/revoke", (RefreshBody b) =>
        {
            lock (state.Sync) if (b.RefreshToken is not null) state.RefreshTokens.Remove(b.RefreshToken);
            return Results.NoContent();
        });

        app.MapPost("/api/auth/confirm-email", (HttpContext ctx, CodeBody b) =>
        {
            lock (state.Sync)
            {
                var a = state.Accounts[ctx.Me()];
                if (a.Code is null || (b.Code ?? "").Trim() != a.Code)
                    return RelayServer.Error(400, "That code isn't right, or it has been replaced by a newer one.");
                a.EmailConfirmed = true;
                a.Code = null;
                return Results.NoContent();
            }
        });

        app.MapPost("/api/auth/resend-code", (HttpContext ctx) =>
        {
            lock (state.Sync) MailCode(state, state.Accounts[ctx.Me()]);
            return Results.NoContent();
        });

        app.MapDelete("/api/account", (HttpContext ctx) =>
        {
            lock (state.Sync) state.DeleteAccount(ctx.Me());
            return Results.NoContent();
        });

        app.MapGet("/api/me", (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                var a = state.Accounts[ctx.Me()];
                return Results.Json(new MeInfo(a.Id, a.Email, a.DisplayName, EmailConfirmed: a.EmailConfirmed,
                    EmailConfirmationRequired: true));
            }
        });

        app.MapGet("/api/branding", () => Results.Json(new Branding(
            config["Branding:AppName"] ?? "CyriLix", config["Branding:PrimaryColor"], config["Branding:LogoUrl"],
            config["Branding:SupportUrl"], config["Branding:Tagline"])));
    }

    private static void MailCode(RelayState state, Account a)
    {
        a.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        state.Send(a.Email, "Your confirmation code", $"Your code is {a.Code}.");
    }
}
