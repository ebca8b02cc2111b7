using System;
using System.IO;
using System.Text.Json;

namespace CyriLix.Client.Signal;

/// <summary>
/// Minimal per-user state persistence for Signal. All writers are atomic
/// (write-temp + rename) because Windows hates half-written files and the client
/// can crash mid-write on relaunch.
///
/// Files:
///   {LocalAppData}/CyriLix/signal/{userId}/state.bin  — opaque libsignal state blob
///   {LocalAppData}/CyriLix/signal/{userId}/meta.json  — registered flag + key ids
/// </summary>
public sealed class SignalStore
{
    private readonly string _root;

    public SignalStore()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _root = Path.Combine(dir, "CyriLix", "signal");
        // Created up front so DeviceId can write device.id before any user directory exists.
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Returns a stable Welbevio-managed device id (a random GUID string).
    /// A change invalidates all inbound sessions, so this is scoped per install.
    /// </summary>
    public string DeviceId()
    {
        // Lives at the root and not per user, so every account on this install shares one device
        // id.
        var p = Path.Combine(_root, "device.id");
        if (File.Exists(p))
        {
            var existing = File.ReadAllText(p).Trim();
            // An empty or whitespace-only file counts as missing and is replaced by a new id.
            if (!string.IsNullOrEmpty(existing)) return existing;
        }
        var fresh = Guid.NewGuid().ToString();
        AtomicWriteAllText(p, fresh);
        return fresh;
    }

    public byte[]? LoadState(string userId)
    {
        var p = StatePath(userId);
        // Null means no saved identity; the caller then creates a fresh client.
        return File.Exists(p) ? File.ReadAllBytes(p) : null;
    }

    public void SaveState(string userId, byte[] state) => AtomicWriteAllBytes(StatePath(userId), state);

    public SignalMeta LoadMeta(string userId)
    {
        var p = MetaPath(userId);
        if (File.Exists(p))
        {
            // A corrupt or literal-null meta file falls back to defaults, which read as
            // unregistered with counters at 1.
            try { return JsonSerializer.Deserialize<SignalMeta>(File.ReadAllText(p)) ?? new SignalMeta(); }
            catch { /* fall through to defaults */ }
        }
        return new SignalMeta();
    }

    public void SaveMeta(string userId, SignalMeta meta)
        => AtomicWriteAllText(MetaPath(userId), JsonSerializer.Serialize(meta));

    private string UserDir(string userId)
    {
        // Two user ids that differ only in invalid characters map to the same directory, e.g.
        // "a/b" and "a:b" both become "a_b".
        var safe = Sanitize(userId);
        var d = Path.Combine(_root, safe);
        // Called on every path lookup, so even a read creates the user directory.
        Directory.CreateDirectory(d);
        return d;
    }
    private string StatePath(string userId) => Path.Combine(UserDir(userId), "state.bin");
    private string MetaPath(string userId) => Path.Combine(UserDir(userId), "meta.json");

    private static string Sanitize(string s)
    {
        var inv = Path.GetInvalidFileNameChars();
        foreach (var c in inv) s = s.Replace(c, '_');
        return s;
    }

    private static void AtomicWriteAllBytes(string path, byte[] bytes)
    {
        // One fixed temp name means two concurrent writers to the same path would overwrite each
        // other's temp file.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // With overwrite, a crash leaves either the old file or the new one, never half of the new
        // one.
        File.Move(tmp, path, overwrite: true);
    }

    private static void AtomicWriteAllText(string path, string text)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>
/// Lightweight metadata tracking registration state + key id counters.
/// The client reads this to decide whether to call Register() on a fresh identity.
/// </summary>
public sealed class SignalMeta
{
    public bool Registered { get; set; }
    /// <summary>
    /// Ids start at 1, so a fresh meta never hands out id 0.
    /// </summary>
    public uint NextSignedPreKeyId { get; set; } = 1;
    public uint NextKyberPreKeyId { get; set; } = 1;
    public uint NextOneTimeId { get; set; } = 1;
}
