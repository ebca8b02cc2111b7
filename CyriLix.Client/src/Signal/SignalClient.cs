/*
 * Owns one native client handle and exposes its operations as managed calls: strings are encoded
 * to UTF-8 byte arrays, each native call runs under a single lock after a disposed check, and
 * every result and error buffer the native side returns is copied into managed memory and released
 * with signal_buf_free. A non-null error buffer becomes a SignalException carrying its text before
 * any result is read. ExportState produces a byte blob that FromState turns back into a new
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CyriLix.Client.Signal;

/// <summary>
/// High-level wrapper around the cyrilix-signal-wasm C ABI.
/// Mirror of the Rust `wasm::SignalClient`. Calls are serialized with a lock.
/// </summary>
public sealed class SignalClient : IDisposable
{
    /// <summary>
    /// Zero means freed; Dispose sets it and ThrowIfDisposed checks it, so any call after Dispose
    /// throws ObjectDisposedException.
    /// </summary>
    private nint _handle;
    /// <summary>
    /// Guards _handle and every native call, so only one call reaches the native client at a time
    /// and Dispose cannot free the handle mid-call.
    /// </summary>
    private readonly object _lock = new();

    private SignalClient(nint handle) { _handle = handle; }

    public static SignalClient Create()
    {
        var h = SignalNative.signal_client_new();
        if (h == IntPtr.Zero) throw new SignalException("signal_client_new returned null");
        return new SignalClient(h);
    }

    public static SignalClient FromState(byte[] state)
    {
        // The error buffer is checked first, so a native error message wins over the generic
        // null-handle exception below.
        var h = SignalNative.signal_client_from_state(state, (nuint)state.Length, out var err);
        ThrowIfErr(err);
        if (h == IntPtr.Zero) throw new SignalException("signal_client_from_state returned null");
        return new SignalClient(h);
    }

    public uint RegistrationId
    {
        get { lock (_lock) { ThrowIfDisposed(); return SignalNative.signal_registration_id(_handle); } }
    }

    public byte[] ExportState()
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            var r = SignalNative.signal_export_state(_handle, out var err);
            ThrowIfErr(err);
            // A zero result pointer from native yields an empty array here rather than null.
            return Take(r) ?? Array.Empty<byte>();
        }
    }

    /// <param name="deviceId">Welbevio-side device id. Must be stable
    /// across restarts in the same install; a new id forces a brand-new Signal identity and breaks inbound sessions.</param>
    public string Register(string deviceId, uint signedPreKeyId, uint kyberPreKeyId,
        uint oneTimeStartId, uint oneTimeCount, double nowMs)
    {
        // Encoding happens outside the lock; only the native call itself is serialized.
        var devId = Encoding.UTF8.GetBytes(deviceId);
        lock (_lock)
        {
            ThrowIfDisposed();
            var r = SignalNative.signal_register(_handle, devId, (nuint)devId.Length, signedPreKeyId,
                kyberPreKeyId, oneTimeStartId, oneTimeCount, nowMs, out var err);
            ThrowIfErr(err);
            // Only a zero result pointer throws; a non-null buffer of length zero gives an empty
            // string.
            return TakeStr(r) ?? throw new SignalException("register: empty result");
        }
    }

    public string GenerateOneTimePreKeys(uint startId, uint count)
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            var r = SignalNative.signal_generate_one_time_pre_keys(_handle, startId, count, out var err);
            ThrowIfErr(err);
            return TakeStr(r) ?? throw new SignalException("generateOneTimePreKeys: empty result");
        }
    }

    public void EnsureSession(string addr, string deviceBundleJson, double nowMs)
    {
        var a = Encoding.UTF8.GetBytes(addr);
        var b = Encoding.UTF8.GetBytes(deviceBundleJson);
        lock (_lock)
        {
            ThrowIfDisposed();
            var r = SignalNative.signal_ensure_session(_handle, a, (nuint)a.Length, b, (nuint)b.Length, nowMs, out var err);
            ThrowIfErr(err);
            // The result is taken only so its native buffer gets freed; its content is discarded.
            Take(r); // empty Buf on success
        }
    }

    public string Encrypt(string addr, string plaintext, double nowMs)
    {
        var a = Encoding.UTF8.GetBytes(addr);
        var p = Encoding.UTF8.GetBytes(plaintext);
        lock (_lock)
        {
            ThrowIfDisposed();
            var r = SignalNative.signal_encrypt(_handle, a, (nuint)a.Length, p, (nuint)p.Length, nowMs, out var err);
            ThrowIfErr(err);
            return TakeStr(r) ?? throw new SignalException("encrypt: empty result");
        }
    }

    public string Decrypt(string addr, byte ciphertextType, string ciphertextB64)
    {
        var a = Encoding.UTF8.GetBytes(addr);
        var c = Encoding.UTF8.GetBytes(ciphertextB64);
        lock (_lock)
        {
            ThrowIfDisposed();
            var r = SignalNative.signal_decrypt(_handle, a, (nuint)a.Length, ciphertextType, c, (nuint)c.Length, out var err);
            ThrowIfErr(err);
            return TakeStr(r) ?? throw new SignalException("decrypt: empty result");
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Makes Dispose idempotent: a second call finds zero and does nothing.
            if (_handle != IntPtr.Zero)
            {
                SignalNative.signal_client_free(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    private void ThrowIfDisposed()
    {
        if (_handle == IntPtr.Zero) throw new ObjectDisposedException(nameof(SignalClient));
    }

    private static byte[]? Take(SignalNative.Buf b)
    {
        // A zero pointer means no buffer, so nothing is freed and null is returned.
        if (b.Ptr == IntPtr.Zero) return null;
        var n = (int)b.Len;
        var arr = new byte[n];
        // For example, Len 5 gives a 5-byte array filled from Ptr; Len 0 skips the copy, but the
        // buffer is still freed below.
        if (n > 0) Marshal.Copy(b.Ptr, arr, 0, n);
        SignalNative.signal_buf_free(b);
        return arr;
    }

    private static string? TakeStr(SignalNative.Buf b)
    {
        var arr = Take(b);
        return arr == null ? null : Encoding.UTF8.GetString(arr);
    }

    private static void ThrowIfErr(SignalNative.Buf err)
    {
        // Error buffers follow the same ownership as results: a non-null one is read as UTF-8
        // text, freed, and then thrown.
        var msg = TakeStr(err);
        if (msg != null) throw new SignalException(msg);
    }
}
