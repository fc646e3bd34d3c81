/*
 * Chooses and validates the WebView2 runtime the app uses, and installs the evergreen runtime when
 * none is registered. EvergreenVersion reads the installed version from the registry.
 * BrowserFolder returns null to use that installed runtime when it is at least as new as the
 * bundled fixed version or nothing is bundled; otherwise it checks the bundled FixedRuntime folder
 * by SHA-256 and PE machine type before returning it. EnsureInstalled runs the bundled installer
 * silently after a hash check and maps outcomes to numeric codes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SelbeTo;

internal static class WebViewRuntime
{
    /// <summary>
    /// Must match the bundled FixedRuntime; BrowserFolder compares the evergreen version against
    /// it.
    /// </summary>
    internal const string FixedVersion = "155.0.4283.45";
    /// <summary>
    /// Expected SHA-256 digests in hex, checked by HashMatches against the bundled installer and
    /// the fixed runtime's msedgewebview2.exe.
    /// </summary>
    internal const string InstallerHash =
        "2a6add76c37bfa872eb8c2b22d45b3216b8e2a1f193e0774006340ff62ac5fa0";
    internal const string FixedExecutableHash =
        "46b3c6ac9169416cc2ee76b23ee3d9db0eb8daefb914b1d9cc0f5d2387b033ac";
    internal const string OfficialDownload = "https://go.microsoft.com/fwlink/?linkid=2124701";
    /// <summary>
    /// EvergreenVersion reads the "pv" value under this key.
    /// </summary>
    private const string RegistryPath =
        @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    internal static bool ValidVersion(string value) =>
        Version.TryParse(value, out var parsed) && parsed > new Version(0, 0, 0, 0);

    /// <summary>
    /// Tries all four combinations of per-user and per-machine hives in 32- and 64-bit views and
    /// returns the highest valid version, or null; hives that deny access are skipped.
    /// </summary>
    internal static Version EvergreenVersion()
    {
        Version best = null;
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(RegistryPath);
            var value = key?.GetValue("pv") as string;
            if (value != null && ValidVersion(value))
            {
                var parsed = Version.Parse(value);
                if (best is null || parsed > best) best = parsed;
            }
        }
        catch (SecurityException) { }
        catch (UnauthorizedAccessException) { }
        return best;
    }

    internal static bool HashMatches(string path, string expected)
    {
        // Missing files and reparse points count as a mismatch instead of throwing.
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
        using var stream = File.OpenRead(path);
        // FromHexString accepts upper or lower case, so the uppercase hash built in Tests also
        // matches.
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(expected));
    }

    /// <summary>
    /// Checks the DOS "MZ" signature, follows the header pointer stored at 0x3C, and requires the
    /// PE signature followed by machine type 0x8664 (x64).
    /// </summary>
    internal static bool IsX64Executable(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return false;
        stream.Position = 0x3C;
        var offset = reader.ReadInt32();
        // The pointer must lie past the 64-byte DOS header and leave 6 bytes for the 4-byte
        // signature and the 2-byte machine field.
        if (offset < 0x40 || offset > stream.Length - 6) return false;
        stream.Position = offset;
        return reader.ReadUInt32() == 0x00004550 && reader.ReadUInt16() == 0x8664;
    }

    internal static string BrowserFolder()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new InvalidOperationException("This release requires Windows x64. / يتطلب هذا الإصدار نظام Windows x64.");
        var folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "FixedRuntime"));
        var executable = Path.Combine(folder, "msedgewebview2.exe");
        var evergreen = EvergreenVersion();
        if (evergreen is not null && (!Directory.Exists(folder) || evergreen >= Version.Parse(FixedVersion)))
            return null;
        // With neither a bundled folder nor an installed runtime there is nothing to run, so it
        // throws.
        if (!Directory.Exists(folder))
        {
            if (evergreen is not null) return null;
            throw new InvalidOperationException("WebView2 is missing. Run the supplied installer to repair it. / شغّل المثبّت المرفق لإصلاح WebView2.");
        }
        // Network-share paths are refused, and the executable must match the pinned hash and be an
        // x64 PE image.
        if (folder.StartsWith(@"\\", StringComparison.Ordinal) ||
            !HashMatches(executable, FixedExecutableHash) || !IsX64Executable(executable))
            throw new InvalidOperationException("The bundled WebView2 runtime is incomplete or altered. Extract the portable package again. / أعد استخراج الحزمة المحمولة لإصلاح ملفات WebView2.");
        // On builds below 22000, runs icacls once per SID to grant the two app-package SIDs
        // read-and-execute, inherited by subfolders and files. A failed start, a run longer than
        // 15 seconds or a non-zero exit throws.
        if (Environment.OSVersion.Version.Build < 22000)
            foreach (var sid in new[] { "*S-1-15-2-2:(OI)(CI)(RX)", "*S-1-15-2-1:(OI)(CI)(RX)" })
            using (var process = new System.Diagnostics.Process
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "icacls.exe"))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                }
            })
            {
                process.StartInfo.ArgumentList.Add(folder);
                process.StartInfo.ArgumentList.Add("/grant");
                process.StartInfo.ArgumentList.Add(sid);
                if (!process.Start()) throw new InvalidOperationException("Runtime permissions could not be prepared.");
                if (!process.WaitForExit(15000) || process.ExitCode != 0)
                    throw new InvalidOperationException("Move the portable folder to a writable local folder and retry. / انقل النسخة المحمولة إلى مجلد محلي قابل للكتابة وأعد المحاولة.");
            }
        return folder;
    }

    /// <summary>
    /// Returns 0 when a runtime is registered, before or after installing. Otherwise it returns
    /// 1633 for a non-x64 process, 13 when the installer is missing or its hash differs, 1460 after
    /// a 180-second timeout, a Win32 error code when the launch fails, and 1603 for any other
    /// failure.
    /// </summary>
    internal static int EnsureInstalled()
    {
        try
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64) return 1633;
            if (EvergreenVersion() is not null) return 0;
            var installer = Path.Combine(AppContext.BaseDirectory, "prerequisites", "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
            if (!HashMatches(installer, InstallerHash)) return 13;
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = installer,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                ArgumentList = { "/silent", "/install" }
            });
            if (process == null) return 1603;
            if (!process.WaitForExit(180000)) return 1460;
            if (EvergreenVersion() is not null) return 0;
            // Success is judged from the registry, not the exit code: a zero exit with no
            // registered runtime still returns 1603, and a non-zero exit is passed through.
            return process.ExitCode == 0 ? 1603 : process.ExitCode;
        }
        catch (Win32Exception error) { return error.NativeErrorCode; }
        catch { return 1603; }
    }

    /// <summary>
    /// Hashes a temp file, then appends text so the same hash must fail; the file is shorter than
    /// 64 bytes, so IsX64Executable returns false.
    /// </summary>
    internal static void Tests(Action<string, bool> check)
    {
        check("Runtime rejects empty or zero installed version", !ValidVersion(null) && !ValidVersion("") && !ValidVersion("0.0.0.0"));
        check("Runtime accepts actual stable version", ValidVersion(FixedVersion));
        check("Runtime rejects decorated/invalid version", !ValidVersion("155.0.0.0 beta") && !ValidVersion("../155"));
        var synthetic = Path.Combine(Path.GetTempPath(), "seldavan-runtime-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(synthetic, "synthetic package");
            var syntheticHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(synthetic)));
            check("Runtime package verifier accepts exact bytes", HashMatches(synthetic, syntheticHash));
            File.AppendAllText(synthetic, "changed");
            check("Runtime package verifier rejects tampered bytes", !HashMatches(synthetic, syntheticHash));
            check("Runtime rejects non-PE architecture", !IsX64Executable(synthetic));
        }
        finally { File.Delete(synthetic); }
    }
}
