/*
 * Drives the chat features through the REST client (RelayApiClient) and the hub client
 * (RelayChatClient), against a relay that each test owns. The features covered are the
 * conversation list and unread counts, sending over both channels, refusal for outsiders, editing
 * and deleting, photo messages, presence, and the on-disk RelayLocalCache. Most tests begin from
 * TwoInAGroupAsync, whose relay is still running and is disposed by the test through await using.
 * Each Next task is created before the call that triggers its event and awaited after it, so an
 * event that arrives quickly is still seen.
 */
using static CyriLix.Client.Tests.RelayHost;

namespace CyriLix.Client.Tests;

/// <summary>ShellPage's chat list and chat pane, through the library calls it makes.</summary>
public class ConversationTests
{
    /// <summary>
    /// Ann creates an invite-only private group called "team" with Ben in it, and both connect to
    /// the hub. The relay is returned undisposed, so the caller has to dispose it.
    /// </summary>
    private static async Task<(RelayHost Relay, RelayApiClient A, RelayApiClient B, RelayChatClient ChatA, RelayChatClient ChatB, long Group)> TwoInAGroupAsync()
    {
        var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var b = await relay.NewUserAsync("Ben");
        var group = await a.CreateGroupAsync("team", [b.UserId!], kind: "PrivateGroup", joinPolicy: "InviteOnly");
        return (relay, a, b, await relay.ConnectAsync(a), await relay.ConnectAsync(b), group!.Value);
    }

    [Fact]
    public async Task AGroupIsListedForBothMembersAndUnreadFallsAfterMarkRead()
    {
        var (relay, a, b, chatA, chatB, group) = await TwoInAGroupAsync();
        await using var _ = relay;

        // Waits for "two" specifically, so both messages are stored before the lists are read.
        var second = Next<IncomingChatMessage>(h => chatB.Message += h, m => m.Body == "two");
        await chatA.SendMessageAsync(group, "one");
        await chatA.SendMessageAsync(group, "two");
        await second;

        var mine = Assert.Single((await a.GetConversationsAsync())!);
        var theirs = Assert.Single((await b.GetConversationsAsync())!);
        // Ann's own messages don't count as unread for her, while Ben has both unread. The avatar
        // letter is expected to be the title's first letter in capitals, so "team" gives "T".
        Assert.Equal(("team", "PrivateGroup", "T", 0), (mine.Title, mine.Kind, mine.AvatarLetter, mine.UnreadCount));
        Assert.Equal(("team", "PrivateGroup", "T", 2), (theirs.Title, theirs.Kind, theirs.AvatarLetter, theirs.UnreadCount));
        Assert.Equal(("two", false, "Ann"), (theirs.LastMessagePreview, theirs.LastMessageFromMe, theirs.LastMessageSender));

        // Marking the group read brings Ben's unread count back to 0.
        await chatB.MarkReadAsync(group);
        Assert.Equal(0, (await b.GetConversationsAsync())![0].UnreadCount);
    }

    [Fact]
    public async Task MessagesSentOverTheHubAndOverRestReachBothMembersAndTheThread()
    {
        var (relay, a, b, chatA, chatB, group) = await TwoInAGroupAsync();
        await using var _ = relay;

        // Both members, the sender included, are expected to receive the hub message.
        var toA = Next<IncomingChatMessage>(h => chatA.Message += h);
        var toB = Next<IncomingChatMessage>(h => chatB.Message += h);
        await chatA.SendMessageAsync(group, "hello");
        Assert.Equal(("hello", a.UserId, "Ann"), ((await toA).Body, (await toB).FromUserId, (await toB).SenderDisplayName));

        toA = Next<IncomingChatMessage>(h => chatA.Message += h);
        // A message sent over REST also raises the hub event for the other member.
        Assert.True(await b.SendMessageAsync(group, "over rest"));
        Assert.Equal("over rest", (await toA).Body);

        var forA = (await a.GetThreadAsync(group))!.Messages;
        var forB = (await b.GetThreadAsync(group))!.Messages;
        Assert.Equal(["hello", "over rest"], forA.Select(m => m.Body));
        // Mine depends on who reads the thread. The same two messages give true,false for Ann and
        // false,true for Ben.
        Assert.Equal([true, false], forA.Select(m => m.Mine));
        Assert.Equal([false, true], forB.Select(m => m.Mine));
        Assert.False((await a.GetThreadAsync(group))!.ServerReadable);
    }

    [Fact]
    public async Task ASendToAConversationTheCallerIsNotInIsRefusedAndStoresNothing()
    {
        var (relay, a, _, _, _, group) = await TwoInAGroupAsync();
        await using var __ = relay;
        var outsider = await relay.NewUserAsync("Cat");
        var chat = await relay.ConnectAsync(outsider);

        // A hub send from a non-member doesn't throw. The refusal comes back only to the caller,
        // as a SendRefused event.
        var refused = Next<SendRefused>(h => chat.SendRefused += h);
        await chat.SendMessageAsync(group, "let me in");
        Assert.Equal("You're not a member of that conversation.", (await refused).Error);
        // Over REST the outsider's send returns false, and reading the thread throws.
        Assert.False(await outsider.SendMessageAsync(group, "over rest"));
        await Assert.ThrowsAsync<HttpRequestException>(() => outsider.GetThreadAsync(group));

        var ownChat = await relay.ConnectAsync(a);
        refused = Next<SendRefused>(h => ownChat.SendRefused += h);
        // A body of only spaces is refused even for a member. The empty thread checked next
        // confirms that neither refused send stored anything.
        await ownChat.SendMessageAsync(group, "  ");
        Assert.Equal("There's nothing to send.", (await refused).Error);
        Assert.Empty((await a.GetThreadAsync(group))!.Messages);
    }

