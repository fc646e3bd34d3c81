/*
 * Stores export settings per scope as small JSON files under the data directory. Scope checks the
 * caller's scope text, PathFor turns it into a hashed file name, Read loads a stored file or falls
 * back to defaults, Merge overlays a JSON payload onto the current settings, and Write replaces
 * the file in one move. Read, Merge and Write all pass through Normalize, so the string and number
 * fields that are stored or returned stay within the allowed values.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mustamsakati;

internal sealed record ExportSettings(
    string saveDirectory = "",
    string format = "jpg",
    int dpi = 600,
    string location = "documents",
    bool askEveryTime = false,
    bool dayFolders = false,
    string conflict = "unique");

internal sealed class ExportPreferences
{
    private readonly string dataDirectory;

    public ExportPreferences(string dataDirectory) => this.dataDirectory = dataDirectory;

    internal static string Scope(JsonElement payload)
    {
        var scope = payload.GetProperty("scope").GetString() ?? "";
        // Accepted scopes are a positive decimal id of up to 19 digits with no leading zero, the
        // literal local:z, demo: plus 32 lowercase hex digits, or guest: plus 16 to 128 letters,
        // digits, underscores or hyphens. A null value becomes empty, fails the match and throws.
        if (!Regex.IsMatch(scope, "^(?:[1-9][0-9]{0,18}|local:z|demo:[a-f0-9]{32}|guest:[A-Za-z0-9_-]{16,128})$"))
            throw new InvalidOperationException("invalid_preference_scope");
        return scope;
    }

    private string PathFor(string scope)
    {
        // The file is named by the SHA-256 of the UTF-8 scope, written as 64 uppercase hex
        // characters, so the scope text itself never appears as a path segment.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
        return Path.Combine(dataDirectory, "preferences", hash + ".json");
    }

    internal ExportSettings Read(string scope)
    {
        try
        {
            var file = PathFor(scope);
            // A missing file, or one larger than 16 KiB, yields the defaults without being read.
            if (!File.Exists(file) || new FileInfo(file).Length > 16 * 1024)
                return new ExportSettings();
            var json = File.ReadAllText(file);
            var stored = JsonSerializer.Deserialize<ExportSettings>(json) ?? new ExportSettings();
            using var document = JsonDocument.Parse(json);
            // A stored object that has a saveDirectory but no location key is read as a custom
            // location before Normalize runs.
            if (!document.RootElement.TryGetProperty("location", out _) &&
                !string.IsNullOrWhiteSpace(stored.saveDirectory))
                stored = stored with { location = "custom" };
            return Normalize(stored);
        }
        catch (IOException)
        {
            // Only IO and JSON failures fall back to defaults; other exceptions, such as access
            // denials, reach the caller.
            return new ExportSettings();
        }
        catch (JsonException)
        {
            return new ExportSettings();
        }
    }

    internal ExportSettings Write(string scope, ExportSettings value)
    {
        value = Normalize(value);
        var file = PathFor(scope);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The temporary file sits beside the target with a random suffix, so concurrent writers
        // never share a temp name and File.Move with overwrite replaces the target.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value), new UTF8Encoding(false));
            File.Move(temp, file, true);
        }
        finally
        {
            // This only finds a leftover file after a failed write or move, because a successful
            // move leaves nothing at the temp path.
            if (File.Exists(temp))
                File.Delete(temp);
        }
        // Returns the normalized value, which may differ from the argument passed in.
        return value;
    }

    /// <summary>
    /// Only keys present in the payload override, and saveDirectory is never taken from it. A null
    /// format becomes png, which Normalize then turns into jpg; a dpi of 72 likewise becomes 600. A
    /// wrongly typed value makes GetInt32 or GetBoolean throw.
    /// </summary>
    internal static ExportSettings Merge(ExportSettings current, JsonElement payload)
        => Normalize(current with
        {
            format = payload.TryGetProperty("format", out var format)
                ? format.GetString() ?? "png"
                : current.format,
            dpi = payload.TryGetProperty("dpi", out var dpi) ? dpi.GetInt32() : current.dpi,
            location = payload.TryGetProperty("location", out var location)
                ? location.GetString() ?? "documents"
                : current.location,
            askEveryTime = payload.TryGetProperty("askEveryTime", out var ask)
                ? ask.GetBoolean()
                : current.askEveryTime,
            dayFolders = payload.TryGetProperty("dayFolders", out var days)
                ? days.GetBoolean()
                : current.dayFolders,
            conflict = payload.TryGetProperty("conflict", out var conflict)
                ? conflict.GetString() ?? "unique"
                : current.conflict
        });

    /// <summary>
    /// Each value outside its allowed set is replaced by its default: a format of gif becomes jpg,
    /// and a null directory or one of 4096 or more characters becomes empty.
    /// </summary>
    private static ExportSettings Normalize(ExportSettings value)
    {
        var directory = value.saveDirectory is { Length: < 4096 } ? value.saveDirectory : "";
        var format = value.format is "pdf" or "jpg" or "docx" ? value.format : "jpg";
        var dpi = value.dpi is 150 or 300 or 600 or 1200 ? value.dpi : 600;
        var location = value.location is "documents" or "desktop" or "downloads" or "custom"
            ? value.location
            : "documents";
        var conflict = value.conflict is "unique" or "ask" or "overwrite"
            ? value.conflict
            : "unique";
        return new ExportSettings(directory, format, dpi, location, value.askEveryTime, value.dayFolders, conflict);
    }
}
