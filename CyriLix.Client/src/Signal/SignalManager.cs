using System.Text.Json;

namespace CyriLix.Client.Signal;

/// <summary>Signal-layer failure carrying the upstream message.</summary>
public sealed class SignalException : Exception
{
    public SignalException(string message) : base(message) { }
}

/// <summary>
/// Wires the <see cref="SignalClient"/> to authentication + the relay key server: persists Signal
/// state, publishes this device's pre-key bundle, tops up one-time pre-keys, and encrypts/decrypts
/// direct messages via per-recipient session fan-out.
/// </summary>
public sealed class SignalManager : IDisposable
{
    private const uint PreKeyBatch = 100;
    private const int LowWatermark = 20;
    private const int BackfillMax = 200;
    private const int RekeyMax = 2000;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly RelayApiClient _api;
    private readonly SignalStore _store;
    private SignalClient _client;
    private string _userId;
    private SignalMeta _meta = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Decrypted history source for device re-keying. Null in headless use.</summary>
    public RelayLocalCache Cache { get; set; }

    public SignalManager(RelayApiClient api, SignalStore store)
    {
        _api = api;
        _store = store;
    }

    public string DeviceId() => _store.DeviceId();

    /// <summary>
    /// Brings this device's Signal state up: ensures a local identity + inbound session store for the
    /// signed-in user, registers them on first run (publishing the bundle + an initial one-time batch),
    /// and otherwise tops up the one-time pre-key pool when it runs low. Safe to call repeatedly.
    /// </summary>
    public async Task EnsureRegisteredAsync(CancellationToken ct = default)
    {
        var userId = _api.UserId;
        if (string.IsNullOrEmpty(userId)) return;

        // All Signal state goes through this gate because the client and meta are shared and saved
        // as one unit after each step.
        await _gate.WaitAsync(ct);
        try
        {
            Bind(userId);
            var deviceId = _store.DeviceId();

            if (_meta.Registered)
            {
                await TopUpAsync(deviceId, ct);
                return;
            }

            // First run for this device: generate the full material, then publish it.
            var spkId = _meta.NextSignedPreKeyId;
            var kyberId = _meta.NextKyberPreKeyId;
            var oneTimeBase = _meta.NextOneTimeId;
            var req = _client.Register(deviceId, spkId, kyberId, oneTimeBase, PreKeyBatch, NowMs());
            _meta.NextSignedPreKeyId = spkId + 1;
            _meta.NextKyberPreKeyId = kyberId + 1;
            // Ids are advanced and saved before the publish, so a retry after a failed upload
            // never reuses ids already handed to the client.
            _meta.NextOneTimeId = oneTimeBase + PreKeyBatch;
            Save();

            var ok = await _api.RegisterKeysAsync(req, ct);
            // Registered is set only when the server accepts the keys; otherwise the next call
            // repeats the full registration with fresh ids.
            if (ok) { _meta.Registered = true; Save(); }
        }
        catch (Exception) { /* swallow — a failed publish is retried on the next call */ }
        finally { _gate.Release(); }
    }

    private async Task TopUpAsync(string deviceId, CancellationToken ct)
    {
        var remaining = await _api.GetKeyCountAsync(deviceId, ct);
        // Top-up happens only at or below the watermark; with a batch of 100 and a watermark of
        // 20, the server holds at most about 120 keys after an upload.
        if (remaining > LowWatermark) return;

        var oneTimeBase = _meta.NextOneTimeId;
        var batchJson = _client.GenerateOneTimePreKeys(oneTimeBase, PreKeyBatch);
        // The id counter is saved before upload, so a failed upload leaves a gap in ids rather
        // than a duplicate.
        _meta.NextOneTimeId = oneTimeBase + PreKeyBatch;
        Save();
        await _api.UploadOneTimeKeysAsync(deviceId, batchJson, ct);
    }

