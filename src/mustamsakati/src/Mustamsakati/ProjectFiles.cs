/*
 * Writes a file through a uniquely named temporary file moved into place, and reads a project's
 * text after checking its extension and size.
 */
using System.IO;

namespace Mustamsakati;

internal static class ProjectFiles
{
    internal static async Task WriteAtomic(string path, byte[] bytes, CancellationToken cancellation = default, bool overwrite = false)
    {
        // A new GUID per call keeps concurrent writes to the same path from sharing a temp file;
        // CreateNew fails rather than reuse one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                await stream.WriteAsync(bytes, 0, bytes.Length, cancellation).ConfigureAwait(false);
                stream.Flush(true);
            }
            // Without overwrite, the move throws if path already exists.
            if (overwrite) File.Move(temp, path, true);
            else File.Move(temp, path);
        }
        finally
        {
            // On success the temp has already moved and this does nothing; after a failed write,
            // cancellation or refused move it removes the leftover.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    internal static async Task<string?> ReadProject(string path)
    {
        var extension = Path.GetExtension(MainWindow.SafeName(path)).ToLowerInvariant();
        if (extension is not (".mtm" or ".mustamsakati" or ".mskp" or ".mskvault" or ".json"))
            throw new InvalidOperationException("unsupported_file_type");
        // 134,217,728 bytes is 128 MiB; a larger file is refused before any of it is read.
        if (new FileInfo(path).Length > 134_217_728) throw new InvalidOperationException("file_too_large");
        return await File.ReadAllTextAsync(path);
    }
}
