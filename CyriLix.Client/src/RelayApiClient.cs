using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyriLix.Client;

public sealed class RelayApiClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching for all bodies here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    // True when this client's own AuthRefreshHandler puts the current token on each request.
    private readonly bool _handlerAddsToken;

    public RelayApiClient(RelayClientOptions options, HttpClient? http = null)
    {
        Options = options;
        if (http is null)
        {
            // The handler is given lambdas rather than values, so every request reads the current
            // Token and can trigger a refresh even after later sign-ins or refreshes. This only
            // applies when no HttpClient is supplied. A supplied client keeps whatever handlers it
            // already has.
            var handler = new AuthRefreshHandler(() => Token, ct => TryRefreshAsync(ct))
            {
                InnerHandler = new HttpClientHandler()
            };
            _http = new HttpClient(handler);
            _handlerAddsToken = true;
        }
        else
        {
            _http = http;
        }
        // BaseAddress is also set on a supplied client. Relative paths such as "auth/login"
        // resolve beneath it, while paths starting with "/" resolve against the server root.
        _http.BaseAddress = options.ApiBase;
    }

    public RelayClientOptions Options { get; }
    public string? Token { get; private set; }
    public string? UserId { get; private set; }
    public string? RefreshToken { get; private set; }
    public bool IsAuthenticated => !string.IsNullOrEmpty(Token);

    /// <summary>Fired when the access token is silently renewed with a fresh refresh token.</summary>
    public event Action<string, string>? TokensRefreshed;

    /// <summary>Fired when the session can't be renewed — the user must sign in again.</summary>
    public event Action? SessionExpired;

    public void SetToken(string token, string userId, string? refreshToken = null)
    {
        Token = token;
        UserId = userId;
        // A null refresh token leaves the stored one in place. Only a new, non-null value replaces
        // it.
        if (refreshToken is not null) RefreshToken = refreshToken;
        // A supplied HttpClient gets the header on DefaultRequestHeaders, so it applies to every
        // later request on it. The own handler reads Token per request instead, so the shared
        // headers aren't changed under requests in flight when a refresh sets a new token.
        if (!_handlerAddsToken) _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public void ClearToken()
    {
        Token = null;
        UserId = null;
        RefreshToken = null;
        if (!_handlerAddsToken) _http.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>
    /// This is the shape read from failed responses by ReadErrorAsync. Code is parsed but not used
    /// by this class.
    /// </summary>
    private sealed record ApiErrorBody(string? Error, string? Code);

    // Structured sign-in error so the UI can start email verification.
    public async Task<(LoginResult? Result, string? Error)> LoginAsync(string email, string password,
        CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("auth/login", new { email, password }, Json, ct);
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Wrong email or password.", ct));
        var result = await resp.Content.ReadFromJsonAsync<LoginResult>(Json, ct);
        // Signing in stores all three credentials, so later requests are authenticated without
        // further calls.
        if (result is not null) SetToken(result.Token, result.UserId, result.RefreshToken);
        // A success status with an empty body is reported as an error, while a non-null result
        // always comes with a null error.
        return (result, result is null ? "The server didn't return an account." : null);
    }

    /// <summary>Silently renews the access token using the refresh token. Called by AuthRefreshHandler.</summary>
    public async Task<bool> TryRefreshAsync(CancellationToken ct = default)
    {
        // With no refresh token, renewal cannot succeed. SessionExpired fires and no request is
        // made.
        if (string.IsNullOrEmpty(RefreshToken)) { SessionExpired?.Invoke(); return false; }
        try
        {
            var resp = await _http.PostAsJsonAsync("auth/refresh", new { refreshToken = RefreshToken }, Json, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Local auth is cleared before SessionExpired fires, so handlers observe a
                // signed-out client.
                ClearToken();
                SessionExpired?.Invoke();
                return false;
            }
            var result = await resp.Content.ReadFromJsonAsync<RefreshResult>(Json, ct);
            // An empty or null refresh body is treated the same as a rejected refresh.
            if (result is null) { ClearToken(); SessionExpired?.Invoke(); return false; }
            // The refresh response carries no user id, so the existing UserId is kept. An empty
            // string is used when none was set.
            SetToken(result.Token, UserId ?? "", result.RefreshToken);
            // TokensRefreshed fires only after SetToken, so subscribers that persist the pair see
            // the same values the client now sends.
            TokensRefreshed?.Invoke(result.Token, result.RefreshToken);
            return true;
        }
        // A request that fails or is cancelled says nothing of the session, so the tokens stay.
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { return false; }
        catch { ClearToken(); SessionExpired?.Invoke(); return false; }
    }

    /// <summary>Revokes the refresh token server-side and clears local auth. Best-effort.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        if (!string.IsNullOrEmpty(RefreshToken))
        {
            // The revoke response status is not inspected. Any outcome, including a thrown
            // exception, still leads to the local sign-out below.
            try { await _http.PostAsJsonAsync("auth/revoke", new { refreshToken = RefreshToken }, Json, ct); }
            catch { /* offline — local sign-out still proceeds */ }
        }
        // Local credentials are always cleared, whether or not revocation reached the server.
        ClearToken();
    }

    // Irreversible: removes the account and everything tied to it. The caller is
    // expected to have confirmed with the user before invoking this.
    public async Task<bool> DeleteAccountAsync(CancellationToken ct = default)
    {
        try
        {
            // Exceptions from the request or refresh become false, and the response is disposed
            // after its status is read.
            using var resp = await SendWithRefreshAsync(() => _http.DeleteAsync("account", ct));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Sends with the standard auth header; on 401, refreshes the token and retries
    // exactly once.
    private async Task<HttpResponseMessage> SendWithRefreshAsync(Func<Task<HttpResponseMessage>> send)
    {
        var resp = await send();
        // The retry only happens when a token was set. Without one the caller was never signed in,
        // so the 401 is returned unchanged and no refresh is attempted.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(Token))
        {
            // The first response is disposed before the retry, so only the returned response
            // remains open for the caller's using.
            resp.Dispose();
            // The send delegate may run twice, so callers must build fresh request content inside
            // it. Content created outside the lambda would already have been consumed by the first
            // attempt.
            if (await TryRefreshAsync())
                resp = await send();
        }
        return resp;
    }

    public Task<Branding?> GetBrandingAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<Branding>("branding", Json, ct);

    public Task<List<ConversationSummary>?> GetConversationsAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<List<ConversationSummary>>("conversations", Json, ct);

    public Task<ChatThread?> GetThreadAsync(long conversationId, string? deviceId = null, CancellationToken ct = default) =>
        _http.GetFromJsonAsync<ChatThread>(deviceId is null ? $"conversations/{conversationId}" : $"conversations/{conversationId}?deviceId={Uri.EscapeDataString(deviceId)}", Json, ct);

    // Public profile of a user.
    public Task<ProfileView?> GetProfileAsync(string userId, CancellationToken ct = default) =>
        _http.GetFromJsonAsync<ProfileView>("profile/" + userId, Json, ct);

    // Edit my own profile.
    public async Task<bool> UpdateProfileAsync(string? displayName, string? headline, string? bio,
        string? company, string? location, string? website, CancellationToken ct = default)
    {
        var resp = await _http.PutAsJsonAsync("profile",
            new { displayName, headline, bio, company, location, website }, Json, ct);
        return resp.IsSuccessStatusCode;
    }

    // Replaces my avatar with the given image. The caller supplies the stream (and
    // its media type) so this library doesn't need a platform file-picker.
    public async Task<bool> UpdateProfilePhotoAsync(System.IO.Stream photo, string contentType,
        CancellationToken ct = default)
    {
        // The caller's stream is read during the post and is not disposed here (disposing the form
        // would dispose it), so a failed upload can be tried again with the same stream.
        var form = new MultipartFormDataContent();
        var content = new StreamContent(photo);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // The file name "avatar" is fixed, and the server receives the media type from
        // contentType.
        form.Add(content, "photo", "avatar");
        var resp = await _http.PostAsync("profile/photo", form, ct);
        return resp.IsSuccessStatusCode;
    }

    // Voice-call token for the current user + this conversation.
    public Task<CallToken?> GetCallTokenAsync(long conversationId, CancellationToken ct = default) =>
        _http.GetFromJsonAsync<CallToken>($"call/token?conversationId={conversationId}", Json, ct);

    public Task<List<ContactOption>?> GetContactsAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<List<ContactOption>>("contacts", Json, ct);

    public Task<PresenceInfo?> GetPresenceAsync(string userId, CancellationToken ct = default) =>
        _http.GetFromJsonAsync<PresenceInfo>("presence/" + userId, Json, ct);

    // Returns the new account on success, or the server's reason on failure.
    public async Task<(LoginResult? Result, string? Error)> RegisterAsync(string email, string password, string displayName,
        CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("auth/register", new { email, password, displayName }, Json, ct);
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Couldn't create the account.", ct));
        var result = await resp.Content.ReadFromJsonAsync<LoginResult>(Json, ct);
        // Registration signs the new user in immediately with the returned tokens.
        if (result is not null) SetToken(result.Token, result.UserId, result.RefreshToken);
        return (result, result is null ? "The server didn't return an account." : null);
    }

    // Confirms the email with the emailed code. Null error means success.
    public async Task<string?> ConfirmEmailAsync(string code, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("auth/confirm-email", new { code }, Json, ct);
        if (resp.IsSuccessStatusCode) return null;
        return await ReadErrorAsync(resp, "That didn't work. Check the code and try again.", ct);
    }

    // Asks for a fresh code to be emailed.
    public async Task<string?> ResendEmailCodeAsync(CancellationToken ct = default)
    {
        var resp = await _http.PostAsync("auth/resend-code", content: null, ct);
        if (resp.IsSuccessStatusCode) return null;
        return await ReadErrorAsync(resp, "Couldn't send a new code just now.", ct);
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage resp, string fallback, CancellationToken ct)
    {
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<ApiErrorBody>(Json, ct);
            // A blank or missing Error field falls back to the caller's message, and a body that
            // isn't this JSON shape is caught below. The user always gets some text.
            return string.IsNullOrWhiteSpace(body?.Error) ? fallback : body!.Error;
        }
        catch
        {
            return fallback;
        }
    }

    public Task<MeInfo?> GetMeAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<MeInfo>("me", Json, ct);

    // ---- Invitations -----------------------------------------------------------

    /// <summary>Mints a fresh join link. The caller shares <c>Url</c> themselves.</summary>
    public async Task<(CreatedInvite? Invite, string? Error)> CreateInviteLinkAsync(string? note,
        CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("invites/link", new CreateInviteLinkRequest(note), Json, ct);
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Couldn't create an invitation link.", ct));
        var created = await resp.Content.ReadFromJsonAsync<CreatedInvite>(Json, ct);
        // The invite may be null even with a null error if the success response had no body.
        return (created, null);
    }

    /// <summary>Emails an invitation; the server generates and stores the matching link.</summary>
    public async Task<(CreatedInvite? Invite, string? Error)> SendInviteEmailAsync(string toEmail,
        string? note, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync(
            "invites/email", new SendInviteEmailRequest(toEmail, note), Json, ct);
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Couldn't send that invitation.", ct));
        var created = await resp.Content.ReadFromJsonAsync<CreatedInvite>(Json, ct);
        return (created, null);
    }

    /// <summary>Lists this user's outstanding invites. Returns empty when offline or on error, rather than throwing.</summary>
    public async Task<IReadOnlyList<InviteSummary>> GetInvitesAsync(CancellationToken ct = default)
    {
        try
        {
            var list = await _http.GetFromJsonAsync<List<InviteSummary>>("invites", Json, ct);
            // A null body becomes an empty list, so callers never receive null.
            return list ?? new List<InviteSummary>();
        }
        catch
        {
            // Any failure, including cancellation, yields an empty list rather than an exception.
            return Array.Empty<InviteSummary>();
        }
    }

    /// <summary>Deletes an invite so its link can no longer be redeemed. True on 2xx.</summary>
    public async Task<bool> RevokeInviteAsync(long inviteId, CancellationToken ct = default)
    {
        var resp = await _http.DeleteAsync($"invites/{inviteId}", ct);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>Pending items for this user. Null when offline or on error.</summary>
    public async Task<PendingItems?> GetPendingAsync(CancellationToken ct = default)
    {
        try
        {
            return await _http.GetFromJsonAsync<PendingItems>("pending", Json, ct);
        }
        catch
        {
            // Cancellation is also swallowed here and reported as null.
            return null;
        }
    }

    /// <summary>
    /// Accepts an invite addressed to this user. On success returns the server's
    /// result; otherwise returns the server's reason.
    /// </summary>
    public async Task<(RedeemInviteResult? Result, string? Error)> AcceptInviteAsync(long inviteId,
        CancellationToken ct = default)
    {
        var resp = await _http.PostAsync($"invites/{inviteId}/accept", content: null, ct);
        if (!resp.IsSuccessStatusCode)
            return (null, await ReadErrorAsync(resp, "Couldn't accept that invitation.", ct));
        var result = await resp.Content.ReadFromJsonAsync<RedeemInviteResult>(Json, ct);
        return (result, null);
    }

    // Returns the new group's id, or null on failure.
    public async Task<long?> CreateGroupAsync(string title, string[] memberIds,
        string kind = "PrivateGroup", string joinPolicy = "InviteOnly", int? maxMembers = null,
        CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("conversations",
            new { kind, title, joinPolicy, maxMembers, memberIds }, Json, ct);
        if (!resp.IsSuccessStatusCode) return null;
        var created = await resp.Content.ReadFromJsonAsync<CreateGroupResult>(Json, ct);
        // Null when the success response has no body.
        return created?.ConversationId;
    }

    public async Task<bool> SendMessageAsync(long conversationId, string body, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync($"conversations/{conversationId}/messages", new { body }, Json, ct);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>Photo bytes for this message, or null.</summary>
    public async Task<byte[]?> GetMessagePhotoBytesAsync(long messageId, CancellationToken ct = default)
    {
        // Absolute path so it targets the server root, not /api/ (BaseAddress is .../api/), and gets
        // the bearer token from the per-request AuthRefreshHandler.
        var resp = await _http.GetAsync($"/media/message/{messageId}/photo", ct);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>Public avatar bytes for a user, or null. Absolute path so it targets the server root, not
    /// /api/ (BaseAddress is .../api/), and gets the bearer token from the per-request AuthRefreshHandler.</summary>
    public async Task<byte[]?> GetAvatarBytesAsync(string userId, CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/media/contact/" + userId + "/avatar", ct);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>My private per-contact nicknames.</summary>
    public Task<List<AliasView>?> GetAliasesAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<List<AliasView>>("contact-aliases", Json, ct);

    // ---- Ringtones ---------------------------------------------------------

    /// <summary>My ringtone library + current default.</summary>
    public Task<RingtoneList?> GetRingtonesAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<RingtoneList>("ringtones", Json, ct);

    /// <summary>Sets my default ringtone; key is "builtin:&lt;name&gt;" or "user:&lt;id&gt;".</summary>
    public async Task<bool> SetDefaultRingtoneAsync(string? key, CancellationToken ct = default)
    {
        var resp = await _http.PutAsJsonAsync("ringtones/default", new { key }, Json, ct);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>The audio bytes for a ringtone key (built-in or custom), or null.</summary>
    public async Task<byte[]?> GetRingtoneBytesAsync(string key, CancellationToken ct = default)
    {
        // "builtin:silent" and an empty key return null without any request.
        if (string.IsNullOrEmpty(key) || key == "builtin:silent") return null;
        // "builtin:chime" maps to "/sounds/chime.wav" and "user:42" maps to "/media/ringtone/42".
        // Both paths are absolute, so they bypass the api base path.
        string? url = key.StartsWith("builtin:") ? "/sounds/" + key["builtin:".Length..] + ".wav"
                    : key.StartsWith("user:")   ? "/media/ringtone/" + key["user:".Length..]
                    : null;
        // Keys with any other prefix are not fetched.
        if (url == null) return null;
        var resp = await _http.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<bool> SendPhotoMessageAsync(long conversationId, Stream photo, string contentType,
        string? caption = null, CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        var content = new StreamContent(photo);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(content, "photo", "photo");
        // A caption is sent only when non-empty, and it goes in a "body" field alongside the
        // photo.
        if (!string.IsNullOrEmpty(caption)) form.Add(new StringContent(caption), "body");
        var resp = await _http.PostAsync($"conversations/{conversationId}/messages/photo", form, ct);
        return resp.IsSuccessStatusCode;
    }

    // ---- Key vault -------------------------------------------------------

    /// <summary>Uploads this device's key bundle as JSON.</summary>
    public async Task<bool> RegisterKeysAsync(string bundleJson, CancellationToken ct = default)
    {
        // The StringContent is built inside the delegate so each send attempt gets its own body.
        using var resp = await SendWithRefreshAsync(() => _http.PostAsync(
            "keys/register", new StringContent(bundleJson, System.Text.Encoding.UTF8, "application/json"), ct));
        return resp.IsSuccessStatusCode;
    }

    public async Task<bool> UploadOneTimeKeysAsync(string deviceId, string preKeysArrayJson,
        CancellationToken ct = default)
    {
        // deviceId is serialized to a quoted, escaped JSON string, but preKeysArrayJson is
        // inserted verbatim and must already be a valid JSON array. For example, deviceId "d1" and
        // "[]" produce {"deviceId":"d1","preKeys":[]}.
        var body = $"{{\"deviceId\":{JsonSerializer.Serialize(deviceId)},\"preKeys\":{preKeysArrayJson}}}";
        // Content is created inside the lambda so a retry after refresh sends a new, unread body.
        using var resp = await SendWithRefreshAsync(() => _http.PostAsync(
            "keys/onetime", new StringContent(body, System.Text.Encoding.UTF8, "application/json"), ct));
        return resp.IsSuccessStatusCode;
    }

    public async Task<int> GetKeyCountAsync(string deviceId, CancellationToken ct = default)
    {
        try
        {
            // deviceId is escaped because it goes into the query string.
            var c = await _http.GetFromJsonAsync<KeyCountResponse>("keys/count?deviceId=" + Uri.EscapeDataString(deviceId), Json, ct);
            // A null body, an HTTP error and an exception all yield 0, which cannot be told apart
            // from a device with no keys left.
            return c?.Count ?? 0;
        }
        catch { return 0; }
    }

    public Task<UserBundles?> GetKeyBundlesAsync(string userId, CancellationToken ct = default) =>
        _http.GetFromJsonAsync<UserBundles>("keys/" + Uri.EscapeDataString(userId), Json, ct);

    public async Task<bool> BackfillKeysAsync(BackfillRequest req, CancellationToken ct = default)
    {
        using var resp = await SendWithRefreshAsync(() => _http.PostAsJsonAsync("keys/backfill", req, Json, ct));
        return resp.IsSuccessStatusCode;
    }

    public async Task<bool> RekeyBackfillAsync(RekeyBackfillRequest req, CancellationToken ct = default)
    {
        using var resp = await SendWithRefreshAsync(() => _http.PostAsJsonAsync("keys/rekey-backfill", req, Json, ct));
        return resp.IsSuccessStatusCode;
    }

    // ---- Encrypted messages ------------------------------------------------

    public async Task<SendResult?> SendEncryptedAsync(long conversationId, SendEncryptedRequest req,
        CancellationToken ct = default)
    {
        using var resp = await SendWithRefreshAsync(() =>
            _http.PostAsJsonAsync($"conversations/{conversationId}/messages/encrypted", req, Json, ct));
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadFromJsonAsync<SendResult>(Json, ct);
    }
}
