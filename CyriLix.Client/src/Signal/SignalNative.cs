/*
 * Declares the native entry points SignalClient calls and the pointer-plus-length Buf they
 * exchange. Client handles come from signal_client_new or signal_client_from_state and go back
 * through signal_client_free. SignalClient copies each non-null Buf it receives, whether result or
 * error, and hands it to signal_buf_free.
 */
using System;
using System.Runtime.InteropServices;

namespace CyriLix.Client.Signal;

internal static class SignalNative
{
    // This is the libsignal FFI.
    private const string Dll = "cyrilix_signal_wasm";

    // Buf is repr(C): { uint8_t* ptr; size_t len }
    // SignalClient ownership lives in C#. SignalStore.cs handles persistence.
    [StructLayout(LayoutKind.Sequential)]
    internal struct Buf
    {
        /// <summary>
        /// A zero pointer marks an absent buffer, which SignalClient turns into a null result or
        /// into no error.
        /// </summary>
        public nint Ptr;
        /// <summary>
        /// Unsigned pointer-sized integer, matching the size_t length field.
        /// </summary>
        public nuint Len;
    }

    [DllImport(Dll)] internal static extern nint signal_client_new();
    [DllImport(Dll)] internal static extern void signal_client_free(nint client);
    [DllImport(Dll)] internal static extern nint signal_client_from_state(
        byte[] state, nuint stateLen, out Buf err);
    [DllImport(Dll)] internal static extern uint signal_registration_id(nint client);

    [DllImport(Dll)] internal static extern Buf signal_export_state(nint client, out Buf err);

    /// <summary>
    /// Each byte array travels with its own length argument; SignalClient passes the array's Length
    /// there.
    /// </summary>
    [DllImport(Dll)] internal static extern Buf signal_register(
        nint client, byte[] deviceId, nuint deviceIdLen,
        uint signedPreKeyId, uint kyberPreKeyId, uint oneTimeStartId, uint oneTimeCount,
        double nowMs, out Buf err);

    [DllImport(Dll)] internal static extern Buf signal_generate_one_time_pre_keys(
        nint client, uint startId, uint count, out Buf err);

    [DllImport(Dll)] internal static extern Buf signal_ensure_session(
        nint client, byte[] addr, nuint addrLen, byte[] bundle, nuint bundleLen, double nowMs, out Buf err);

    [DllImport(Dll)] internal static extern Buf signal_encrypt(
        nint client, byte[] addr, nuint addrLen, byte[] plaintext, nuint plaintextLen, double nowMs, out Buf err);

    [DllImport(Dll)] internal static extern Buf signal_decrypt(
        nint client, byte[] addr, nuint addrLen, byte ciphertextType, byte[] ciphertext, nuint ciphertextLen, out Buf err);

    [DllImport(Dll)] internal static extern void signal_buf_free(Buf buf);
}
