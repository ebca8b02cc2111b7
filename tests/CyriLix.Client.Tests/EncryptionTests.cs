/*
 * Runs SignalManager and RelayApiClient against a relay started for each test, with devices
 * registered through EnsureRegisteredAsync. Most tests get a direct conversation from DirectAsync:
 * one user emails an invite and the other accepts it. They then encrypt for the thread, send,
 * fetch each device's copy and decrypt it. Device gives each SignalManager its own temporary
 * folder by setting XDG_DATA_HOME before it builds the SignalStore. SendAsync keeps the plaintext
 * in the local cache, and the backfill and re-key tests use that path to send.
 */
using CyriLix.Client.Signal;
using static CyriLix.Client.Tests.RelayHost;

namespace CyriLix.Client.Tests;

/// <summary>ShellPage's encrypted send and receive, "Send history" and re-key, through SignalManager.</summary>
public class EncryptionTests
{
    /// <summary>One device: its own SignalStore folder and cache, as AppState joins them.</summary>
    private static SignalManager Device(RelayApiClient api)
    {
        // GetFolderPath gives "" for a folder that doesn't exist yet.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "signal-" + Guid.NewGuid().ToString("N"))).FullName;
        // The variable is process-wide, so it is set before new SignalStore() is built on the next
        // line.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // The cache database lives in the same per-device folder, so two devices never share
        // cached messages.
        return new SignalManager(api, new SignalStore()) { Cache = new RelayLocalCache(Path.Combine(folder, "cache.db")) };
    }

    /// <summary>A second signed-in client of the same account.</summary>
    private static async Task<RelayApiClient> SignInAgainAsync(RelayHost relay, RelayApiClient api)
    {
        // A new client signed in with the same email and the password NewUserAsync registers, so
        // Device on it becomes a second device of the same account.
        var other = new RelayApiClient(relay.Options);
        await other.LoginAsync((await api.GetMeAsync())!.Email, "password1");
        return other;
    }

    private static async Task<long> DirectAsync(RelayApiClient a, RelayApiClient b)
    {
        // The emailed invite is accepted by the other user, and the ConversationId of that
        // acceptance is the direct conversation both users share.
        var (invite, _) = await a.SendInviteEmailAsync((await b.GetMeAsync())!.Email, null);
        return (await b.AcceptInviteAsync(invite!.InviteId)).Result!.ConversationId!.Value;
    }

    /// <summary>ShellPage.SendAsync: encrypt for the members, send, and cache the plaintext.</summary>
    private static async Task<SendResult> SendAsync(SignalManager device, RelayApiClient api, long conversationId, string[] others, string text)
    {
        // The envelopes cover each device of the other members plus the sender's own other
        // devices, as AnEncryptedDirectMessageReachesEachOtherDeviceAndDecrypts shows.
        var envelopes = await device.EncryptForThreadAsync(others, text);
        var result = await api.SendEncryptedAsync(conversationId, new SendEncryptedRequest(device.DeviceId(), envelopes!));
        // Only this cache holds the plaintext, stored under the relay's Id and SentAt; the relay
        // returns an empty Body for encrypted messages.
        device.Cache.AppendMessage(conversationId, new ChatMessage(result!.Id, api.UserId!, "You", text, result.SentAt, true, IsEncrypted: true));
        device.Cache.SaveConversations((await api.GetConversationsAsync())!);
        return result;
    }

    /// <summary>
    /// Registration publishes 100 keys, and each bundle fetch for the user takes one. After 79
    /// fetches 21 remain and EnsureRegisteredAsync adds none. One more fetch leaves 20, and the
    /// next call adds 100, giving 120. So the top-up starts at 20 keys, not above it.
    /// </summary>
    [Fact]
    public async Task RegistrationPublishesKeysAndTopsUpOnlyAtTheWatermark()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var device = Device(a);
        await device.EnsureRegisteredAsync();
        Assert.Equal(100, await a.GetKeyCountAsync(device.DeviceId()));

        for (var i = 0; i < 79; i++) await a.GetKeyBundlesAsync(a.UserId!);
        await device.EnsureRegisteredAsync();
        Assert.Equal(21, await a.GetKeyCountAsync(device.DeviceId()));

