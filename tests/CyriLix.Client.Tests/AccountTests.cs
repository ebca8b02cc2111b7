/*
 * Exercises the account calls of RelayApiClient against a relay that each test starts for itself
 * and disposes with await using, so nothing carries over between tests. The calls covered are
 * registration with a mailed confirmation code, sign-in, token renewal, sign-out, account
 * deletion, and the "me" and branding reads. Several tests start the relay with
 * --AccessTokenSeconds=1 and then wait 1.5 s. That lets the access token expire before the next
 * call, so the call goes through the client's refresh path.
 */
namespace CyriLix.Client.Tests;

public class AccountTests
{
    [Fact]
    public async Task CreateAccountConfirmsWithTheMailedCodeAndCanAskForANewOne()
    {
        // A one-second access token lifetime, so the 1.5 s delay further down lets the token
        // expire before the final confirmation.
        await using var relay = await RelayHost.StartAsync("--AccessTokenSeconds=1");
        var api = new RelayApiClient(relay.Options);

        var (result, error) = await api.RegisterAsync("ada@example.test", "password1", "Ada");
        Assert.Null(error);
        Assert.False(result!.AddressConfirmed);
        Assert.True(api.IsAuthenticated);

        var first = relay.LastCode("ada@example.test");
        // Derives a code that always differs from the mailed one by adding one, wrapping at a
        // million and padding to six digits. For example, "999999" gives "000000" and "042017"
        // gives "042018".
        var wrong = ((int.Parse(first) + 1) % 1_000_000).ToString("D6");
        Assert.Equal("That code isn't right, or it has been replaced by a newer one.", await api.ConfirmEmailAsync(wrong));

        // Null means no error. The resend mails a second code, which is why the outbox for this
        // address holds two mails just below.
        Assert.Null(await api.ResendEmailCodeAsync());
        var second = relay.LastCode("ada@example.test");
        Assert.Equal(2, relay.State.MailTo("ada@example.test").Count);
        // The new code can match the first by chance, so the old one is only expected to be
        // refused when they differ.
        if (second != first) Assert.NotNull(await api.ConfirmEmailAsync(first));
        // After this delay the access token has expired, so this confirmation only succeeds if the
        // client renews its tokens first.
        await Task.Delay(1500);
        Assert.Null(await api.ConfirmEmailAsync(second));
        Assert.True((await api.GetMeAsync())!.EmailConfirmed);

        // A fresh client registers the same address in another letter case. The test expects the
        // relay to refuse it, which means email matching ignores case.
        var (again, takenError) = await new RelayApiClient(relay.Options).RegisterAsync("ADA@example.test", "password2", "Ada");
        Assert.Null(again);
        Assert.Equal("An account with that email already exists.", takenError);
        Assert.Equal("That email address doesn't look right.",
            (await new RelayApiClient(relay.Options).RegisterAsync("no-at-sign", "password2", "X")).Error);
    }

