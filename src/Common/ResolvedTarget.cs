/*
 * Record of the backend target the app resolved to, with the configured mode, URLs and local
 * health, plus a status badge label in English or Arabic.
 */
namespace SelbeTo;

internal sealed record ResolvedTarget(
    string ConfiguredMode,
    string ActiveTarget,
    string Origin,
    string LauncherUrl,
    string ApiBase,
    bool LocalHealthy)
{
    /// <summary>
    /// Case-insensitive, so "Local" also counts as local; any other value, including null, is
    /// treated as cloud.
    /// </summary>
    internal bool IsLocal => string.Equals(ActiveTarget, "local", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ConfiguredMode is compared case-sensitively with "auto" to pick the automatic suffix.
    /// </summary>
    internal string BadgeText(bool arabic)
    {
        if (!IsLocal) return arabic
            ? (ConfiguredMode == "auto" ? "سحابي الاستضافة (تلقائي)" : "سحابي الاستضافة")
            : (ConfiguredMode == "auto" ? "Cloud Hosting (Auto)" : "Cloud Hosting");
        return arabic
            ? (ConfiguredMode == "auto" ? "محلي XAMPP (تلقائي)" : "محلي XAMPP")
            : (ConfiguredMode == "auto" ? "Local XAMPP (Auto)" : "Local XAMPP");
    }
}
