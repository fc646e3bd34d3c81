/*
 * Stores one opted-in sign-in as a generic Windows credential and keeps only its target name in
 * SecureStore under "remembered-target". Set always removes whatever credential that key pointed
 * to before it may write a new one, and Read follows the same key back to the credential. Both act
 * only on targets that start with Prefix, so a store value outside that namespace is never read or
 * deleted.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Mustamsakati;

internal static class CredentialVault {
    private const string Prefix = "SeldaVan.Mustamsakati/Remembered/";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential value, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr value);

    internal static object? Read(SecureStore store) {
        var target = store.Get("remembered-target");
        if (target is null || !target.StartsWith(Prefix, StringComparison.Ordinal)
            || !CredRead(target, 1, 0, out var pointer)) {
            return null;
        }
        try {
            // CredRead allocates the native structure, so it is copied here and released by
            // CredFree in finally even if copying throws. The blob holds UTF-16 bytes, so its size
            // is halved to get the character count: a 12-byte blob gives a 6-character password.
            var value = Marshal.PtrToStructure<Credential>(pointer);
            return new {
                identifier = value.UserName,
                password = Marshal.PtrToStringUni(value.CredentialBlob, (int)value.CredentialBlobSize / 2)
            };
        } finally {
            CredFree(pointer);
        }
    }

    internal static void Set(SecureStore store, bool enabled,
        string identifier = "", string password = "") {
        // The earlier credential is deleted and the store key cleared before any validation, so a
        // call that then throws for bad input still leaves nothing remembered.
        var oldTarget = store.Get("remembered-target");
        if (oldTarget is not null && oldTarget.StartsWith(Prefix, StringComparison.Ordinal)) {
            CredDelete(oldTarget, 1, 0);
        }
        store.Set("remembered-target", null);
        if (!enabled) {
            return;
        }
        identifier = identifier.Trim();
        // Limits apply after trimming: the identifier must have 1 to 254 characters and the
        // password 1 to 1200 UTF-16 characters.
        if (identifier is { Length: < 1 or > 254 } || password is { Length: < 1 or > 1200 }) {
            throw new InvalidOperationException("invalid_remembered_credentials");
        }
        // The target is Prefix plus 64 lowercase hex digits of SHA-256 over the lowercased
        // identifier, so "User@x" and "user@x" share one target, and the identifier itself does
        // not appear in the name; UserName keeps the trimmed original casing.
        var target = Prefix + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(identifier.ToLowerInvariant())));
        var passwordBytes = Encoding.Unicode.GetBytes(password);
        var pointer = Marshal.AllocCoTaskMem(passwordBytes.Length);
        try {
            Marshal.Copy(passwordBytes, 0, pointer, passwordBytes.Length);
            // Type 1 is a generic credential, and Persist 2 keeps it for this user across logon
            // sessions on this machine.
            var value = new Credential {
                Type = 1,
                TargetName = target,
                UserName = identifier,
                Comment = "Mustamsakati opted-in sign-in",
                CredentialBlobSize = (uint)passwordBytes.Length,
                CredentialBlob = pointer,
                Persist = 2,
                TargetAlias = ""
            };
            if (!CredWrite(ref value, 0)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            store.Set("remembered-target", target);
        } finally {
            // The unmanaged copy and the managed bytes are both zeroed before release, whether or
            // not the write succeeded; the store is pointed at the new target only after CredWrite
            // returned true.
            for (var index = 0; index < passwordBytes.Length; index++) {
                Marshal.WriteByte(pointer, index, 0);
            }
            Marshal.FreeCoTaskMem(pointer);
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }
}
