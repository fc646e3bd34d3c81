/*
 * Works out where exported files are saved and under what name, and writes them without replacing
 * existing files. DirectoryFor picks a root from the location setting and adds an optional day
 * folder. Name builds the file name from the project name and the date. WriteUnique tries numbered
 * variants of the name until a write succeeds.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Mustamsakati;

internal static class ExportPaths
{
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);

    internal static string Downloads()
    {
        var downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        var pointer = nint.Zero;
        try
        {
            // A zero result means the shell returned a path. The pointer is freed in the finally
            // block whenever it is set, and if the call fails the Downloads folder under the user
            // profile is used instead.
            if (SHGetKnownFolderPath(ref downloads, 0, 0, out pointer) == 0)
                return Marshal.PtrToStringUni(pointer)!;
        }
        finally
        {
            if (pointer != 0)
                Marshal.FreeCoTaskMem(pointer);
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    internal static string DirectoryFor(ExportSettings preferences, DateTime date)
    {
        // A custom location needs a fully qualified saveDirectory, or it throws; any unknown
        // location falls back to the documents folder.
        var root = preferences.location switch
        {
            "custom" when Path.IsPathFullyQualified(preferences.saveDirectory) => preferences.saveDirectory,
            "custom" => throw new InvalidOperationException("choose_save_folder_first"),
            "desktop" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mustamsakati", "Images"),
            "downloads" => Path.Combine(Downloads(), "Mustamsakati", "Images"),
            _ => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Mustamsakati", "Images")
        };
        // Day folders use invariant dd-MM-yyyy names, so the folder name does not depend on the
        // user's culture.
        return preferences.dayFolders
            ? Path.Combine(root, date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture))
            : root;
    }

    internal static string Name(string requested, string? projectName, DateTime date)
    {
        // Without a project name, the sanitized requested name is used as it is; otherwise only
        // its extension is kept.
        var safeName = MainWindow.SafeName(requested);
        if (string.IsNullOrWhiteSpace(projectName))
            return safeName;

        // Control characters and characters that Windows forbids in file names become underscores,
        // so Report: Q1 becomes Report_ Q1. Surrounding spaces and trailing dots are then removed.
        var prefix = Regex.Replace(projectName, "[\\x00-\\x1f<>:\"/\\\\|?*]", "_").Trim().TrimEnd('.');
        if (prefix.Length > 100)
            prefix = prefix[..100].TrimEnd('.', ' ');
        if (prefix.Length == 0)
            prefix = "Mustamsakati";
        // Reserved device names get an underscore in front, so con or com1.x become _con and
        // _com1.x.
        if (Regex.IsMatch(prefix, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase))
            prefix = "_" + prefix;
        // The result takes the form Report_ Q1 (yyyy-MM-dd) followed by the extension of the
        // requested name.
        return prefix + " (" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")" +
               Path.GetExtension(safeName);
    }

    internal static async Task<string> WriteUnique(string directory, string name, byte[] bytes)
    {
        Directory.CreateDirectory(directory);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        // Attempt 1 uses the name as given, and later attempts add a number, e.g. scan.jpg, then
        // scan (2).jpg, up to scan (9999).jpg.
        for (var index = 1; index < 10_000; index += 1)
        {
            var candidate = Path.Combine(directory,
                index == 1 ? name : stem + " (" + index + ")" + extension);
            try
            {
                // An IOException is skipped only when a file exists at the candidate path; any
                // other failure goes to the caller.
                await ProjectFiles.WriteAtomic(candidate, bytes);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate))
            {
            }
        }
        throw new IOException("too_many_files_with_same_name");
    }
}
