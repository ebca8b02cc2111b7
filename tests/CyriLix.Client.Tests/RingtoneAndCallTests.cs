using System.Text;
using static CyriLix.Client.Tests.RelayHost;

namespace CyriLix.Client.Tests;

/// <summary>SettingsPage's ringtone, the ringer and ShellPage's call buttons.</summary>
public class RingtoneAndCallTests
{
    private sealed class CountingHandler : DelegatingHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Requests);
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task RingtonesListSetDefaultAndFetchTheBuiltInSounds()
    {
        await using var relay = await StartAsync();
        var signedIn = await relay.NewUserAsync("Ann");
        var counter = new CountingHandler { InnerHandler = new HttpClientHandler() };
        var api = new RelayApiClient(relay.Options, new HttpClient(counter));
        api.SetToken(signedIn.Token!, signedIn.UserId!, signedIn.RefreshToken);

        var list = await api.GetRingtonesAsync();
        Assert.Equal("builtin:classic", list!.DefaultKey);
        Assert.Equal(["builtin:classic", "builtin:chime", "builtin:silent"], list.Ringtones.Select(r => r.Key));
        Assert.True(list.Ringtones.Single(r => r.Key == "builtin:silent").IsSilent);

        Assert.True(await api.SetDefaultRingtoneAsync("builtin:chime"));
        Assert.False(await api.SetDefaultRingtoneAsync("builtin:nope"));
        Assert.Equal("builtin:chime", (await api.GetRingtonesAsync())!.DefaultKey);

        var wav = await api.GetRingtoneBytesAsync("builtin:classic");
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav!, 0, 4));
        Assert.Equal("WAVE", Encoding.ASCII.GetString(wav!, 8, 4));
        var before = counter.Requests;
        Assert.Null(await api.GetRingtoneBytesAsync("builtin:silent"));
        Assert.Equal(before, counter.Requests);
        Assert.Null(await api.GetRingtoneBytesAsync("user:5"));
    }

    [Fact]
    public async Task TheCallTokenIsConfiguredOnlyWithACallServer()
    {
        await using var plain = await StartAsync();
        var a = await plain.NewUserAsync("Ann");
        var group = await a.CreateGroupAsync("team", []);
        Assert.False((await a.GetCallTokenAsync(group!.Value))!.Configured);

        await using var relay = await StartAsync("--CallServerUrl=https://calls.example.test");
        var b = await relay.NewUserAsync("Ben");
        var outsider = await relay.NewUserAsync("Cat");
        group = await b.CreateGroupAsync("team", []);
        var token = await b.GetCallTokenAsync(group!.Value);
        Assert.Equal((true, "https://calls.example.test", "team"), (token!.Configured, token.ServerUrl, token.Title));
        Assert.NotEmpty(token.Token);
        await Assert.ThrowsAsync<HttpRequestException>(() => outsider.GetCallTokenAsync(group.Value));
    }

    [Fact]
    public async Task RingingDecliningAndCancellingReachTheOtherSide()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var b = await relay.NewUserAsync("Ben");
        var group = (await a.CreateGroupAsync("team", [b.UserId!]))!.Value;
        var (chatA, chatB) = (await relay.ConnectAsync(a), await relay.ConnectAsync(b));
        var rangBack = 0;
        chatA.IncomingCall += _ => rangBack++;

        var incoming = Next<IncomingCall>(h => chatB.IncomingCall += h);
        await chatA.RingConversationAsync(group, video: true);
        var call = await incoming;
        Assert.Equal((group, a.UserId, "Ann", true, "PrivateGroup", "team"),
            (call.ConversationId, call.FromUserId, call.FromName, call.Video, call.Kind, call.Title));

        var declined = Next<CallDeclined>(h => chatA.CallDeclined += h);
        await chatB.DeclineCallAsync(group);
        Assert.Equal("Ben", (await declined).ByName);
        Assert.Equal(0, rangBack);

        var cancelled = Next<CallCancelled>(h => chatB.CallCancelled += h);
        await chatA.CancelCallAsync(group);
        Assert.Equal(group, (await cancelled).ConversationId);
    }
}