    [Fact]
    public async Task EditAndDeleteReachTheOtherMemberAndOnlyTheAuthorCanDoThem()
    {
        var (relay, a, b, chatA, chatB, group) = await TwoInAGroupAsync();
        await using var _ = relay;
        var sent = Next<IncomingChatMessage>(h => chatB.Message += h);
        await chatA.SendMessageAsync(group, "frist");
        var id = (await sent).Id;

        var edited = Next<MessageEdited>(h => chatB.MessageEdited += h);
        await chatA.EditMessageAsync(id, "first");
        Assert.Equal((id, group, "first"), ((await edited).Id, (await edited).ConversationId, (await edited).Body));
        // Ben's edit and delete of Ann's message raise no error, yet the thread still shows Ann's
        // edited text and the message is not deleted.
        await chatB.EditMessageAsync(id, "hijacked");
        await chatB.DeleteMessageAsync(id);
        var shown = Assert.Single((await b.GetThreadAsync(group))!.Messages);
        Assert.Equal(("first", false), (shown.Body, shown.IsDeleted));
        Assert.NotNull(shown.EditedAtUtc);

        var deleted = Next<MessageDeleted>(h => chatB.MessageDeleted += h);
        await chatA.DeleteMessageAsync(id);
        Assert.Equal(id, (await deleted).Id);
        var tombstone = Assert.Single((await a.GetThreadAsync(group))!.Messages);
        // Deleting leaves a tombstone with an empty body and IsDeleted set, rather than removing
        // the message from the thread.
        Assert.Equal(("", true), (tombstone.Body, tombstone.IsDeleted));
    }

    [Fact]
    public async Task APhotoReachesTheMembersAndNotAnOutsider()
    {
        var (relay, a, b, _, chatB, group) = await TwoInAGroupAsync();
        await using var _ = relay;
        var outsider = await relay.NewUserAsync("Cat");
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

        var arrived = Next<IncomingChatMessage>(h => chatB.Message += h);
        // The photo goes over REST as a stream with its content type, and it arrives at Ben as a
        // hub message flagged HasPhoto.
        Assert.True(await a.SendPhotoMessageAsync(group, new MemoryStream(bytes), "image/png"));
        var m = await arrived;
        Assert.True(m.HasPhoto);

        // A member gets the exact bytes back, while an outsider gets null rather than an
        // exception.
        Assert.Equal(bytes, await b.GetMessagePhotoBytesAsync(m.Id));
        Assert.Null(await outsider.GetMessagePhotoBytesAsync(m.Id));
        Assert.Equal("📷 Photo", (await b.GetConversationsAsync())![0].LastMessagePreview);
        Assert.True(Assert.Single((await b.GetThreadAsync(group))!.Messages).HasPhoto);
    }

    [Fact]
    public async Task PresenceIsOnlineWhileConnectedAndLastSeenAfterwards()
    {
        var (relay, a, b, chatA, chatB, _) = await TwoInAGroupAsync();
        await using var _ = relay;
        // Ben's hub connection from TwoInAGroupAsync is open, so he reads as online.
        Assert.True((await a.GetPresenceAsync(b.UserId!))!.IsOnline);

        // The filter picks Ben going offline, so any other presence event Ann receives doesn't
        // complete this wait.
        var gone = Next<PresenceInfo>(h => chatA.Presence += h, p => p.UserId == b.UserId && !p.IsOnline);
        await chatB.DisposeAsync();
        var p = await gone;
        Assert.NotNull(p.LastSeenAtUtc);
        var read = await a.GetPresenceAsync(b.UserId!);
        // The presence read over REST must match the pushed event, last-seen time included.
        Assert.Equal((false, p.LastSeenAtUtc), (read!.IsOnline, read.LastSeenAtUtc));

        var back = Next<PresenceInfo>(h => chatA.Presence += h, p => p.UserId == b.UserId && p.IsOnline);
        // Reconnecting Ben must push an online event to Ann.
        await relay.ConnectAsync(b);
        await back;
    }

    [Fact]
    public async Task TheLocalCacheKeepsWhatItSavedAcrossReopening()
    {
        var (relay, a, _, chatA, _, group) = await TwoInAGroupAsync();
        await using var _ = relay;
        foreach (var text in new[] { "one", "two", "three" }) await chatA.SendMessageAsync(group, text);
        // A unique temporary path per run, so tests never share a cache file.
        var path = Path.Combine(Path.GetTempPath(), $"cache-{Guid.NewGuid():N}.db");

        // The first cache is closed before the same path is opened again, so the second instance
        // sees only what was saved.
        using (var cache = new RelayLocalCache(path))
        {
            cache.SaveConversations((await a.GetConversationsAsync())!);
            cache.SaveMessages(group, (await a.GetThreadAsync(group))!.Messages);
        }
        using var reopened = new RelayLocalCache(path);
        var conv = Assert.Single(reopened.LoadConversations());
        Assert.Equal((group, "team", "three"), (conv.ConversationId, conv.Title, conv.LastMessagePreview));
        // Asking for two messages gives the latest two, oldest first, which is "two" then "three".
        var window = reopened.LoadMessages(group, 2);
        Assert.Equal(["two", "three"], window.Select(m => m.Body));

        // Appending a copy of "three" with an empty body leaves the stored text unchanged, so the
        // latest message still reads "three".
        reopened.AppendMessage(group, window[1] with { Body = "" });
        Assert.Equal("three", reopened.LoadMessages(group, 1)[0].Body);
    }
}