    /// <summary>
    /// Encrypts <paramref name="plaintext"/> for every device of every member of the thread (including the
    /// sender's own other devices, so your phone can read what you type on this device). Returns null when
    /// nothing could be encrypted (e.g. a member hasn't registered keys yet) — the caller should then fall
    /// back to an unencrypted send rather than silently dropping the message.
    /// </summary>
    public async Task<List<EncryptedEnvelope>> EncryptForThreadAsync(
        IEnumerable<string> memberUserIds, string plaintext, CancellationToken ct = default)
    {
        var myUserId = _api.UserId;
        if (string.IsNullOrEmpty(myUserId)) return null;

        await _gate.WaitAsync(ct);
        try
        {
            Bind(myUserId);
            var myDeviceId = _store.DeviceId();
            var now = NowMs();
            // The sender is appended so its sibling devices get a copy; Distinct drops the
            // duplicate if the caller already listed the sender.
            var users = memberUserIds.Append(myUserId).Distinct().ToList();

            var envelopes = new List<EncryptedEnvelope>();
            foreach (var uid in users)
            {
                UserBundles bundles;
                // A lookup failure for any member aborts the whole send instead of producing a
                // partial fan-out.
                try { bundles = await _api.GetKeyBundlesAsync(uid, ct); } catch { return null; }

                var devices = bundles?.Devices ?? [];
                // Anyone we're encrypting to must be publishing keys — except ourselves, where we
                // simply skip our own device and fan out to our siblings.
                if (uid != myUserId && devices.Count == 0) return null;

                var encryptedAny = false;
                foreach (var device in devices)
                {
                    if (uid == myUserId && device.DeviceId == myDeviceId) continue;
                    try
                    {
                        var addr = uid + ":" + device.DeviceId;
                        _client.EnsureSession(addr, JsonSerializer.Serialize(device, Json), now);
                        var (type, body) = ParseEnc(_client.Encrypt(addr, plaintext, now));
                        envelopes.Add(new EncryptedEnvelope(uid, device.DeviceId, type, body));
                        encryptedAny = true;
                    }
                    catch (Exception) { /* one bad device shouldn't sink the whole send */ }
                }
                // Each other member needs at least one device that encrypted; the sender's own
                // list may be empty when this is its only device.
                if (uid != myUserId && !encryptedAny) return null;
            }

            // Saving once after the loop persists every session created or advanced during the
            // fan-out.
            Save();
            // Null here means only this device existed and there were no other members to encrypt
            // for.
            return envelopes.Count == 0 ? null : envelopes;
        }
        catch (Exception) { return null; }
        finally { _gate.Release(); }
    }

