/*
 * Asks the publisher's version endpoint whether a newer Windows build of one app exists and
 * verifies the returned manifest against the publisher key. After the user agrees, it downloads
 * the installer into a fresh folder, lets the host save recovery data, starts the installer and
 * closes the host. The busy flag keeps checks from overlapping, and errors are shown only for a
 * user-started check. Dispose stops later dialogs and releases the HTTP client.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
namespace SelbeTo.Updates;

public sealed class NativeAppUpdates : IDisposable {
    private readonly Form owner;
    private readonly string app;
    private readonly string displayName;
    private readonly string current;
    private readonly string pathTemplate;
    private readonly string publisherKeyFile;
    private readonly Func<bool> allowed;
    private readonly Func<Task<bool>> saveRecovery;
    private readonly Action close;
    /// <summary>
    /// Redirects are not followed, so a redirect reply fails the status test in Find; each request
    /// gives up after 20 seconds.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    private bool busy;
    private bool disposed;

    public NativeAppUpdates(Form owner, string app, string displayName, string current, string pathTemplate,
        string publisherKeyFile, Func<bool> allowed, Func<Task<bool>> saveRecovery, Action close) {
        this.owner = owner;
        this.app = app;
        this.displayName = displayName;
        this.current = current;
        this.pathTemplate = pathTemplate;
        this.publisherKeyFile = publisherKeyFile;
        this.allowed = allowed;
        this.saveRecovery = saveRecovery;
        this.close = close;
    }

    // The check at start-up: silent when there is nothing new or the check fails.
    public Task Startup() => Run(false);

    // The user's own check says what it found.
    public async void Check(bool userInitiated) => await Run(userInitiated);

    private async Task Run(bool userInitiated) {
        // A call while a check runs, after Dispose, or when allowed() says no returns at once
        // without any message.
        if (busy || disposed || !allowed()) {
            return;
        }
        busy = true;
        try {
            var update = await Find();
            if (update is null) {
                if (userInitiated) {
                    Say($"{displayName} محدّث.\n{displayName} is up to date ({current}).", MessageBoxIcon.Information);
                }
                return;
            }
            // disposed is tested again because the window may have closed while Find was waiting
            // on the network.
            if (disposed || MessageBox.Show(owner,
                    $"يتوفر إصدار جديد من {displayName}: {update.Version}. تنزيله وتثبيته الآن؟\nاحفظ عملك أولاً.\nVersion {update.Version} is available. Download and install it now? Save your work first.",
                    "Mustamsakati — Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return;
            }
            // Each download gets its own folder, named by a new GUID under local application data,
            // so a file from an earlier attempt is not reused.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SeldaVan", "Mustamsakati", "Updates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The installer keeps the last segment of its URL path as its file name.
            var file = Path.Combine(folder, Path.GetFileName(update.Url.AbsolutePath));
            await UpdateTrust.Download(update, file);
            // If saving recovery data fails, the downloaded installer stays in its folder and
            // nothing is launched.
            if (!await saveRecovery()) {
                return;
            }
            Mustamsakati.Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = folder });
            close();
        } catch (Exception error) {
            if (userInitiated) {
                Say("تعذر التحقق من التحديثات.\nThe update could not be checked: " +
                    (error is HttpRequestException or TaskCanceledException ? "network_unavailable" : error.Message), MessageBoxIcon.Warning);
            }
        } finally {
            busy = false;
        }
    }

    private async Task<VerifiedUpdate?> Find() {
        // Resolved on every check, so a check may first probe localhost port 80 for up to half a
        // second.
        var target = TargetEndpointResolver.Resolve();
        var uri = Mustamsakati.ApiClient.BuildEndpointUri(new Uri(target.ApiBase), $"apps/{app}/version?current={current}&platform=windows");
        using var response = await http.GetAsync(uri);
        // Any status but 200, a redirect included, throws and is reported only when the user
        // started the check.
        if (response.StatusCode != HttpStatusCode.OK) {
            throw new InvalidOperationException("update_service_unavailable");
        }
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // A reply without an update_manifest object means there is nothing new.
        if (!document.RootElement.TryGetProperty("update_manifest", out var manifest) || manifest.ValueKind != JsonValueKind.Object) {
            return null;
        }
        // The publisher key file is read again on each check, and the manifest is checked for this
        // app, the windows platform, the path template and the installer size limit.
        var update = UpdateTrust.Verify(manifest, File.ReadAllText(publisherKeyFile), app, "windows", pathTemplate, UpdateTrust.InstallerMaxBytes);
        // A verified manifest that is not newer than the running version also counts as no update.
        return UpdateTrust.IsNewer(update.Version, current) ? update : null;
    }

    private void Say(string text, MessageBoxIcon icon) {
        if (!disposed) {
            MessageBox.Show(owner, text, "Mustamsakati — Update", MessageBoxButtons.OK, icon);
        }
    }

    public void Dispose() {
        // Set before the client is released, so a check still under way shows no more dialogs.
        disposed = true;
        http.Dispose();
    }
}
