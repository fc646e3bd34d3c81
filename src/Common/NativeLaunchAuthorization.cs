/*
 * Hands a short-lived PKCE launch request from one process to another through a one-use file
 * encrypted with DPAPI for the current user. Write validates the request JSON and rebuilds a
 * payload with only the four expected fields. It encrypts the payload with fixed entropy, stores
 * it under a random 32-hex nonce name in a per-user local folder and returns the nonce. Take
 * checks the nonce format, renames the file to a unique claimed name, decrypts it, revalidates
 * expiry and deletes the claimed file in a finally block. Remove discards an unclaimed file, and
 * Tests exercises the round trip in a temp folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelbeTo;

internal static class NativeLaunchAuthorization
{
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; the same bytes must be used on both
    /// sides or Unprotect fails.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SeldaVan.NativeLaunch.PKCE.v1");

    private static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SeldaVan", "NativeLaunch");

    /// <summary>
    /// Accepts an object only if all of these hold: client_id matches, request_code is exactly 64
    /// lowercase hex characters, code_verifier is 43 to 128 URL-safe characters, and expires_at is
    /// after now and at most 121000 ms ahead. Missing properties or wrong kinds throw inside the
    /// try and yield false. Example: with now = 1000, expires_at 1000 fails, 122000 passes and
    /// 122001 fails.
    /// </summary>
    internal static bool Valid(JsonElement value, long now)
    {
        try
        {
            var expires = value.GetProperty("expires_at").GetInt64();
            return value.ValueKind == JsonValueKind.Object &&
                value.GetProperty("client_id").GetString() == "mustamsakati-windows" &&
                Regex.IsMatch(value.GetProperty("request_code").GetString() ?? "", "\\A[a-f0-9]{64}\\z") &&
                Regex.IsMatch(value.GetProperty("code_verifier").GetString() ?? "", "\\A[A-Za-z0-9_-]{43,128}\\z") &&
                expires > now && expires <= now + 121000;
        }
        catch { return false; }
    }

    internal static string Write(JsonElement value, string testDirectory = null)
    {
        if (!Valid(value, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            throw new InvalidOperationException("invalid_launch_authorization");
        var dir = testDirectory ?? DirectoryPath;
        Directory.CreateDirectory(dir);
        // Refuses to write when the handoff directory itself is a symbolic link or junction.
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("linked_handoff_directory");
        // Re-serializes only the four known fields, so any extra input properties are dropped and
        // client_id is fixed.
        var payload = JsonSerializer.Serialize(new
        {
            client_id = "mustamsakati-windows",
            request_code = value.GetProperty("request_code").GetString(),
            code_verifier = value.GetProperty("code_verifier").GetString(),
            expires_at = value.GetProperty("expires_at").GetInt64(),
        });
        // The "N" format yields 32 lowercase hex digits, exactly the shape Take and Remove
        // require.
        var nonce = Guid.NewGuid().ToString("N");
        var path = Path.Combine(dir, nonce + ".dpapi");
        var protectedBytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(payload), Entropy, DataProtectionScope.CurrentUser);
        // CreateNew fails instead of overwriting an existing file, FileShare.None blocks other
        // openers during the write, and Flush(true) pushes the bytes to disk before the nonce is
        // returned.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(protectedBytes, 0, protectedBytes.Length);
        stream.Flush(true);
        return nonce;
    }

    internal static string Take(string nonce, string testDirectory = null)
    {
        // The strict 32-hex pattern keeps separators and dots out of the file name, so a nonce
        // like ../escape throws instead of reaching outside dir.
        if (!Regex.IsMatch(nonce, "\\A[a-f0-9]{32}\\z")) throw new InvalidOperationException("invalid_launch_authorization");
        var dir = testDirectory ?? DirectoryPath;
        var path = Path.Combine(dir, nonce + ".dpapi");
        // A missing file means it was already taken, removed or never written; this is reported as
        // null rather than an error.
        if (!File.Exists(path)) return null;
        // Reparse points on the directory or file, and files larger than 16384 bytes, are rejected
        // before anything is read.
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0 ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 16384)
            throw new InvalidOperationException("invalid_launch_authorization");
        // Renaming to a unique .used- name claims the file; when two callers race, the loser's
        // Move throws FileNotFoundException and returns null, so a handoff is read at most once.
        var claimed = path + ".used-" + Guid.NewGuid().ToString("N");
        try { File.Move(path, claimed); }
        catch (FileNotFoundException) { return null; }
        try
        {
            // Unprotect throws if another user or other entropy produced the bytes; the finally
            // still deletes the claimed file.
            var payload = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(claimed), Entropy, DataProtectionScope.CurrentUser));
            using var document = JsonDocument.Parse(payload);
            // Expiry is checked again at read time, so a file taken after expires_at throws even
            // though Write accepted it.
            if (!Valid(document.RootElement, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
                throw new InvalidOperationException("expired_launch_authorization");
            return payload;
        }
        finally { File.Delete(claimed); }
    }

    /// <summary>
    /// Invalid nonces are ignored silently, and this always targets the real per-user folder, never
    /// a test directory.
    /// </summary>
    internal static void Remove(string nonce)
    {
        if (Regex.IsMatch(nonce, "\\A[a-f0-9]{32}\\z")) File.Delete(Path.Combine(DirectoryPath, nonce + ".dpapi"));
    }

    /// <summary>
    /// Sets expires_at 110000 ms ahead. Checking at now+111000 is past expiry, and checking at
    /// now-12000 puts expiry 122000 ms out, beyond the 121000 limit.
    /// </summary>
    internal static void Tests(Action<string, bool> check)
    {
        var dir = Path.Combine(Path.GetTempPath(), "seldavan-launch-auth-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var request = JsonSerializer.SerializeToElement(new
            {
                client_id = "mustamsakati-windows",
                request_code = new string('a', 64),
                code_verifier = new string('b', 64),
                expires_at = now + 110000,
            });
            check("Launcher accepts bounded PKCE request", Valid(request, now));
            check("Launcher rejects expired PKCE request", !Valid(request, now + 111000));
            check("Launcher rejects excessively future PKCE request", !Valid(request, now - 12000));
            var nonce = Write(request, dir);
            // Scans the raw file bytes to confirm the verifier text does not appear unencrypted.
            check("Launcher handoff stores no plaintext verifier", !System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, nonce + ".dpapi"))).Contains(new string('b', 64)));
            var loaded = Take(nonce, dir);
            check("Native client receives exact protected PKCE request", loaded != null && loaded.Contains(new string('b', 64)));
            // The first Take claimed and deleted the file, so a second Take with the same nonce
            // finds nothing.
            check("Native launch handoff is one use", Take(nonce, dir) == null);
            var rejected = false;
            try { Take("../escape", dir); }
            catch (InvalidOperationException) { rejected = true; }
            check("Native launch handoff rejects traversal", rejected);
        }
        finally { Directory.Delete(dir, false); }
    }
}
