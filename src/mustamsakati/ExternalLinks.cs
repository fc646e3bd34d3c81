/*
 * Checks a requested link against a fixed set of accepted shapes and opens the accepted form
 * through the system shell. Validate either returns the link, often rebuilt from its parsed parts,
 * or throws external_link_denied. Open calls Validate first and, for publisher hosts, swaps in the
 * resolver's origin when the resolved target is local.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Mustamsakati;

internal static class ExternalLinks
{
    /// <summary>
    /// Paths are compared ordinally and exactly, so letter case and trailing slashes must match.
    /// </summary>
    private static readonly HashSet<string> Pages = new(StringComparer.Ordinal)
    {
        "/",
        "/BuildYourBusiness/",
        "/BuildYourBusiness/account.php",
        "/BuildYourBusiness/mustamsakati-privacy.html",
        "/BuildYourBusiness/mustamsakati-delete-account.php",
        "/BuildYourBusiness/downloads/mustamsakati/"
    };

    internal static string Validate(string value)
    {
        // A folder link is returned unchanged only when the whole string matches this pattern.
        if (Regex.IsMatch(
                value,
                @"\Ahttps://drive\.google\.com/drive/folders/[A-Za-z0-9_-]{10,200}\z"))
        {
            return value;
        }
        // Links that carry a query or fragment can only be accepted inside this block. It runs
        // before the percent ban below, so percent-encoded text in these links can pass.
        if (value.Length <= 4096 && !value.Any(char.IsControl) && !value.Contains('\\') &&
            Uri.TryCreate(value, UriKind.Absolute, out var direct) &&
            direct.UserInfo == "")
        {
            var publicOrigin = direct.Scheme == "https" && direct.IsDefaultPort &&
                               (direct.Host == "publisher.example" || direct.Host == "www.publisher.example");
            var localOrigin = SelbeTo.TargetEndpointResolver.IsTrustedLocalOrigin(value);
            // The query must be exactly request= with 64 lowercase hex digits, optionally followed
            // by return=app-link-v1, and no fragment is allowed.
            if ((publicOrigin || localOrigin) &&
                (direct.AbsolutePath == "/BuildYourBusiness/native-authorize.php" ||
                 direct.AbsolutePath == "/BuildYourBusiness/personal-drive-connect.php") &&
                direct.Fragment == "" &&
                Regex.IsMatch(direct.Query, "^\\?request=[a-f0-9]{64}(?:&return=app-link-v1)?$"))
            {
                return direct.AbsoluteUri;
            }
            // The chat link accepts a single text parameter with any content, but no further
            // parameters.
            if (direct.Scheme == "https" && direct.IsDefaultPort &&
                direct.Host == "wa.me" && direct.AbsolutePath == "/15550100100" &&
                direct.Fragment == "" && direct.Query.StartsWith("?text=", StringComparison.Ordinal) &&
                !direct.Query.Contains('&'))
            {
                return direct.AbsoluteUri;
            }
            // The browser entry page takes no query and a fragment of exactly 64 lowercase hex
            // digits.
            if ((publicOrigin || localOrigin) &&
                direct.AbsolutePath == "/BuildYourBusiness/browser-entry.php" &&
                direct.Query == "" &&
                Regex.IsMatch(direct.Fragment, "^#[a-f0-9]{64}$"))
            {
                return direct.AbsoluteUri;
            }
        }
        // Past this point, only links of up to 256 characters with no percent signs, control
        // characters or backslashes remain.
        if (value.Length > 256 || value.Any(char.IsControl) || value.Contains('%') || value.Contains('\\'))
            throw new InvalidOperationException("external_link_denied");

        if (value == "tel:+15550100100" || value == "mailto:info@publisher.example")
            return value;

        // Any remaining link must parse as absolute and carry no credentials, query or fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.UserInfo != "" ||
            uri.Query != "" || uri.Fragment != "")
            throw new InvalidOperationException("external_link_denied");
        if (SelbeTo.TargetEndpointResolver.IsTrustedLocalOrigin(value) &&
            Pages.Contains(uri.AbsolutePath))
        {
            // A local-origin page is rebuilt from its scheme, host, port and path only.
            return uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath;
        }

        if (uri.Scheme != "https" || !uri.IsDefaultPort)
            throw new InvalidOperationException("external_link_denied");
        // Only the www host is accepted here, and only with a listed path; the bare publisher host
        // falls through and is denied.
        if (uri.Host == "www.publisher.example" && Pages.Contains(uri.AbsolutePath))
            return "https://www.publisher.example" + uri.AbsolutePath;
        if (uri.Host == "instagram.com" &&
            (uri.AbsolutePath == "/sample.vendor" || uri.AbsolutePath == "/sample.vendor/"))
        {
            return "https://instagram.com/sample.vendor";
        }
        throw new InvalidOperationException("external_link_denied");
    }

    internal static bool Open(string value)
    {
        // Open never returns false, because a denied link throws from Validate before any process
        // starts.
        var safe = Validate(value);
        if (Uri.TryCreate(safe, UriKind.Absolute, out var uri) &&
            (uri.Host == "publisher.example" || uri.Host == "www.publisher.example"))
        {
            var target = SelbeTo.TargetEndpointResolver.Resolve();
            // When the resolved target is local, the publisher host is replaced by the target
            // origin, while the path, query and fragment are kept.
            if (target.IsLocal)
                safe = target.Origin + uri.PathAndQuery + uri.Fragment;
        }
        // With UseShellExecute, the URL is handed to the default handler for its scheme.
        Process.Start(new ProcessStartInfo(safe) { UseShellExecute = true });
        return true;
    }
}
