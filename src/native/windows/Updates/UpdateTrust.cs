/*
 * Checks a signed update manifest against a fixed policy and an RSA public key, then downloads the
 * installer it names while enforcing the signed size and SHA-256 hash. Verify has to run first,
 * because Download takes the VerifiedUpdate that Verify returns and treats its Url, Bytes and Hash
 * as the expected values.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace SelbeTo.Updates;

public static class UpdateTrust {
    /// <summary>
    /// Three dot-separated numbers of at most five digits and no leading zeros: "1.20.3" matches,
    /// while "01.2.3" and "1.2" do not.
    /// </summary>
    private const string VersionPattern = @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$";

    /// <summary>
    /// 512 MiB (512 × 1024 × 1024 bytes), the size cap passed by the Windows overload of Verify.
    /// </summary>
    public const long InstallerMaxBytes = 536870912L;

    public static string Current => typeof(UpdateTrust).Assembly.GetName().Version!.ToString(3);

    public static bool IsNewer(string candidate) => IsNewer(candidate, Current);

    public static VerifiedUpdate Verify(JsonElement value, string publicKey) => Verify(
        value, publicKey, "mustamsakati", "windows",
        "/BuildYourBusiness/downloads/mustamsakati/Mustamsakati-{version}-win-x64-setup.exe", InstallerMaxBytes);

    /// <summary>
    /// Both strings must match VersionPattern, or the result is false. Version compares each part
    /// as a number, so "1.10.0" is newer than "1.9.0".
    /// </summary>
    public static bool IsNewer(string candidate, string current) =>
        Regex.IsMatch(candidate, VersionPattern) &&
        Regex.IsMatch(current, VersionPattern) &&
        Version.Parse(candidate) > Version.Parse(current);

    public static VerifiedUpdate Verify(
        JsonElement value,
        string publicKey,
        string app,
        string platform,
        string pathTemplate,
        long maxBytes = 2147483648L) {
        // These checks run on the caller's own arguments, before any manifest field is read, and
        // fail with update_policy_invalid; maxBytes must lie between 1 KiB and 2 GiB.
        if (!Regex.IsMatch(app, "^[a-z][a-z0-9_-]{1,63}$") || platform is not ("android" or "windows") ||
            !pathTemplate.StartsWith("/BuildYourBusiness/downloads/", StringComparison.Ordinal) ||
            !pathTemplate.Contains("{version}") || pathTemplate.Contains("..") ||
            pathTemplate.Contains('%') || pathTemplate.Contains('\\') ||
            maxBytes is < 1024L or > 2147483648L) {
            throw new InvalidOperationException("update_policy_invalid");
        }
        // GetProperty throws on a missing key and GetString throws on a non-string value; only a
        // JSON null becomes invalid_update_manifest here.
        string Field(string key) => value.GetProperty(key).GetString() ?? throw new InvalidOperationException("invalid_update_manifest");
        var version = Field("version");
        var versionCode = value.GetProperty("version_code").GetInt32();
        var url = Field("url");
        var hash = Field("sha256");
        var bytes = value.GetProperty("bytes").GetInt64();
        if (value.GetProperty("payload_version").GetInt32() != 1 ||
            Field("signature_algorithm") != "RS256" || Field("app") != app || Field("platform") != platform ||
            !Regex.IsMatch(version, VersionPattern) || versionCode < 1 ||
            bytes < 1024L || bytes > maxBytes || !Regex.IsMatch(hash, "^[a-f0-9]{64}$")) {
            throw new InvalidOperationException("invalid_update_manifest");
        }
        // The URL must be https on the default port, point to one of the two listed hosts, and
        // contain no user info, query, fragment, percent escapes, backslashes, control characters
        // or dot segments. Its path must equal pathTemplate with {version} filled in: with the
        // Windows template, version 2.1.0 needs a path ending in -2.1.0-win-x64-setup.exe.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            !uri.IsDefaultPort || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" ||
            !new[] { "quavezo.com", "www.quavezo.com" }.Contains(uri.Host) ||
            url.Contains('%') || url.Contains('\\') || url.Any(char.IsControl) ||
            uri.AbsolutePath != pathTemplate.Replace("{version}", version, StringComparison.Ordinal) ||
            url.Contains("/../") || url.Contains("/./")) {
            throw new InvalidOperationException("update_url_denied");
        }
        // The signed text is the fixed tag followed by seven fields joined by newlines. Numbers
        // are written in invariant culture so that the locale cannot change the bytes, and the
        // signer must use exactly this order.
        var message = string.Join(
            "\n",
            "SELDAVAN_UPDATE_V1",
            app,
            platform,
            version,
            versionCode.ToString(System.Globalization.CultureInfo.InvariantCulture),
            url,
            hash,
            bytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out var keyBytesRead);
        // keyBytesRead must cover the whole decoded key, so bytes trailing the
        // SubjectPublicKeyInfo are rejected. Keys under 2048 bits also fail, before the PKCS#1
        // v1.5 SHA-256 check runs.
        if (keyBytesRead != Convert.FromBase64String(publicKey.Trim()).Length ||
            rsa.KeySize < 2048 || !rsa.VerifyData(
                Encoding.UTF8.GetBytes(message),
                Convert.FromBase64String(Field("signature")),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1)) {
            throw new InvalidOperationException("update_signature_invalid");
        }
        return new VerifiedUpdate(version, versionCode, uri, hash, bytes);
    }

    public static async Task Download(
        VerifiedUpdate update,
        string newFile,
        CancellationToken cancellation = default) {
        // The linked source stops the whole transfer after 20 minutes or when the caller cancels,
        // whichever comes first. Redirects are not followed, so a 3xx response fails the status
        // check below.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromMinutes(20));
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
            Timeout = TimeSpan.FromMinutes(20)
        };
        var created = false;
        try {
            using var response = await http.GetAsync(
                update.Url,
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token);
            // && binds tighter than ||, so any status other than 200 is rejected, and
            // Content-Length is compared only when the header is present; a missing header is
            // caught by the byte count below.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentLength is { } length &&
                length != update.Bytes) {
                throw new IOException("update_download_rejected");
            }
            using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
            // CreateNew throws if newFile already exists, so created becomes true only for a file
            // this call made, and only such a file is deleted on failure.
            using (var output = new FileStream(
                newFile,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                65536,
                true)) {
                created = true;
                var buffer = new byte[65536];
                var total = 0L;
                int read;
                while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0) {
                    total += read;
                    // The loop stops as soon as the running total passes the signed size, so
                    // excess bytes are never written.
                    if (total > update.Bytes) {
                        throw new IOException("update_size_mismatch");
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                }
                if (total != update.Bytes) {
                    throw new IOException("update_size_mismatch");
                }
            }
            // Hashing runs after the write stream has closed and reads back what was actually
            // stored on disk.
            using var file = File.OpenRead(newFile);
            if (Convert.ToHexString(await SHA256.HashDataAsync(file, deadline.Token))
                    .ToLowerInvariant() != update.Hash) {
                throw new IOException("update_hash_mismatch");
            }
        } catch {
            try {
                if (created) {
                    File.Delete(newFile);
                }
            } catch (IOException) {
            }
            throw;
        }
    }
}