        await a.GetKeyBundlesAsync(a.UserId!);
        await device.EnsureRegisteredAsync();
        Assert.Equal(120, await a.GetKeyCountAsync(device.DeviceId()));
    }

    [Fact]
    public async Task AnEncryptedDirectMessageReachesEachOtherDeviceAndDecrypts()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var b = await relay.NewUserAsync("Ben");
        var (a1, a2, b1) = (Device(a), Device(await SignInAgainAsync(relay, a)), Device(b));
        foreach (var d in new[] { a1, a2, b1 }) await d.EnsureRegisteredAsync();
        var direct = await DirectAsync(a, b);
        var chatB = await relay.ConnectAsync(b);

        var envelopes = await a1.EncryptForThreadAsync([b.UserId!], "secret");
        // The list puts the other member's device first, then the sender's other device a2, and
        // has no envelope for a1 itself.
        Assert.Equal([(b.UserId, b1.DeviceId()), (a.UserId, a2.DeviceId())],
            envelopes!.Select(e => (e.RecipientUserId, e.RecipientDeviceId)));

        var arrived = Next<IncomingEncryptedChatMessage>(h => chatB.EncryptedMessage += h);
        var sent = await a.SendEncryptedAsync(direct, new SendEncryptedRequest(a1.DeviceId(), envelopes));
        var m = await arrived;
        Assert.Equal((sent!.Id, a1.DeviceId()), (m.Id, m.SenderDeviceId));
        var mine = m.Envelopes!.Single(e => e.RecipientDeviceId == b1.DeviceId());
        Assert.Equal("secret", await b1.DecryptAsync(m.FromUserId, m.SenderDeviceId, mine.CiphertextType, mine.Ciphertext));
        // An envelope meant for a2 makes b1's DecryptAsync return null rather than throw.
        Assert.Null(await b1.DecryptAsync(m.FromUserId, m.SenderDeviceId, 2, m.Envelopes!.Single(e => e.RecipientDeviceId == a2.DeviceId()).Ciphertext));

        var stored = Assert.Single((await b.GetThreadAsync(direct, b1.DeviceId()))!.Messages);
        // The thread fetched for b1 holds only b1's envelope, with Body left as "".
        Assert.Equal(("", true, mine.Ciphertext, mine.CiphertextType), (stored.Body, stored.IsEncrypted, stored.Ciphertext, stored.CiphertextType));
        // The preview shows a fixed placeholder in place of the text.
        Assert.Equal("🔒 Encrypted message", (await b.GetConversationsAsync())![0].LastMessagePreview);
    }

    [Fact]
    public async Task NothingIsEncryptedForAMemberWithoutKeys()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var c = await relay.NewUserAsync("Cat");
        var a1 = Device(a);
        await a1.EnsureRegisteredAsync();
        // A member with no registered keys yields null, and so does an empty member list when the
        // sender has no other device.
        Assert.Null(await a1.EncryptForThreadAsync([c.UserId!], "hello?"));
        Assert.Null(await a1.EncryptForThreadAsync([], "only me"));
    }

    [Fact]
    public async Task ANewDeviceIsAnnouncedAndGetsTheHistorySentToIt()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var b = await relay.NewUserAsync("Ben");
        var (a1, b1) = (Device(a), Device(b));
        await a1.EnsureRegisteredAsync();
        await b1.EnsureRegisteredAsync();
        var direct = await DirectAsync(a, b);
        var sent = await SendAsync(a1, a, direct, [b.UserId!], "before the new device");
        var chatA = await relay.ConnectAsync(a);

        var second = await SignInAgainAsync(relay, a);
        var a2 = Device(second);
        // The subscription is made before a2 registers, so the DeviceAdded event can't arrive
        // unobserved.
        var added = Next<DeviceAdded>(h => chatA.DeviceAdded += h);
        await a2.EnsureRegisteredAsync();
        Assert.Equal(a2.DeviceId(), (await added).DeviceId);

        // The relay held no envelope for a2, a device registered after the send;
        // BackfillToDeviceAsync on a1 supplies one for that earlier message.
        await a1.BackfillToDeviceAsync(a2.DeviceId());
        var m = (await second.GetThreadAsync(direct, a2.DeviceId()))!.Messages.Single(x => x.Id == sent.Id);
        Assert.Equal("before the new device", await a2.DecryptAsync(m.FromUserId, m.SenderDeviceId!, m.CiphertextType!.Value, m.Ciphertext!));
    }

    [Fact]
    public async Task ADeviceThatCouldNotDecryptAsksAndIsReKeyed()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var b = await relay.NewUserAsync("Ben");
        var a1 = Device(a);
        await a1.EnsureRegisteredAsync();
        await Device(b).EnsureRegisteredAsync();
        var direct = await DirectAsync(a, b);
        var sent = await SendAsync(a1, a, direct, [b.UserId!], "re-key me");

        var late = await SignInAgainAsync(relay, b);
        var b2 = Device(late);
        await b2.EnsureRegisteredAsync();
        // b2 registered after the message was sent, so its copy of the thread has the message with
        // a null Ciphertext.
        Assert.Null((await late.GetThreadAsync(direct, b2.DeviceId()))!.Messages.Single().Ciphertext);

        // ShellPage.OnRekeyRequested on Ann's device answers the request.
        var chatA = await relay.ConnectAsync(a);
        var answered = new TaskCompletionSource();
        // The handler stands in for Ann's live client answering RekeyRequested with a1's keys,
        // then signals the test.
        chatA.RekeyRequested += async r =>
        {
            await a1.RekeyToDeviceAsync(r.ConversationId, r.FromUserId, r.FromDeviceId);
            answered.TrySetResult();
        };
        var chatB2 = await relay.ConnectAsync(late);
        await chatB2.RequestRekeyAsync(direct, b2.DeviceId());
        // The wait fails the test after 10 seconds if no re-key request reaches Ann.
        await answered.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // After the re-key the thread still has exactly one message, with the same Id, now
        // carrying ciphertext for b2.
        var m = Assert.Single((await late.GetThreadAsync(direct, b2.DeviceId()))!.Messages);
        Assert.Equal(sent.Id, m.Id);
        Assert.Equal("re-key me", await b2.DecryptAsync(m.FromUserId, m.SenderDeviceId!, m.CiphertextType!.Value, m.Ciphertext!));
    }
}
