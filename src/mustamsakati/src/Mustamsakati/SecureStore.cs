/*
 * Stores each string value in its own file under one directory, encrypted by DPAPI for the current
 * Windows user with a fixed entropy; Set writes, Get reads back, and Set with null deletes the
 * file.
 */
using System.Security.Cryptography;
using System.Text;

namespace Mustamsakati;

internal sealed class SecureStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SeldaVan.Mustamsakati.SecureStore.v1");
    private readonly string directory;

    public SecureStore(string directory) => this.directory = directory;

    /// <summary>
    /// Lowercase hex SHA-256 of the key's UTF-8 bytes, so every key maps to a 64-character file
    /// name with no path characters.
    /// </summary>
    private string PathFor(string key) =>
        Path.Combine(directory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".dpapi");

    public string? Get(string key)
    {
        var file = PathFor(key);
        return File.Exists(file)
            ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser))
            : null;
    }

    public void Set(string key, string? value)
    {
        var file = PathFor(key);
        if (value is null)
        {
            if (File.Exists(file)) File.Delete(file);
            return;
        }
        Directory.CreateDirectory(directory);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        ProjectFiles.WriteAtomic(file, protectedBytes, default, true).GetAwaiter().GetResult();
    }
}