    /// <summary>Decrypts a ciphertext of the given type from a device. Null on failure.</summary>
    public async Task<string> DecryptAsync(
        string senderUserId, string senderDeviceId, int ciphertextType, string ciphertextB64,
        CancellationToken ct = default)
    {
        var myUserId = _api.UserId;
        if (string.IsNullOrEmpty(myUserId)) return null;

        await _gate.WaitAsync(ct);
        try
        {
            Bind(myUserId);
            // The address must match the "user:device" form used when encrypting, or no session is
            // found.
            var plaintext = _client.Decrypt(senderUserId + ":" + senderDeviceId, (byte)ciphertextType, ciphertextB64);
            // Decrypting advances the session ratchet, so state is saved at once; a lost save
            // would break later messages from this sender.
            Save();
            return plaintext;
        }
        catch (Exception) { return null; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// New-device re-key. When a new device of ours has been linked, re-encrypt the recent history we can
    /// still read for that device and post it to the relay's backfill endpoint, so the new device can read
    /// pre-link messages. Best-effort: only text messages are sent, at most <c>RekeyMax</c> are loaded per
    /// chat and only the most recent <c>BackfillMax</c> overall are re-sent.
    /// </summary>
    public async Task BackfillToDeviceAsync(string newDeviceId, CancellationToken ct = default)
    {
        var myUserId = _api.UserId;
        if (string.IsNullOrEmpty(myUserId)) return;
        // Re-keying to this same device would be pointless, so it stops before taking the gate.
        if (newDeviceId == _store.DeviceId()) return;
        var cache = Cache;
        if (cache is null) return;

        await _gate.WaitAsync(ct);
        // Wrap each conversation's history to the new device under one session.
        try
        {
            Bind(myUserId);

            DeviceBundle newDevice;
            try { newDevice = (await _api.GetKeyBundlesAsync(myUserId, ct))?.Devices.FirstOrDefault(d => d.DeviceId == newDeviceId); }
            catch { return; }
            if (newDevice is null) return;

            var todo = new List<ChatMessage>();
            foreach (var conv in cache.LoadConversations()) todo.AddRange(cache.LoadMessages(conv.ConversationId, RekeyMax));
            // Ordering by Id and keeping the tail selects the latest 200 across all chats; with
            // three chats of 150 usable messages each, 450 shrink to 200.
            var usable = todo.Where(Usable).OrderBy(m => m.Id).TakeLast(BackfillMax).ToList();
            if (usable.Count == 0) return;

            var tagged = EncryptHistory(myUserId + ":" + newDeviceId, JsonSerializer.Serialize(newDevice, Json), usable);
            if (tagged.Count == 0) return;
            try { await _api.BackfillKeysAsync(new BackfillRequest(newDeviceId, tagged), ct); } catch { /* best-effort */ }
        }
        catch (Exception) { /* swallow — never wedge the sign-in / device-link path */ }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Re-key on request. Another device that could not read a conversation asked for it: re-encrypt the
    /// readable cached history of that conversation for the asking device and post it to the relay's
    /// rekey-backfill endpoint. Best-effort, like <see cref="BackfillToDeviceAsync"/>: only text messages, at
    /// most <c>RekeyMax</c>.
    /// </summary>
    public async Task RekeyToDeviceAsync(long conversationId, string userId, string deviceId, CancellationToken ct = default)
    {
        var myUserId = _api.UserId;
        if (string.IsNullOrEmpty(myUserId)) return;
        if (userId == myUserId && deviceId == _store.DeviceId()) return;
        var cache = Cache;
        if (cache is null) return;

        await _gate.WaitAsync(ct);
        try
        {
            Bind(myUserId);

            DeviceBundle device;
            try { device = (await _api.GetKeyBundlesAsync(userId, ct))?.Devices.FirstOrDefault(d => d.DeviceId == deviceId); }
            catch { return; }
            if (device is null) return;

            var usable = cache.LoadMessages(conversationId, RekeyMax).Where(Usable).ToList();
            if (usable.Count == 0) return;

            var tagged = EncryptHistory(userId + ":" + deviceId, JsonSerializer.Serialize(device, Json), usable);
            if (tagged.Count == 0) return;
            try { await _api.RekeyBackfillAsync(new RekeyBackfillRequest(userId, deviceId, tagged), ct); } catch { /* best-effort */ }
        }
        catch (Exception) { /* swallow — a re-key is retried when the device asks again */ }
        finally { _gate.Release(); }
    }

    private List<BackfillEnvelope> EncryptHistory(string addr, string bundleJson, List<ChatMessage> msgs)
    {
        var now = NowMs();
        // One session carries every message to the new device; if it cannot be set up, nothing is
        // sent.
        try { _client.EnsureSession(addr, bundleJson, now); }
        catch { return []; }

        var outList = new List<BackfillEnvelope>(msgs.Count);
        foreach (var m in msgs)
        {
            try
            {
                var (type, body) = ParseEnc(_client.Encrypt(addr, m.Body, now));
                outList.Add(new BackfillEnvelope(m.Id, type, body));
            }
            catch { /* skip a single unencryptable message */ }
        }
        // Saved even when some messages were skipped, since each successful encrypt has advanced
        // the session.
        Save();
        return outList;
    }

    /// <summary>
    /// Messages with a photo or a blank body are not re-sent.
    /// </summary>
    private static bool Usable(ChatMessage m) => !string.IsNullOrWhiteSpace(m.Body) && !m.HasPhoto;

    private void Bind(string userId)
    {
        // The same user keeps its loaded client; a different user disposes it and loads that
        // user's state.
        if (_client is not null && _userId == userId) return;

        _client?.Dispose();
        _userId = userId;
        _meta = _store.LoadMeta(userId);

        var state = _store.LoadState(userId);
        if (state is null)
        {
            _client = SignalClient.Create();
            return;
        }
        try { _client = SignalClient.FromState(state); }
        catch { _client = SignalClient.Create(); _meta = new SignalMeta(); }
    }

    private void Save()
    {
        // Nothing is written before Bind has run.
        if (_client is null || _userId is null) return;
        _store.SaveState(_userId, _client.ExportState());
        _store.SaveMeta(_userId, _meta);
    }

    private static double NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static long ToUnixMs(DateTime dt) => new DateTimeOffset(
        dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime())
        .ToUnixTimeMilliseconds();

    private static (int Type, string Ciphertext) ParseEnc(string encJson)
    {
        using var doc = JsonDocument.Parse(encJson);
        var root = doc.RootElement;
        // Expects the encrypt output to hold ciphertextType as an int and ciphertext as a string;
        // any other shape throws to the caller's catch.
        return (root.GetProperty("ciphertextType").GetInt32(), root.GetProperty("ciphertext").GetString());
    }

    public void Dispose() { _client?.Dispose(); _gate.Dispose(); }
}
