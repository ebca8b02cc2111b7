using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using RelayStub;

namespace CyriLix.Client.Tests;

/// <summary>The relay stand-in, started in-process on a free loopback port for one test.</summary>
public sealed class RelayHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _users;

    private RelayHost(WebApplication app)
    {
        _app = app;
        State = (RelayState)app.Services.GetService(typeof(RelayState))!;
        Options = new RelayClientOptions { ServerUrl = app.Urls.First() };
    }

    public RelayState State { get; }
    public RelayClientOptions Options { get; }

    public static async Task<RelayHost> StartAsync(params string[] settings)
    {
        var app = RelayServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. settings]);
        await app.StartAsync();
        return new RelayHost(app);
    }

    /// <summary>The code of the latest confirmation mail to that address.</summary>
    public string LastCode(string email) =>
        Regex.Match(State.MailTo(email).Last(m => m.Subject.Contains("code")).Body, @"\d{6}").Value;

    /// <summary>A new account, confirmed and signed in, as SignUpPage and VerifyEmailPage leave it.</summary>
    public async Task<RelayApiClient> NewUserAsync(string name)
    {
        var api = new RelayApiClient(Options);
        var email = $"{name.ToLowerInvariant()}{Interlocked.Increment(ref _users)}@example.test";
        var (result, error) = await api.RegisterAsync(email, "password1", name);
        Assert.True(result is not null, error);
        Assert.Null(await api.ConfirmEmailAsync(LastCode(email)));
        return api;
    }

    /// <summary>A started hub client for that user, as MainWindow and SignUpPage start it.</summary>
    public async Task<RelayChatClient> ConnectAsync(RelayApiClient api)
    {
        var chat = new RelayChatClient(Options, api.Token!);
        await chat.StartAsync();
        return chat;
    }

    /// <summary>The next event that matches, subscribed through <paramref name="on"/>; fails after 10 s.</summary>
    public static Task<T> Next<T>(Action<Action<T>> on, Func<T, bool>? where = null)
    {
        var got = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        on(e => { if (where?.Invoke(e) ?? true) got.TrySetResult(e); });
        return got.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public async ValueTask DisposeAsync()
    {
        // Open hub connections would hold a graceful stop for its whole timeout.
        await _app.StopAsync(new CancellationToken(canceled: true));
        await _app.DisposeAsync();
    }
}
