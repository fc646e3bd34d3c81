/*
 * Derives a device identifier as the lowercase hex SHA-256 of a fixed scope string and the Windows
 * MachineGuid, so the raw GUID itself is never returned.
 */
using System.Security.Cryptography;
using System.Text;

namespace Mustamsakati;

internal static class DeviceIdentity {
    private const string Scope = "SeldaVan.Mustamsakati.device.v1";

    internal static string Derive(string value) {
        if (!Guid.TryParse(value, out var guid)) {
            throw new InvalidOperationException("device_key_unavailable");
        }
        // Formatting the parsed GUID as "D" makes it lowercase with hyphens and no braces, so
        // "{ABC…}" and "abc…" hash the same.
        return Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(Scope + "\0" + guid.ToString("D"))));
    }

    internal static string Get() {
        try {
            using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            // A missing key or a non-string value becomes "", which fails to parse and throws
            // device_key_unavailable. The registry is read through the 64-bit view regardless of
            // process bitness.
            return Derive(key?.GetValue("MachineGuid") as string ?? "");
        } catch (Exception ex) when (ex is not InvalidOperationException) {
            throw new InvalidOperationException("device_key_unavailable");
        }
    }
}