    [Fact]
    public async Task SignInWithTheRightAndAWrongPassword()
    {
        await using var relay = await RelayHost.StartAsync();
        await new RelayApiClient(relay.Options).RegisterAsync("bo@example.test", "password1", "Bo");

        var api = new RelayApiClient(relay.Options);
        var (result, error) = await api.LoginAsync("bo@example.test", "password1");
        Assert.Null(error);
        Assert.Equal("Bo", result!.DisplayName);
        Assert.False(result.AddressConfirmed);
        Assert.Equal(result.UserId, api.UserId);

        var other = new RelayApiClient(relay.Options);
        var (none, wrong) = await other.LoginAsync("bo@example.test", "password2");
        Assert.Null(none);
        Assert.Equal("That email and password don't match an account.", wrong);
        // A failed login leaves this client without a session rather than half signed in.
        Assert.False(other.IsAuthenticated);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRenewedOnceForParallelCalls()
    {
        await using var relay = await RelayHost.StartAsync("--AccessTokenSeconds=1");
        var api = await relay.NewUserAsync("Cy");
        var oldRefresh = api.RefreshToken;
        var pairs = new List<(string, string)>();
        var expired = 0;
        // The handler locks the list because the three parallel calls further down may raise this
        // event from different threads.
        api.TokensRefreshed += (t, r) => { lock (pairs) pairs.Add((t, r)); };
        api.SessionExpired += () => expired++;

        // A refresh whose request is cancelled, as when briefly offline, keeps the session.
        Assert.False(await api.TryRefreshAsync(new CancellationToken(canceled: true)));
        Assert.Equal((0, oldRefresh), (expired, api.RefreshToken));

        await Task.Delay(1500);
        // Three calls race on an expired token. The asserts below expect exactly one
        // TokensRefreshed event and no SessionExpired, so the client must share a single renewal
        // among the calls.
        var calls = await Task.WhenAll(api.GetMeAsync(), api.GetMeAsync(), api.GetMeAsync());

        Assert.All(calls, me => Assert.Equal(api.UserId, me!.UserId));
        Assert.Equal(0, expired);
        var (token, refresh) = Assert.Single(pairs);
        Assert.Equal(api.Token, token);
        Assert.Equal(api.RefreshToken, refresh);
        // Renewal rotates the refresh token, so the one held before the delay is no longer the
        // client's.
        Assert.NotEqual(oldRefresh, refresh);
    }

    [Fact]
    public async Task ARejectedRefreshSignsOutAndAnUnsignedCallIsNotRenewed()
    {
        await using var relay = await RelayHost.StartAsync("--AccessTokenSeconds=1");
        var api = await relay.NewUserAsync("Di");
        var expired = 0;
        api.SessionExpired += () => expired++;
        // Keeps the working access token but swaps in a refresh token the relay doesn't know, so
        // renewal fails once the access token expires.
        api.SetToken(api.Token!, api.UserId!, "not-a-refresh-token");

        await Task.Delay(1500);
        // The rejected renewal raises SessionExpired once and clears the session, and the call
        // itself surfaces as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetMeAsync());
        Assert.Equal(1, expired);
        Assert.False(api.IsAuthenticated);
        Assert.Null(api.RefreshToken);

        // With no refresh token left, a second failing call makes no new attempt, so the counter
        // stays at 1.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetMeAsync());
        Assert.Equal(1, expired);
    }

    [Fact]
    public async Task SignOutRevokesTheRefreshTokenAndDeleteAccountEndsSignIn()
    {
        await using var relay = await RelayHost.StartAsync();
        var api = await relay.NewUserAsync("Ed");
        var (userId, refresh) = (api.UserId!, api.RefreshToken!);
        var email = (await api.GetMeAsync())!.Email;

        await api.SignOutAsync();
        Assert.False(api.IsAuthenticated);
        var stale = new RelayApiClient(relay.Options);
        // This client holds only the refresh token from before sign-out, plus a dummy access
        // token. Renewal must fail because sign-out revoked that refresh token.
        stale.SetToken("stale", userId, refresh);
        Assert.False(await stale.TryRefreshAsync());

        // Signing in again with the same password still works, because sign-out ended only the
        // session, not the account.
        Assert.Null((await api.LoginAsync(email, "password1")).Error);
        Assert.True(await api.DeleteAccountAsync());
        // After deletion the same credentials get the same message as a wrong password.
        Assert.Equal("That email and password don't match an account.", (await api.LoginAsync(email, "password1")).Error);
    }

    [Fact]
    public async Task MeAndBranding()
    {
        // Branding values are passed as command-line configuration and read by a client that never
        // signs in.
        await using var relay = await RelayHost.StartAsync("--Branding:AppName=Test Relay", "--Branding:Tagline=Hello");
        var branding = await new RelayApiClient(relay.Options).GetBrandingAsync();
        Assert.Equal(("Test Relay", "Hello"), (branding!.AppName, branding.Tagline));

        var api = await relay.NewUserAsync("Flo");
        var me = await api.GetMeAsync();
        // Unlike the RegisterAsync account at the top of the file, a user from NewUserAsync is
        // expected to have a confirmed email.
        Assert.Equal((api.UserId, "Flo", true), (me!.UserId, me.DisplayName, me.EmailConfirmed));
        Assert.EndsWith("@example.test", me.Email);
    }
}
