/*
 * Immutable records for device key bundles, encrypted send requests and their results, and
 * backfill of ciphertexts for existing message ids, optionally addressed to another user.
 */
using System.Text.Json.Serialization;

namespace CyriLix.Client;

/// <summary>
/// PreKeyId and PreKey are nullable, so a bundle may arrive without them.
/// </summary>
public sealed record DeviceBundle(string DeviceId, int RegistrationId,
    string IdentityKey, int SignedPreKeyId, string SignedPreKeyPublic, string SignedPreKeySignature,
    int KyberPreKeyId, string KyberPreKeyPublic, string KyberPreKeySignature,
    int? PreKeyId, string? PreKey);

public sealed record UserBundles(string UserId, IReadOnlyList<DeviceBundle> Devices);
public sealed record SendEncryptedRequest(string SenderDeviceId, IReadOnlyList<EncryptedEnvelope> Envelopes);
public sealed record SendResult(long Id, DateTime SentAt);
/// <summary>
/// MessageId ties the ciphertext to an already sent message.
/// </summary>
public sealed record BackfillEnvelope(long MessageId, int CiphertextType, string Ciphertext);
public sealed record BackfillRequest(string RecipientDeviceId, IReadOnlyList<BackfillEnvelope> Envelopes);
/// <summary>
/// Unlike BackfillRequest, this also names the recipient user.
/// </summary>
public sealed record RekeyBackfillRequest(
    string RecipientUserId, string RecipientDeviceId,
    IReadOnlyList<BackfillEnvelope> Envelopes);
