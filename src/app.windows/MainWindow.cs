/*
 * Hosts an offline web editor in a WebView2 control and acts as its native bridge. The page posts
 * JSON requests carrying an id and an action, and OnMessage hands each one to a handler for secure
 * storage, export preferences, file dialogs, saving, sharing, printing or updates, then posts back
 * a reply with the same id. Page network traffic is limited to the local virtual host and a few
 * Google endpoints, and a one-second timer decides whether the window may be screen-captured.
 * documentGeneration rises whenever new content loads; handlers capture it before awaiting and
 * compare afterwards, so work for a replaced page is dropped. Save, share and print first spend a
 * server-checked output authorization, and navigating away or closing waits for the page to
 * confirm its save.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SelbeTo;
using SelbeTo.Updates;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinRT;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Mustamsakati;

/// <summary>
/// The window owns the WebView2 control, the secure store and the API client for its whole lifetime
/// and disposes them in FormClosed.
/// </summary>
internal sealed class MainWindow : Form
{
    /// <summary>
    /// Set while a protection tick is awaiting script so ticks never overlap; a tick that finds it
    /// set does nothing.
    /// </summary>
    private bool protectionBusy;
    /// <summary>
    /// Must agree with the host name tested in IsLocal and mapped in Initialize, or the editor page
    /// would be treated as foreign.
    /// </summary>
    private const string Origin = "https://mustamsakati.local";
    private const uint WindowDisplayAffinityExcludeFromCapture = 17;
    private readonly NativeAppUpdates appUpdates;
    private readonly AppConfig config;
    private readonly ApiClient api;
    private readonly SecureStore secure;
    private readonly ExportPreferences exportPreferences;
    private readonly string openingId;
    private readonly string dataDirectory;
    private readonly string[] arguments;
    /// <summary>
    /// Once true, SaveBeforeClosing lets the close proceed without asking the page to save.
    /// </summary>
    private bool mayClose;
    /// <summary>
    /// Guards SaveBeforeClosing so repeated close attempts during one save wait do not start a
    /// second save.
    /// </summary>
    private bool closing;
    /// <summary>
    /// One-shot pass that lets the re-issued navigation after a confirmed save through
    /// BeforeNavigation without another save round.
    /// </summary>
    private bool allowSavedNavigation;
    /// <summary>
    /// Guards BeforeNavigation so a navigation attempt during a pending save is cancelled rather
    /// than starting another save.
    /// </summary>
    private bool navigating;
    /// <summary>
    /// True only after a successful navigation; while false, SaveRecovery reports success at once
    /// and BeforeNavigation lets navigations through unsaved.
    /// </summary>
    private bool documentReady;
    /// <summary>
    /// Count of OnMessage calls still running; OnMessage silently ignores new messages while four
    /// are in flight.
    /// </summary>
    private int requests;
    /// <summary>
    /// Bumped on every ContentLoading; any await that spans a reload sees a different value and
    /// discards its result.
    /// </summary>
    private long documentGeneration;
    /// <summary>
    /// Created lazily by ShareFile on first use and kept for the window's lifetime so DataRequested
    /// is subscribed only once.
    /// </summary>
    private DataTransferManager? shareManager;
    /// <summary>
    /// sharePath, shareScope, shareEpoch and shareGeneration hold the latest share request for
    /// ShareRequested, which runs later when the system share UI asks for data.
    /// </summary>
    private string? sharePath;
    private string? shareScope;
    private long shareGeneration;
    private long? shareEpoch;
    /// <summary>
    /// Set only by CheckUpdate when a verified manifest is newer; InstallUpdate refuses to run
    /// without it.
    /// </summary>
    private VerifiedUpdate? checkedUpdate;
    private bool updateInstalling;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private readonly System.Windows.Forms.Timer protectionTimer = new() { Interval = 1000 };
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// End of a single-use camera permission window opened by CameraAccess; MinValue means no
    /// grant.
    /// </summary>
    private DateTime cameraGrantUntil = DateTime.MinValue;

    internal MainWindow(string[] args)
    {
        // The version passed on drops anything after '+', so "1.4.0+abc" becomes "1.4.0". The
        // callbacks let the updater save the page through SaveRecovery and then close the window
        // past SaveBeforeClosing by setting mayClose first.
        appUpdates = new NativeAppUpdates(this, "mustamsakati", "مستمسكاتي", Application.ProductVersion.Split('+')[0], "/BuildYourBusiness/downloads/mustamsakati/Mustamsakati-{version}-win-x64-setup.exe", Path.Combine(AppContext.BaseDirectory, "update-publisher.spki"), () => true, SaveRecovery, () => { mayClose = true; Close(); });
        arguments = args;
        Text = "مستمسكاتي";
        Size = new Size(1280, 860);
        MinimumSize = new Size(360, 580);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        config = AppConfig.Load(args);
        api = new ApiClient(config, args);
        dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaVan", "Mustamsakati");
        // Runs before the secure store is created and needs only dataDirectory.
        CleanupSharedExports();
        secure = new SecureStore(Path.Combine(dataDirectory, "secure"));
        // Stops one short of the end so args[index + 1] always exists; only the first
        // "--launcher-authorization" value is used.
        for (var index = 0; index + 1 < args.Length; index++)
        {
            if (args[index] == "--launcher-authorization")
            {
                // A null result from Take means the authorization cannot be used, so startup fails
                // instead of continuing without credentials.
                var token = SelbeTo.NativeLaunchAuthorization.Take(args[index + 1], null)
                    ?? throw new InvalidOperationException("The Launcher authorization has expired. Open the app again from Launcher.");
                // The launcher token replaces any stored page session: "auth" and "pending" are
                // cleared so the page signs in with the new native authorization.
                secure.Set("native-auth", token);
                secure.Set("auth", null);
                secure.Set("pending", null);
                break;
            }
        }
        // "opening-active" stays "true" only if the last run never reached FormClosed, so the
        // previous opening id is reused after an abnormal exit. Otherwise, or if the stored id
        // does not parse as a GUID, a fresh GUID is made.
        openingId = secure.Get("opening-active") == "true" &&
            Guid.TryParse(secure.Get("opening-id"), out var active)
                ? active.ToString()
                : Guid.NewGuid().ToString();
        secure.Set("opening-id", openingId);
        secure.Set("opening-active", "true");
        exportPreferences = new ExportPreferences(dataDirectory);
        Controls.Add(view);
        // Updates start only after Initialize has finished, which includes the error path that
        // closes the window.
        Load += async (_, _) =>
        {
            await Initialize();
            await appUpdates.Startup();
        };
        FormClosing += SaveBeforeClosing;
        FormClosed += (_, _) =>
        {
            // Marking the opening inactive makes the next launch generate a new opening id.
            secure.Set("opening-active", "false");
            protectionTimer.Stop();
            protectionTimer.Dispose();
            api.Dispose();
            appUpdates.Dispose();
        };
    }

    internal static bool IsLocal(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "mustamsakati.local" && uri.IsDefaultPort;

    /// <summary>
    /// Builds the WebView2 environment and wires every filter before the first navigation, so the
    /// editor page never loads without the request, permission and capture rules in place. Any
    /// failure is shown to the user and the window closes.
    /// </summary>
    private async Task Initialize()
    {
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "www");
            // The editor is served only from the bundled www folder, so its absence is treated as
            // fatal.
            if (!File.Exists(Path.Combine(folder, "index.html"))) throw new InvalidOperationException("Offline editor bundle is missing.");
            var environment = await CoreWebView2Environment.CreateAsync(WebViewRuntime.BrowserFolder(), Path.Combine(dataDirectory, "WebView2"), null);
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            // DenyCors keeps the mapped folder from being read cross-origin by other origins.
            core.SetVirtualHostNameToFolderMapping("mustamsakati.local", folder, CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            WebViewEditing.Configure(view, IsLocal, editOnlyContextMenu: true);
            core.NavigationStarting += BeforeNavigation;
            core.ContentLoading += (_, _) =>
            {
                // A new document invalidates every pending native request and share; capture is
                // excluded straight away until the next protection tick decides otherwise.
                documentGeneration++;
                SetWindowDisplayAffinity(Handle, WindowDisplayAffinityExcludeFromCapture);
            };
            core.NavigationCompleted += (_, e) =>
            {
                // documentReady follows the last navigation's outcome, so a failed load disables
                // the save prompts in SaveRecovery and BeforeNavigation.
                documentReady = e.IsSuccess;
                // Remembers the chosen page language: landing on /en.html writes "en" and
                // /index.html writes "ar", which the next start reads to pick its first page.
                if (e.IsSuccess && IsLocal(view.Source?.AbsoluteUri ?? "") && view.Source!.AbsolutePath is "/en.html" or "/index.html")
                {
                    Directory.CreateDirectory(dataDirectory);
                    File.WriteAllText(Path.Combine(dataDirectory, "ui-language-v2.txt"), view.Source.AbsolutePath == "/en.html" ? "en" : "ar");
                }
            };
            // Child frames, new windows and downloads are all refused, so the page can only run in
            // the top-level document.
            core.FrameNavigationStarting += (_, e) => e.Cancel = true;
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            // Every request in every context passes through the handlers below, including images,
            // scripts and fetches.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                // Blocks with 403 anything that is not the local host, an allowed Drive API call,
                // a Google profile image, a data: URL or a blob created by the local origin.
                if (!IsLocal(e.Request.Uri) && !AllowedDriveResource(e) && !IsGoogleProfileImage(e) && !e.Request.Uri.StartsWith("data:", StringComparison.Ordinal) && !e.Request.Uri.StartsWith("blob:https://mustamsakati.local", StringComparison.Ordinal))
                    e.Response = environment.CreateWebResourceResponse(null, 403, "Network access is restricted", "");
            };
            // Serve only the exact local runtime files with the MIME type required by the browser.
            core.WebResourceRequested += (_, e) =>
            {
                // Runs after the blocking handler; only local .mjs and .wasm requests are answered
                // here and everything else keeps the default response.
                if (!IsLocal(e.Request.Uri)) return;
                var uri = new Uri(e.Request.Uri);
                var extension = Path.GetExtension(uri.AbsolutePath);
                if (extension is not ".mjs" and not ".wasm") return;
                // The path is unescaped and resolved, then must sit strictly inside the folder;
                // the trailing separator in the check stops a sibling such as "www2" from matching
                // the "www" prefix.
                var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                if (!file.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) return;
                // The stream from File.OpenRead is handed over as the response body, and nosniff
                // keeps the browser from reinterpreting the type.
                e.Response = environment.CreateWebResourceResponse(File.OpenRead(file), 200, "OK", "Content-Type: " + (extension == ".mjs" ? "text/javascript" : "application/wasm") + "\r\nX-Content-Type-Options: nosniff");
            };
            core.PermissionRequested += (_, e) =>
            {
                // Decisions are not stored in the profile, so every permission request comes back
                // through this handler.
                e.SavesInProfile = false;
                if (WebViewEditing.HandleClipboardRead(e, core.Source, IsLocal)) return;
                if (!IsLocal(e.Uri)) e.State = CoreWebView2PermissionState.Deny;
                else if (e.PermissionKind == CoreWebView2PermissionKind.Camera)
                {
                    // A camera request succeeds only inside the 30-second window opened by
                    // CameraAccess, and the window is closed after any camera request, allowed or
                    // not.
                    e.State = DateTime.UtcNow < cameraGrantUntil ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                    cameraGrantUntil = DateTime.MinValue;
                }
                else e.State = CoreWebView2PermissionState.Deny;
            };
            SetWindowDisplayAffinity(Handle, WindowDisplayAffinityExcludeFromCapture);
            // Once a second the page's config is read: capture is allowed (affinity 0) only when
            // the document is ready, no reload happened during the script call and the page
            // reports an allowed, numbered account that is neither demo nor guest. Otherwise, or
            // when the script throws, the window stays excluded from capture.
            protectionTimer.Tick += async (_, _) =>
            {
                if (protectionBusy || IsDisposed || view.CoreWebView2 is null) return;
                protectionBusy = true;
                var privacyGeneration = documentGeneration;
                try
                {
                    // ExecuteScriptAsync returns JSON, so the result is the text "true" or
                    // "false"; the regex requires a positive integer id without leading zeros.
                    var eligible = await core.ExecuteScriptAsync(
                        "Boolean(window.MSK_CONFIG?.accessAllowed&&/^[1-9][0-9]*$/.test(String(MSK_CONFIG.accountId))&&!MSK_CONFIG.demo&&!MSK_CONFIG.guest)");
                    if (!IsDisposed)
                    {
                        SetWindowDisplayAffinity(Handle, documentReady && privacyGeneration == documentGeneration && eligible == "true"
                            ? 0 : WindowDisplayAffinityExcludeFromCapture);
                    }
                }
                catch
                {
                    if (!IsDisposed) SetWindowDisplayAffinity(Handle, WindowDisplayAffinityExcludeFromCapture);
                }
                finally { protectionBusy = false; }
            };
            protectionTimer.Start();
            // Clears the disk cache left over from earlier runs before the page is loaded.
            await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
            core.WebMessageReceived += OnMessage;
            var languageFile = Path.Combine(dataDirectory, "ui-language-v2.txt");
            // With no saved choice the Arabic page loads; any saved value other than "ar" loads
            // the English page.
            var language = File.Exists(languageFile) ? File.ReadAllText(languageFile).Trim() : "ar";
            core.Navigate(Origin + (language == "ar" ? "/index.html" : "/en.html"));
        }
        catch (Exception error)
        {
            // mayClose lets Close skip the save prompt, since no page is loaded to save.
            MessageBox.Show(this, error.Message, "Mustamsakati", MessageBoxButtons.OK, MessageBoxIcon.Error);
            mayClose = true;
            Close();
        }
    }

    /// <summary>
    /// Allows only GET image loads over https on the default port, without user info, from hosts
    /// such as "lh3.googleusercontent.com"; "lh.googleusercontent.com" fails because at least one
    /// digit is required.
    /// </summary>
    private static bool IsGoogleProfileImage(CoreWebView2WebResourceRequestedEventArgs request) =>
        request.ResourceContext == CoreWebView2WebResourceContext.Image && request.Request.Method == "GET" &&
        Uri.TryCreate(request.Request.Uri, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 && Regex.IsMatch(uri.Host, @"^lh[0-9]+\.googleusercontent\.com$");

    private static bool AllowedDriveResource(CoreWebView2WebResourceRequestedEventArgs request)
    {
        if (request.ResourceContext is not (CoreWebView2WebResourceContext.XmlHttpRequest or CoreWebView2WebResourceContext.Fetch) &&
            request.Request.Method != "OPTIONS") return false;
        if (!Uri.TryCreate(request.Request.Uri, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || uri.Host != "www.googleapis.com" || !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0) return false;
        // The path must be /drive/v3/about or /drive/v3/files, optionally prefixed with /upload
        // and followed by one id segment. "/upload/drive/v3/files/abc_12" passes,
        // "/drive/v3/files/abc/permissions" fails, and query strings are not part of AbsolutePath.
        return request.Request.Method is "GET" or "POST" or "PUT" or "PATCH" or "DELETE" or "OPTIONS" &&
            Regex.IsMatch(uri.AbsolutePath, @"^/(?:drive/v3/about|(?:upload/)?drive/v3/files(?:/[A-Za-z0-9_-]+)?)$");
    }

    /// <summary>
    /// Replies only to the local page that is still loaded. A message that fails before its id is
    /// read gets no reply, and a reply is dropped if the page reloaded while the handler awaited.
    /// </summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
    {
        // Messages from other origins, or arriving while four requests are already running, are
        // ignored without a reply.
        if (!IsLocal(eventArgs.Source) || !IsLocal(view.Source?.AbsoluteUri ?? "") || requests >= 4) return;
        string? id = null;
        var requestGeneration = documentGeneration;
        requests++;
        try
        {
            // Around 190 million characters of JSON is the ceiling, which leaves room for a
            // 180-million-character base64 file in Save or ShareFile.
            if (eventArgs.WebMessageAsJson.Length > 190_000_000) throw new InvalidOperationException("request_too_large");
            using var message = JsonDocument.Parse(eventArgs.WebMessageAsJson);
            var root = message.RootElement;
            id = root.GetProperty("id").GetString();
            if (id is null || id.Length > 80) throw new InvalidOperationException("invalid_request");
            var action = root.GetProperty("action").GetString();
            // Handled before reading "payload" so the page can send this action without one.
            if (action == "appUpdateCheck")
            {
                appUpdates.Check(true);
                view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok = true, result = true }));
                return;
            }
            var payload = root.GetProperty("payload");
            // Synchronous handlers run inline and async ones are awaited; an unknown action
            // throws, which the catch below turns into an error reply.
            object? response = action switch
            {
                "config" => new { platform = "windows", current = UpdateTrust.Current, api = config.ApiBase, offlinePublicKey = config.OfflinePublicKey, openingId },
                "deviceKey" => DeviceIdentity.Get(),
                "languageSet" => SaveLanguage(payload.GetProperty("language").GetString() ?? ""),
                "close" => RequestClose(),
                "theme" => ApplyTheme(payload.GetProperty("dark").GetBoolean()),
                "openExternal" => ExternalLinks.Open(payload.GetProperty("url").GetString() ?? ""),
                "secureGet" => SecureGet(payload.GetProperty("key").GetString() ?? ""),
                "rememberGet" => CredentialVault.Read(secure),
                "rememberSet" => RememberSet(payload),
                "cameraAccess" => CameraAccess(payload),
                "preferencesGet" => DescribePreferences(exportPreferences.Read(ExportPreferences.Scope(payload))),
                "preferencesSet" => SetPreferences(payload),
                "chooseSaveFolder" => ChooseSaveFolder(payload),
                "secureSet" => SecureSet(payload),
                "api" => await api.Send(payload),
                "save" => await Save(payload),
                "openProject" => await OpenProject(),
                "chooseCloudFile" => await ChooseCloudFile(payload),
                "share" => await ShareFile(payload),
                "updateCheck" => await CheckUpdate(),
                "updateInstall" => await InstallUpdate(),
                "print" => await Print(payload),
                _ => throw new InvalidOperationException("unsupported_native_action")
            };
            // The page that sent the request is gone, so no reply is posted.
            if (requestGeneration != documentGeneration) return;
            if (view.Source is not null && IsLocal(view.Source.AbsoluteUri))
                view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok = true, result = response }));
        }
        catch (Exception error)
        {
            if (id is not null && requestGeneration == documentGeneration && view.Source is not null && IsLocal(view.Source.AbsoluteUri))
                view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, ok = false, error = error is HttpRequestException or TaskCanceledException ? "network_unavailable" : error is JsonException ? "invalid_response" : error.Message }));
        }
        finally { requests--; }
    }

    /// <summary>
    /// Close is queued rather than called here so the reply can still be posted first; the close
    /// then goes through SaveBeforeClosing.
    /// </summary>
    private bool RequestClose() { BeginInvoke(new Action(Close)); return true; }

    private bool SaveLanguage(string language)
    {
        if (language is not "ar" and not "en") throw new InvalidOperationException("invalid_language");
        File.WriteAllText(Path.Combine(dataDirectory, "ui-language-v2.txt"), language);
        return true;
    }

    /// <summary>
    /// The page may read and write only these keys; internal entries such as "opening-id",
    /// "license-cache" and "session-boundary" stay out of its reach.
    /// </summary>
    private static void CheckPageStorageKey(string key)
    {
        if (key is not ("auth" or "demo" or "installation" or "registration-device" or "guest" or "demo-member" or "native-auth" or "drive-auth" or "pending"))
            throw new InvalidOperationException("invalid_storage_key");
    }

    private string? SecureGet(string key) { CheckPageStorageKey(key); return secure.Get(key); }

    /// <summary>
    /// A JSON null value stores null for the key; any other kind must be a string or GetString
    /// throws.
    /// </summary>
    private bool SecureSet(JsonElement payload)
    {
        var key = payload.GetProperty("key").GetString() ?? "";
        CheckPageStorageKey(key);
        var value = payload.GetProperty("value");
        var text = value.ValueKind == JsonValueKind.Null ? null : value.GetString();
        // A new "auth" value must be valid JSON, or parsing throws before anything is stored. A
        // non-null "license" inside it is cached separately, and a session boundary is recorded.
        if (key == "auth" && text is not null)
        {
            using var authentication = JsonDocument.Parse(text);
            if (authentication.RootElement.TryGetProperty("license", out var license) && license.ValueKind != JsonValueKind.Null)
                secure.Set("license-cache", license.GetRawText());
            secure.Set("session-boundary", SessionBoundary.Current());
        }
        secure.Set(key, text);
        return true;
    }

    private bool RememberSet(JsonElement payload)
    {
        // A missing or false "enabled" turns remembering off and passes empty identifier and
        // password, so stored credentials are not kept.
        var enabled = payload.TryGetProperty("enabled", out var flag) && flag.GetBoolean();
        CredentialVault.Set(secure, enabled, enabled ? payload.GetProperty("identifier").GetString() ?? "" : "", enabled ? payload.GetProperty("password").GetString() ?? "" : "");
        return true;
    }

    private bool ApplyTheme(bool dark)
    {
        // The Win32 call takes the flag as an int by reference; the form and WebView backgrounds
        // follow so no contrasting flash shows behind the page.
        var value = dark ? 1 : 0;
        DwmSetWindowAttribute(Handle, 20, ref value, sizeof(int));
        BackColor = dark ? Color.FromArgb(12, 20, 36) : Color.FromArgb(241, 244, 250);
        view.DefaultBackgroundColor = BackColor;
        return true;
    }

    /// <summary>
    /// Keeps only the last path component, replaces each invalid file-name character with '_', and
    /// throws for any extension outside the allow-list, compared case-insensitively.
    /// </summary>
    internal static string SafeName(string name)
    {
        name = Path.GetFileName(name);
        foreach (var character in Path.GetInvalidFileNameChars()) name = name.Replace(character, '_');
        // Over 150 characters the name is cut and its extension re-appended. A 160-character
        // "….pdf" keeps its first 146 characters plus ".pdf", 150 in total.
        if (name.Length > 150) name = name[..Math.Max(0, 150 - Path.GetExtension(name).Length)] + Path.GetExtension(name);
        var extension = Path.GetExtension(name).ToLowerInvariant();
        if (!new[] { ".mtm", ".mustamsakati", ".mskp", ".mskw", ".mskvault", ".json", ".pdf", ".png", ".jpg", ".jpeg", ".zip", ".docx" }.Contains(extension))
            throw new InvalidOperationException("unsupported_file_type");
        return name;
    }

    /// <summary>
    /// Only opens a 30-second window in which the next camera permission request from the local
    /// page is allowed; the page then calls getUserMedia itself. Declining throws, which becomes an
    /// error reply.
    /// </summary>
    private object CameraAccess(JsonElement payload)
    {
        ExportPreferences.Scope(payload);
        if (MessageBox.Show(this, "السماح لمستمسكاتي باستخدام الكاميرا لالتقاط مستند؟\nAllow Mustamsakati to use the camera to capture a document?", "Mustamsakati — Camera", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            throw new InvalidOperationException("camera_permission_denied");
        cameraGrantUntil = DateTime.UtcNow.AddSeconds(30);
        return new { mode = "getUserMedia" };
    }

    /// <summary>
    /// Mirrors the stored settings to the page, adds the folder they resolve to for the current
    /// date, and lists the choices the Windows host supports.
    /// </summary>
    private static object DescribePreferences(ExportSettings preferences) => new
    {
        preferences.format,
        preferences.dpi,
        preferences.location,
        preferences.askEveryTime,
        preferences.dayFolders,
        preferences.conflict,
        preferences.saveDirectory,
        resolvedDirectory = ExportPaths.DirectoryFor(preferences, DateTime.Now),
        capabilities = new
        {
            locations = new[] { "documents", "desktop", "downloads", "custom" },
            askEveryTime = true,
            dayFolders = true,
            conflict = true,
            formats = new[] { "jpg", "pdf", "docx" },
            dpis = new[] { 150, 300, 600, 1200 }
        }
    };

    /// <summary>
    /// Writes an exported file received as base64, either where the user picks in a dialog or
    /// straight into the configured folder. The output authorization is spent only after the target
    /// is settled, so cancelling returns false without consuming it.
    /// </summary>
    private async Task<object> Save(JsonElement payload)
    {
        var now = DateTime.Now;
        var name = ExportPaths.Name(payload.GetProperty("name").GetString() ?? "", payload.TryGetProperty("projectName", out var project) ? project.GetString() : null, now);
        var base64 = payload.GetProperty("base64").GetString() ?? "";
        // The check runs on the encoded text before decoding: 180,000,000 base64 characters decode
        // to at most 135,000,000 bytes.
        if (base64.Length > 180_000_000) throw new InvalidOperationException("file_too_large");
        var settings = exportPreferences.Read(ExportPreferences.Scope(payload));
        var directory = ExportPaths.DirectoryFor(settings, now);
        var bytes = Convert.FromBase64String(base64);
        string path;
        // A dialog is shown when settings ask every time or the page passes forceDialog = true.
        if (settings.askEveryTime || payload.TryGetProperty("forceDialog", out var force) && force.GetBoolean())
        {
            using var dialog = new SaveFileDialog
            {
                FileName = name,
                InitialDirectory = Directory.Exists(directory) ? directory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                AddExtension = true,
                DefaultExt = Path.GetExtension(name),
                Filter = "Mustamsakati export|*" + Path.GetExtension(name),
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            // The path the user typed must still carry an allowed extension; SafeName throws
            // otherwise.
            SafeName(dialog.FileName);
            path = dialog.FileName;
            await ConsumeOutput(payload, "save");
            await ProjectFiles.WriteAtomic(path, bytes, default, true);
        }
        else
        {
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, name);
            // Only "overwrite" replaces an existing file silently; "ask" prompts when the file
            // exists, and any other conflict value writes under a unique name.
            var overwrite = settings.conflict == "overwrite";
            if (File.Exists(path) && settings.conflict == "ask")
            {
                var answer = MessageBox.Show(this, "يوجد ملف بالاسم نفسه. هل تريد استبداله؟\nنعم: استبدال، لا: حفظ نسخة باسم فريد.\nFile exists. Yes: replace; No: save a unique copy.", "Mustamsakati", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel) return false;
                overwrite = answer == DialogResult.Yes;
            }
            await ConsumeOutput(payload, "save");
            if (overwrite) await ProjectFiles.WriteAtomic(path, bytes, default, true);
            else path = await ExportPaths.WriteUnique(directory, name, bytes);
        }
        return new { saved = true, name = Path.GetFileName(path), path };
    }

    private object SetPreferences(JsonElement payload)
    {
        var scope = ExportPreferences.Scope(payload);
        var settings = ExportPreferences.Merge(exportPreferences.Read(scope), payload);
        // A custom location is rejected unless its folder is an absolute path, for example after
        // ChooseSaveFolder has set one.
        if (settings.location == "custom" && !Path.IsPathFullyQualified(settings.saveDirectory))
            throw new InvalidOperationException("choose_save_folder_first");
        return DescribePreferences(exportPreferences.Write(scope, settings));
    }

    /// <summary>
    /// Returns null when the user cancels; otherwise stores the absolute folder and switches the
    /// location to "custom".
    /// </summary>
    private object? ChooseSaveFolder(JsonElement payload)
    {
        var scope = ExportPreferences.Scope(payload);
        var settings = exportPreferences.Read(scope);
        using var dialog = new FolderBrowserDialog { Description = "اختر مجلد الحفظ — Choose save folder", UseDescriptionForTitle = true, ShowNewFolderButton = true };
        dialog.SelectedPath = Directory.Exists(settings.saveDirectory) ? settings.saveDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        return DescribePreferences(exportPreferences.Write(scope, settings with { saveDirectory = Path.GetFullPath(dialog.SelectedPath), location = "custom" }));
    }

    private async Task<string?> OpenProject()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Mustamsakati project (*.mtm; legacy projects)|*.mtm;*.mustamsakati;*.mskp;*.mskvault;*.json",
            Multiselect = false,
            CheckFileExists = true
        };
        // Returns null when cancelled, otherwise what ProjectFiles.ReadProject produces for the
        // chosen file.
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        return await ProjectFiles.ReadProject(dialog.FileName);
    }

    private async Task<bool> Print(JsonElement payload)
    {
        // Printing needs a spent output authorization like save and share; the browser's own print
        // dialog then prints the current page.
        await ConsumeOutput(payload, "print");
        view.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        return true;
    }

    private CoreWebView2PrintSettings PrintSettings()
    {
        var settings = view.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintHeaderAndFooter = false;
        settings.ShouldPrintBackgrounds = true;
        settings.PageWidth = 8.267716535433072;
        settings.PageHeight = 11.692913385826772;
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
        return settings;
    }

    /// <summary>
    /// Asks the page to save or discard and waits for it. It returns true when the page reports
    /// "saved" or no document is loaded, and false on failure, a script error or no answer.
    /// </summary>
    private async Task<bool> SaveRecovery()
    {
        if (!documentReady) return true;
        try
        {
            // A clean page is treated as "save"; only a dirty page prompts, and answering No
            // passes false to prepareLeave.
            var save = await view.CoreWebView2.ExecuteScriptAsync("Boolean(window.MSKPro?.isDirty())") != "true" ||
                MessageBox.Show(this, "هل تريد حفظ التعديلات قبل الإغلاق؟\nSave changes before closing?", "Mustamsakati", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            // The page script sets window.__nativeCloseStatus to "saving", then to "saved" or
            // "failed" when prepareLeave settles, so the host can poll it.
            await view.CoreWebView2.ExecuteScriptAsync("window.__nativeCloseStatus='saving';(async()=>{try{await window.MSKActivation?.waitForIdle?.();if(window.MSKLifecycle)await MSKLifecycle.prepareLeave(" + (save ? "true" : "false") + ");window.__nativeCloseStatus='saved';}catch(_){window.__nativeCloseStatus='failed';}})()");
            // 300 polls at 100 ms give about 30 seconds. Results come back JSON-quoted, so
            // "\"saved\"" is success and any value other than "\"saving\"", such as null after a
            // reload, is failure.
            for (var attempt = 0; attempt < 300; attempt++)
            {
                await Task.Delay(100);
                var status = await view.CoreWebView2.ExecuteScriptAsync("window.__nativeCloseStatus");
                if (status == "\"saved\"") return true;
                if (status != "\"saving\"") return false;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every navigation away from a loaded page is cancelled, the page is saved, and the same URL
    /// is navigated again with allowSavedNavigation set so the second pass goes through. If saving
    /// fails the page stays put.
    /// </summary>
    private async void BeforeNavigation(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Non-local targets are always refused, even before the first document is ready.
        if (!IsLocal(e.Uri)) { e.Cancel = true; return; }
        if (allowSavedNavigation) { allowSavedNavigation = false; return; }
        if (!documentReady) return;
        e.Cancel = true;
        if (navigating) return;
        navigating = true;
        try
        {
            if (await SaveRecovery())
            {
                allowSavedNavigation = true;
                view.CoreWebView2.Navigate(e.Uri);
            }
        }
        finally { navigating = false; }
    }

    /// <summary>
    /// Cancels the first close, waits for the page to save and closes again with mayClose set. If
    /// saving cannot be confirmed, the user may close anyway or keep the window open.
    /// </summary>
    private async void SaveBeforeClosing(object? sender, FormClosingEventArgs e)
    {
        if (mayClose || view.CoreWebView2 is null) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        try
        {
            if (await SaveRecovery() || MessageBox.Show(this, "تعذر تأكيد الحفظ. إغلاق دون حفظ؟\nSaving could not be confirmed. Close without saving?", "Mustamsakati", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                mayClose = true;
                Close();
            }
        }
        finally { closing = false; }
    }

    /// <summary>
    /// Checks the shape of an output request. The scope must be a positive decimal account id of at
    /// most 19 digits that also fits in a long, so "9999999999999999999" fails TryParse. Receipt
    /// and token must be 64 lowercase hex characters and the app must be "mustamsakati".
    /// </summary>
    internal static (string Scope, long Account, string Receipt, string Token, long? Epoch) ValidateOutputRequest(JsonElement payload, string operation)
    {
        if (operation is not ("save" or "share" or "print")) throw new InvalidOperationException("output_operation_invalid");
        var scope = payload.GetProperty("scope").GetString() ?? "";
        if (!Regex.IsMatch(scope, @"\A[1-9][0-9]{0,18}\z") || !long.TryParse(scope, out var account))
            throw new InvalidOperationException("output_account_required");
        var authorization = payload.GetProperty("outputAuthorization");
        var receipt = authorization.GetProperty("receipt").GetString() ?? "";
        var token = authorization.GetProperty("token").GetString() ?? "";
        if (authorization.GetProperty("app").GetString() != "mustamsakati" || !Regex.IsMatch(receipt, @"\A[a-f0-9]{64}\z") || !Regex.IsMatch(token, @"\A[a-f0-9]{64}\z"))
            throw new InvalidOperationException("output_authorization_required");
        // The epoch is optional and kept only when it is a JSON number.
        long? epoch = payload.TryGetProperty("epoch", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;
        return (scope, account, receipt, token, epoch);
    }

    /// <summary>
    /// Spends the output authorization with the server for one save, share or print. The workspace
    /// is checked before and after the call against the generation captured on entry, so a page or
    /// account switch during the request aborts the output.
    /// </summary>
    private async Task ConsumeOutput(JsonElement payload, string operation)
    {
        var generation = documentGeneration;
        var (scope, account, receipt, token, epoch) = ValidateOutputRequest(payload, operation);
        await EnsureOutputWorkspace(scope, epoch, generation);
        var request = JsonSerializer.SerializeToElement(new
        {
            route = "exports/native-delivery",
            method = "POST",
            token,
            body = new { receipt, app = "mustamsakati", operation, account_id = account }
        });
        var result = JsonSerializer.SerializeToElement(await api.Send(request));
        var body = result.GetProperty("envelope");
        // The server must answer 200 with allowed = true and echo the same account, app and
        // operation; any mismatch throws.
        if (result.GetProperty("http_status").GetInt32() != 200 || !body.TryGetProperty("allowed", out var allowed) || allowed.ValueKind != JsonValueKind.True ||
            body.GetProperty("account_id").GetInt64() != account || body.GetProperty("app").GetString() != "mustamsakati" || body.GetProperty("operation").GetString() != operation)
            throw new InvalidOperationException("output_authorization_denied");
        await EnsureOutputWorkspace(scope, epoch, generation);
    }

    /// <summary>
    /// Beyond EnsureWorkspace, refuses output from guest, demo or preview pages; anything other
    /// than the exact result "false", including a script error value, counts as preview.
    /// </summary>
    private async Task EnsureOutputWorkspace(string scope, long? epoch, long generation)
    {
        await EnsureWorkspace(scope, epoch);
        var preview = await view.CoreWebView2.ExecuteScriptAsync("Boolean(window.MSK_CONFIG?.guest||window.MSK_CONFIG?.demo||window.BYB_TOOL_CONTEXT?.demo||document.body.classList.contains('demo-preview'))");
        if (generation != documentGeneration || preview != "false") throw new InvalidOperationException("output_context_changed");
    }

    /// <summary>
    /// Removes leftover share and update folders from earlier runs. A folder is deleted only if it
    /// sits directly under its root, has a 32-hex-digit name like the ones ShareFile and
    /// InstallUpdate create, is not a reparse point, was last written over a day ago and has no
    /// subfolders.
    /// </summary>
    private void CleanupSharedExports()
    {
        foreach (var kind in new[] { "Share", "Updates" })
        {
            var root = Path.GetFullPath(Path.Combine(dataDirectory, kind));
            if (!Directory.Exists(root)) continue;
            // At most 1000 folders per root are examined per start; a folder that cannot be read
            // or deleted is skipped.
            foreach (var candidate in Directory.EnumerateDirectories(root).Take(1000))
            {
                try
                {
                    var full = Path.GetFullPath(candidate);
                    var info = new DirectoryInfo(full);
                    if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        !Regex.IsMatch(info.Name, "^[a-f0-9]{32}$") ||
                        (info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0 ||
                        info.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-1) ||
                        Directory.EnumerateDirectories(full).Any()) continue;
                    foreach (var file in Directory.EnumerateFiles(full)) File.Delete(file);
                    Directory.Delete(full, false);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Confirms the local page is still signed in to the given account and, when an epoch is given,
    /// that its local store reports the same epoch. For scope "42" and epoch 7 the script ends with
    /// String(MSK_CONFIG.accountId)==="42"&amp;&amp;window.MSKLocal&amp;&amp;MSKLocal.epoch()===7.
    /// </summary>
    private async Task EnsureWorkspace(string scope, long? epoch = null)
    {
        if (!IsLocal(view.Source?.AbsoluteUri ?? "")) throw new InvalidOperationException("workspace_changed");
        // Serializing the scope produces a quoted, escaped JavaScript string literal; the epoch is
        // written with invariant culture so it is plain digits.
        var script = "Boolean(window.MSK_CONFIG&&MSK_CONFIG.accessAllowed&&String(MSK_CONFIG.accountId)===" + JsonSerializer.Serialize(scope) +
            (epoch is null ? "" : "&&window.MSKLocal&&MSKLocal.epoch()===" + epoch.Value.ToString(CultureInfo.InvariantCulture)) + ")";
        if (await view.CoreWebView2.ExecuteScriptAsync(script) != "true") throw new InvalidOperationException("workspace_changed");
    }

    /// <summary>
    /// Lets the user pick a project or PDF file and returns it as base64, or null when cancelled.
    /// The provider only chooses the starting folder: "onedrive" opens in the folder named by the
    /// OneDrive environment variable when it exists.
    /// </summary>
    private async Task<object?> ChooseCloudFile(JsonElement payload)
    {
        var scope = ExportPreferences.Scope(payload);
        await EnsureWorkspace(scope);
        var provider = payload.TryGetProperty("provider", out var value) ? value.GetString() : "";
        if (provider is not ("drive" or "onedrive" or "system" or "")) throw new InvalidOperationException("invalid_provider");
        using var dialog = new OpenFileDialog
        {
            Filter = "Mustamsakati projects and PDF|*.mtm;*.mustamsakati;*.mskp;*.mskw;*.mskvault;*.json;*.pdf|All files|*.*",
            Title = "اختيار ملف — OneDrive / Google Drive / الجهاز",
            CheckFileExists = true,
            Multiselect = false
        };
        var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
        if (provider == "onedrive" && Directory.Exists(oneDrive)) dialog.InitialDirectory = oneDrive;
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        var name = SafeName(dialog.FileName);
        var extension = Path.GetExtension(name).ToLowerInvariant();
        // The list is narrower than the one in SafeName: images, archives and documents are
        // refused here.
        if (!new[] { ".mtm", ".mustamsakati", ".mskp", ".mskw", ".mskvault", ".json", ".pdf" }.Contains(extension))
            throw new InvalidOperationException("unsupported_file_type");
        // Files over 134,217,728 bytes (128 MiB) are refused before reading.
        if (new FileInfo(dialog.FileName).Length > 134_217_728) throw new InvalidOperationException("file_too_large");
        var bytes = await File.ReadAllBytesAsync(dialog.FileName);
        // Checked again after the read so a file is not handed to a page that switched account
        // meanwhile.
        await EnsureWorkspace(scope);
        return new { name, type = extension == ".pdf" ? "application/pdf" : "application/octet-stream", base64 = Convert.ToBase64String(bytes) };
    }

    /// <summary>
    /// Writes the file into a fresh random folder under Share and opens the system share sheet. The
    /// data is handed over later in ShareRequested, which reads the fields stored here.
    /// </summary>
    private async Task<object> ShareFile(JsonElement payload)
    {
        var scope = ExportPreferences.Scope(payload);
        long? epoch = payload.TryGetProperty("epoch", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;
        var generation = documentGeneration;
        await EnsureWorkspace(scope, epoch);
        await ConsumeOutput(payload, "share");
        var name = SafeName(payload.GetProperty("name").GetString() ?? "");
        var base64 = payload.GetProperty("base64").GetString() ?? "";
        if (base64.Length > 180_000_000) throw new InvalidOperationException("file_too_large");
        var bytes = Convert.FromBase64String(base64);
        // Both limits apply: 180,000,000 characters before decoding and 134,217,728 bytes after.
        if (bytes.Length > 134_217_728) throw new InvalidOperationException("file_too_large");
        var folder = Path.Combine(dataDirectory, "Share", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        await File.WriteAllBytesAsync(path, bytes);
        await EnsureWorkspace(scope, epoch);
        // Re-checked after the writes so the share state is never set for a page that reloaded.
        if (generation != documentGeneration) throw new InvalidOperationException("workspace_changed");
        sharePath = path;
        shareScope = scope;
        shareEpoch = epoch;
        shareGeneration = generation;
        var interop = DataTransferManager.As<IDataTransferManagerInterop>();
        // The share manager for this window is obtained once through the interop interface and the
        // DataRequested handler is attached once.
        if (shareManager is null)
        {
            var iid = new Guid("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");
            var pointer = interop.GetForWindow(Handle, ref iid);
            try
            {
                shareManager = MarshalInterface<DataTransferManager>.FromAbi(pointer);
            }
            finally
            {
                // The raw pointer from GetForWindow is released once FromAbi has produced the
                // managed wrapper.
                Marshal.Release(pointer);
            }
            shareManager.DataRequested += ShareRequested;
        }
        // Showing the share sheet raises DataRequested, which ShareRequested answers.
        interop.ShowShareUIForWindow(Handle);
        return new { shared = true, native = true };
    }

    /// <summary>
    /// Supplies the shared file when the share sheet asks for it. The fields are copied first so a
    /// newer ShareFile call cannot change them midway, and the deferral keeps the request open
    /// across the awaits.
    /// </summary>
    private async void ShareRequested(DataTransferManager sender, DataRequestedEventArgs args)
    {
        var path = sharePath;
        var scope = shareScope;
        var epoch = shareEpoch;
        var generation = shareGeneration;
        var deferral = args.Request.GetDeferral();
        try
        {
            // A missing file, missing state or reloaded page fails the request with a message
            // asking the user to choose the file again.
            if (path is null || scope is null || !File.Exists(path) || generation != documentGeneration)
            {
                args.Request.FailWithDisplayText("أعد اختيار الملف للمشاركة / Select the file again");
                return;
            }
            await EnsureWorkspace(scope, epoch);
            var file = await StorageFile.GetFileFromPathAsync(path);
            await EnsureWorkspace(scope, epoch);
            if (generation != documentGeneration) throw new InvalidOperationException("workspace_changed");
            args.Request.Data.Properties.Title = Path.GetFileName(path);
            args.Request.Data.Properties.Description = "مستمسكاتي · Mustamsakati";
            args.Request.Data.SetStorageItems(new[] { file }, true);
        }
        catch
        {
            args.Request.FailWithDisplayText("تعذّر فتح المشاركة / Sharing is unavailable");
        }
        finally
        {
            // Completing the deferral on every path lets the share sheet continue.
            deferral.Complete();
        }
    }

    /// <summary>
    /// Asks the server for the latest version and verifies the signed manifest with the bundled
    /// publisher key. checkedUpdate is cleared first, so a failed or older result leaves nothing
    /// for InstallUpdate.
    /// </summary>
    private async Task<object> CheckUpdate()
    {
        checkedUpdate = null;
        using var payload = JsonDocument.Parse(JsonSerializer.Serialize(new { route = "apps/mustamsakati/version?current=" + UpdateTrust.Current + "&platform=windows", method = "GET" }));
        var result = await api.Send(payload.RootElement);
        using var data = JsonDocument.Parse(JsonSerializer.Serialize(result));
        var root = data.RootElement;
        if (root.GetProperty("http_status").GetInt32() != 200) throw new InvalidOperationException("update_service_unavailable");
        var body = root.GetProperty("envelope");
        var latest = body.TryGetProperty("latest", out var version) ? version.GetString() : null;
        // With no manifest object the reply says no signed update is available and nothing can be
        // installed.
        if (!body.TryGetProperty("update_manifest", out var manifest) || manifest.ValueKind != JsonValueKind.Object)
            return new { available = false, current = UpdateTrust.Current, latest, channel = "direct", installable = false, status = "signed_update_unavailable" };
        var publisherKey = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "update-publisher.spki"));
        var update = UpdateTrust.Verify(manifest, publisherKey);
        // The signed manifest must name the same version the server reports as latest, or the
        // check throws.
        if (update.Version != latest) throw new InvalidOperationException("update_version_mismatch");
        var newer = UpdateTrust.IsNewer(update.Version);
        if (newer) checkedUpdate = update;
        return new { available = newer, current = UpdateTrust.Current, latest = update.Version, channel = "direct", installable = newer, status = newer ? "verified" : "up_to_date", bytes = update.Bytes };
    }

    /// <summary>
    /// Downloads the checked installer after the user confirms, verifies its size and SHA-256 hash,
    /// and starts it. Only one install runs at a time.
    /// </summary>
    private async Task<object> InstallUpdate()
    {
        if (updateInstalling) throw new InvalidOperationException("update_busy");
        var update = checkedUpdate ?? throw new InvalidOperationException("check_update_first");
        if (MessageBox.Show(this, $"تنزيل وتثبيت مستمسكاتي {update.Version}؟\nاحفظ عملك أولاً. سيفتح برنامج التثبيت العادي بعد التحقق من توقيع الناشر والملف.\nDownload and open the verified {update.Version} installer? Save your work first.", "Mustamsakati — Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return new { cancelled = true };
        updateInstalling = true;
        string? file = null;
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // Redirects are not followed, so the file must come from the manifest URL itself; both
            // the client timeout and the token cap the download at five minutes.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
            using var response = await http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // A 200 status is required; a Content-Length header, when present, must equal the
            // expected size.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is long length && length != update.Bytes)
                throw new InvalidOperationException("update_download_rejected");
            var folder = Path.Combine(dataDirectory, "Updates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, Path.GetFileName(update.Url.AbsolutePath));
            using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
            using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    total += read;
                    // Stops as soon as more bytes arrive than the manifest states; the check after
                    // the loop catches a short download.
                    if (total > update.Bytes) throw new InvalidOperationException("update_size_mismatch");
                    await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                }
                if (total != update.Bytes) throw new InvalidOperationException("update_size_mismatch");
            }
            using (var check = File.OpenRead(file))
            {
                // The hash is hex-encoded in lowercase before comparing with the manifest value.
                if (Convert.ToHexString(await SHA256.HashDataAsync(check, deadline.Token)).ToLowerInvariant() != update.Hash)
                    throw new InvalidOperationException("update_hash_mismatch");
            }
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) });
            // Clearing the path keeps the started installer from being deleted in finally.
            file = null;
            return new { started = true };
        }
        finally
        {
            // On any failure the partial or rejected file is deleted; its empty folder is left for
            // CleanupSharedExports to remove after a day.
            if (file is not null)
            {
                try { File.Delete(file); }
                catch (IOException) { }
            }
            updateInstalling = false;
        }
    }
}
