/*
 * Tests profile, contacts and invitations through RelayApiClient against a relay started for each
 * test. Each test creates users with NewUserAsync, acts as one of them, then checks what the same
 * or another user reads back. Invitations are followed from creation through mail, pending lists
 * and acceptance to the direct conversation, and from revoking an invite to refused addresses.
 */
using static CyriLix.Client.Tests.RelayHost;

namespace CyriLix.Client.Tests;

/// <summary>SettingsPage's profile and the "Invite someone" and "Invitations for me" dialogs.</summary>
public class ProfileAndInviteTests
{
    [Fact]
    public async Task AProfileIsSavedAndReadBackWithItsPhoto()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var b = await relay.NewUserAsync("Ben");
        // A user without a photo gives null rather than an error.
        Assert.Null(await b.GetAvatarBytesAsync(a.UserId!));

        Assert.True(await a.UpdateProfileAsync("Ann Lee", "Hi", "Bio", "Co", null, "https://ann.example"));
        // A display name of only spaces is refused, and the save returns false.
        Assert.False(await a.UpdateProfileAsync("  ", null, null, null, null, null));
        var photo = new byte[] { 0xFF, 0xD8, 0xFF, 9, 8, 7 };
        var staged = new MemoryStream(photo);
        Assert.True(await a.UpdateProfilePhotoAsync(staged, "image/jpeg"));
        Assert.True(staged.CanRead); // SettingsPage keeps the stream for a retry

        var own = await a.GetProfileAsync(a.UserId!);
        // Location was sent as null and comes back as "".
        Assert.Equal(("Ann Lee", "Hi", "Bio", "Co", "", "https://ann.example"),
            (own!.DisplayName, own.Headline, own.Bio, own.Company, own.Location, own.Website));
        Assert.True(own.IsSelf && own.HasAvatar);
        var seen = await b.GetProfileAsync(a.UserId!);
        // Ben shares no conversation with Ann yet, so CanMessage is false.
        Assert.False(seen!.IsSelf || seen.CanMessage);
        Assert.Equal(photo, await b.GetAvatarBytesAsync(a.UserId!));
        // An unknown user id throws HttpRequestException instead of returning null.
        await Assert.ThrowsAsync<HttpRequestException>(() => b.GetProfileAsync("nobody"));
    }

    [Fact]
    public async Task ContactsAreTheMembersTheCallerSharesAConversationWith()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var b = await relay.NewUserAsync("Ben");
        var c = await relay.NewUserAsync("Cat");
        await a.CreateGroupAsync("team", [b.UserId!]);

        // Creating a group makes each member a contact of the other, with no invite needed; Cat
        // shares nothing and so has none.
        Assert.Equal([b.UserId], (await a.GetContactsAsync())!.Select(x => x.UserId));
        Assert.Equal(["Ann"], (await b.GetContactsAsync())!.Select(x => x.DisplayName));
        Assert.Empty((await c.GetContactsAsync())!);
        Assert.True((await b.GetProfileAsync(a.UserId!))!.CanMessage);
        Assert.Empty((await a.GetAliasesAsync())!);
    }

    [Fact]
    public async Task InvitationsByLinkAndByEmail()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var b = await relay.NewUserAsync("Ben");
        var bEmail = (await b.GetMeAsync())!.Email;

        var (link, linkError) = await a.CreateInviteLinkAsync("come along");
        Assert.Null(linkError);
        // A link invite's Url is the server URL followed by /invite/.
        Assert.StartsWith(relay.Options.ServerUrl + "/invite/", link!.Url);
        var listed = Assert.Single(await a.GetInvitesAsync());
        Assert.Equal((link.InviteId, "come along", true), (listed.Id, listed.Note, listed.IsRedeemable));

        var (mailed, _) = await a.SendInviteEmailAsync(bEmail, "hi Ben");
        // The emailed invite's Url appears in the last mail sent to Ben.
        Assert.Contains(mailed!.Url, relay.State.MailTo(bEmail).Last().Body);
        var pending = Assert.Single((await b.GetPendingAsync())!.Invites);
        Assert.Equal((mailed.InviteId, "Ann", "hi Ben"), (pending.InviteId, pending.FromDisplayName, pending.Note));

        var (accepted, _) = await b.AcceptInviteAsync(link.InviteId);
        Assert.Equal((a.UserId, "Ann", false), (accepted!.OtherUserId, accepted.OtherDisplayName, accepted.AlreadyConnected));
        var direct = Assert.Single((await a.GetConversationsAsync())!);
        // Each side's direct conversation is titled with the other user's name.
        Assert.Equal((accepted.ConversationId, "Direct", "Ben", b.UserId), (direct.ConversationId, direct.Kind, direct.Title, direct.OtherUserId));
        Assert.Equal("Ann", (await b.GetConversationsAsync())![0].Title);
        // Accepting the emailed invite after the link made them contacts reports AlreadyConnected.
        // It also empties Ben's pending list and makes that invite no longer redeemable.
        Assert.True((await b.AcceptInviteAsync(pending.InviteId)).Result!.AlreadyConnected);
        Assert.Empty((await b.GetPendingAsync())!.Invites);
        Assert.False((await a.GetInvitesAsync()).Single(i => i.Id == mailed.InviteId).IsRedeemable);
    }

    [Fact]
    public async Task ARevokedInviteCantBeAcceptedAndABadAddressIsRefused()
    {
        await using var relay = await StartAsync();
        var a = await relay.NewUserAsync("Ann");
        var c = await relay.NewUserAsync("Cat");
        var (invite, _) = await a.SendInviteEmailAsync((await c.GetMeAsync())!.Email, null);

        // Only the inviter can revoke, so Cat's attempt returns false and the invite stays active.
        Assert.False(await c.RevokeInviteAsync(invite!.InviteId));
        Assert.True(await a.RevokeInviteAsync(invite.InviteId));
        Assert.Empty((await c.GetPendingAsync())!.Invites);
        Assert.Equal("That invitation was withdrawn.", (await c.AcceptInviteAsync(invite.InviteId)).Error);
        Assert.Empty((await c.GetConversationsAsync())!);

        // Both refusals come back in the Error part of the result, not as an exception.
        Assert.Equal("That email address doesn't look right.", (await a.SendInviteEmailAsync("nobody.example", null)).Error);
        Assert.Equal("You can't invite yourself.", (await a.SendInviteEmailAsync((await a.GetMeAsync())!.Email, null)).Error);
    }
}
