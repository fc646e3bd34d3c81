/*
 * Drives the app window end to end: Run calls the job tests in a fixed order through Guard, and
 * every test opens windows with Window.Open, talks to the page through Ask, Result and Script, and
 * reports through the shared check delegate that Run sets. Tests leave state on disk for those
 * after them, such as secure values, preferences and the chosen language, so the order matters.
 * Output jobs (save, share, print, api delivery) first register a one-use authorisation with the
 * local server through Grant. Updates runs last because it needs the installers folder.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Mustamsakati;

// Each job of the window, run as its page and its user run it, against the stand-ins.
internal static class JobTests
{
    /// <summary>
    /// Page script that makes the page report a signed-in account 7 with access; account 7 matches
    /// the scope "7" used by the jobs and the account_id in every Grant. Before it runs,
    /// chooseCloudFile answers workspace_changed.
    /// </summary>
    private const string Workspace = "window.MSK_CONFIG={accessAllowed:true,accountId:7}";
    /// <summary>
    /// The app's per-user data folder; tests read its secure and Updates subfolders directly to see
    /// what the app wrote.
    /// </summary>
    private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaVan", "Mustamsakati");
    /// <summary>
    /// Set by Run before any test; null until then.
    /// </summary>
    private static Action<bool, string> check = null!;

    /// <summary>
    /// Reads the capture-protection setting of a window handle; Affinity wraps it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowDisplayAffinity(nint window, out uint affinity);

    internal static void Run(Action<bool, string> report, string installers)
    {
        check = report;
        // The list order is the run order; later tests rely on what earlier ones leave, e.g.
        // Language sets ar again after choosing en.
        foreach (var (name, test) in new (string, Action)[]
                 {
                     ("start", Start), ("launcher hand-off", LauncherHandOff), ("config and device key", Config), ("language", Language),
                     ("theme and close", ThemeAndClose), ("external links", ExternalLinks), ("secure storage", SecureStorage),
                     ("remembered sign-in", Remember), ("camera", Camera), ("export preferences", Preferences), ("api", Api),
                     ("save", Save), ("open project and cloud file", OpenFiles), ("share and print", ShareAndPrint),
                     ("page rules", PageRules), ("ensure WebView2", EnsureWebView2)
                 })
            Guard(name, test);
        // Wrapped in a lambda because it alone takes the installers folder; it runs after every
        // other test.
        Guard("updates", () => Updates(installers));
    }

    /// <summary>
    /// An exception becomes one failed check named "&lt;test&gt; ran through: &lt;error&gt;", so
    /// the tests after it still run; checks the test already reported stay as they are.
    /// </summary>
    private static void Guard(string name, Action test)
    {
        try { test(); }
        catch (Exception error) { check(false, name + " ran through: " + error); }
    }

    /// <summary>
    /// 32 random bytes as 64 lowercase hex characters: fresh receipts, tokens and temporary file
    /// names, so runs don't collide.
    /// </summary>
    private static string Hex() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    // An output the account server grants once, through the server stand-in's own route.
    private static object Grant(string operation)
    {
        // Registers receipt, token, account 7 and operation with the server's grants route, then
        // returns only app, receipt and token in the shape the app takes as outputAuthorization;
        // the app supplies account and operation itself. The server removes a grant when a
        // delivery uses it, so each output call needs a new Grant.
        var (receipt, token) = (Hex(), Hex());
        using var http = new HttpClient();
        var body = JsonSerializer.Serialize(new { receipt, token, account_id = 7, operation });
        // .Result blocks until the post completes; a non-success status throws, which Guard
        // reports.
        http.PostAsync("http://localhost/stand-in/grants", new StringContent(body, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        return new { app = "mustamsakati", receipt, token };
    }

    private static string Captured(Action action)
    {
        // Swaps Console.Out for a StringWriter for the length of the action and restores it in
        // finally, even when the action throws; share and print are judged by what the app writes
        // to the console meanwhile.
        var output = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try { action(); }
        finally { Console.SetOut(output); }
        return captured.ToString();
    }

    private static void Start()
    {
        using var first = Window.Open();
        // The first start of the run is expected on index.html, before Language changes the page.
        check(first.View.Source!.AbsoluteUri == "https://mustamsakati.local/index.html", "Start loads index.html");
        // Reads openingId from the config job; the second window opens while the first is still
        // undisposed, so both are expected to share one opening.
        string Opening(Window window) => window.Ask("config").GetProperty("result").GetProperty("openingId").GetString()!;
        using (var second = Window.Open())
            check(Opening(second) == Opening(first), "A start while the opening is active reuses its opening id");
    }

    private static void LauncherHandOff()
    {
        // A hand-off request with a 64-character request code and verifier that expires 60000 ms
        // (one minute) from now, in Unix milliseconds.
        var request = JsonSerializer.SerializeToElement(new
        {
            client_id = "mustamsakati-windows", request_code = new string('c', 64), code_verifier = new string('d', 64),
            expires_at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000
        });
        // The returned nonce goes on the command line; the first start consumes it and must store
        // the request, verifier included, under the secure key native-auth.
        var nonce = NativeLaunchAuthorization.Write(request);
        using (var window = Window.Open("--target", "local", "--launcher-authorization", nonce))
            check(window.Result("secureGet", new { key = "native-auth" }).Contains(new string('d', 64)), "Launcher hand-off lands in secure native-auth");
        try
        {
            // Reusing the nonce is expected to make Window.Open throw InvalidOperationException;
            // if it opens instead, check(false) records the failure, and any other exception type
            // reaches Guard.
            using var window = Window.Open("--target", "local", "--launcher-authorization", nonce);
            check(false, "A used launcher nonce stops the start");
        }
        catch (InvalidOperationException error)
        {
            check(error.Message.StartsWith("The Launcher authorization has expired"), "A used launcher nonce stops the start");
        }
    }

    private static void Config()
    {
        string key;
        using (var window = Window.Open())
        {
            var config = window.Ask("config").GetProperty("result");
            // All five fields are checked in one expression, so one wrong field fails the whole
            // check without saying which.
            check(config.GetProperty("platform").GetString() == "windows" && config.GetProperty("current").GetString() == "1.0.0" &&
                  config.GetProperty("api").GetString() == "http://localhost/BuildYourBusiness/api/v1/" && config.GetProperty("offlinePublicKey").GetString() == "" &&
                  Guid.TryParse(config.GetProperty("openingId").GetString(), out _), "config answers platform, version, local API base, key and opening id");
            // Result gives the answer as JSON text, so a string arrives quoted: the pattern
            // expects the quotes around 64 lowercase hex characters.
            key = window.Result("deviceKey");
            check(System.Text.RegularExpressions.Regex.IsMatch(key, "^\"[a-f0-9]{64}\"$"), "deviceKey answers 64 hex characters");
        }
        using (var window = Window.Open("--target", "cloud"))
        {
            // Compared with the key from the local start, so the device key must hold across
            // restarts and targets.
            check(window.Result("deviceKey") == key, "deviceKey is the same on every start");
            // The cloud target switches the API base; its user/me call is expected to fail as
            // network_unavailable rather than with an HTTP status.
            check(window.Ask("config").GetProperty("result").GetProperty("api").GetString() == "https://www.publisher.example/BuildYourBusiness/api/v1/" &&
                  window.Result("api", new { route = "user/me", method = "GET" }) == "error:network_unavailable", "--target cloud uses the cloud API, unreachable here");
        }
    }

    private static void Language()
    {
        using (var window = Window.Open())
        {
            check(window.Result("languageSet", new { language = "en" }) == "true", "languageSet en answers true");
            check(window.Result("languageSet", new { language = "fr" }) == "error:invalid_language", "Another language is invalid_language");
        }
        using (var window = Window.Open())
        {
            // The choice takes effect at the next start: this second window opens on /en.html.
            check(window.View.Source!.AbsolutePath == "/en.html", "English chosen loads en.html at the next start");
            // Sets ar before closing, so later starts are not left on the English page.
            window.Result("languageSet", new { language = "ar" });
        }
    }

    /// <summary>
    /// Installs a prepareLeave that records the save flag it receives in __left and resolves;
    /// __left.join() then reads "true" only if the app asked the page to save before leaving.
    /// </summary>
    private const string Lifecycle = "window.__left=[];window.MSKLifecycle={prepareLeave:function(save){__left.push(save);return Promise.resolve();}}";

    private static void ThemeAndClose()
    {
        // Not in a using block: close is expected to dispose the form, and the checks read
        // IsDisposed afterwards.
        var window = Window.Open();
        // Dark theme is expected to paint the form with RGB 12, 20, 36.
        check(window.Result("theme", new { dark = true }) == "true" && window.Form.BackColor == Color.FromArgb(12, 20, 36), "theme dark answers true and darkens the window");
        window.Script(Lifecycle);
        string? left = null;
        // Snapshots __left when a navigation that was not cancelled starts; ??= keeps the first
        // snapshot, so later navigations don't overwrite it.
        window.Core.NavigationStarting += (_, e) => { if (!e.Cancel) left ??= window.Script("__left.join()"); };
        window.Script("location.assign('https://mustamsakati.local/en.html')");
        check(Window.Until(() => window.View.Source!.AbsolutePath == "/en.html") && left == "\"true\"", "Navigating away runs the save handshake first");
        // Clears recorded dialog titles so the next check sees only the prompt that close raises.
        Window.Dialogs.Clear();
        // A prepareLeave that rejects makes the page unable to save, and the test expects close to
        // ask the user; the No queued next keeps the window open.
        window.Script("window.MSKLifecycle={prepareLeave:function(){return Promise.reject(new Error('busy'));}}");
        Window.Answer("No");
        window.Ask("close");
        check(Window.Until(() => Window.Dialogs.LastOrDefault() == "Mustamsakati") && !window.Form.IsDisposed, "close keeps the window when the user keeps unsaved work");
        // A resolving prepareLeave again, so the second close can finish and dispose the form.
        window.Script(Lifecycle);
        window.Ask("close");
        check(Window.Until(() => window.Form.IsDisposed) && window.Script("__left.join()") == "\"true\"", "close runs the save handshake and closes");
    }

    // The system opener (xdg-open) hands what it opens to BROWSER: a script that writes it down.
    private static string Opener()
    {
        // A unique log path per call; the script appends each opened address as a line, so
        // File.Exists on the log tells whether anything was opened yet.
        var opened = Path.Combine(Path.GetTempPath(), "opened-" + Hex());
        File.WriteAllText(opened + ".sh", "#!/bin/sh\necho \"$1\" >> \"" + opened + "\"\n");
        // WaitForExit makes sure the script is executable before BROWSER points at it.
        System.Diagnostics.Process.Start("chmod", "+x \"" + opened + ".sh\"")!.WaitForExit();
        // Set for this process, so processes it starts afterwards inherit it.
        Environment.SetEnvironmentVariable("BROWSER", opened + ".sh");
        return opened;
    }

    private static void ExternalLinks()
    {
        var opened = Opener();
        using var window = Window.Open();
        check(window.Result("openExternal", new { url = "https://www.publisher.example/BuildYourBusiness/account.php" }) == "true", "openExternal allows the account page");
        check(Window.Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == "http://localhost/BuildYourBusiness/account.php"), "The local target's account page goes to the system opener");
        check(window.Result("openExternal", new { url = "https://evil.example/" }) == "error:external_link_denied", "Other links are external_link_denied");
    }

    private static void SecureStorage()
    {
        using (var window = Window.Open())
        {
            // An auth value carrying a license; storing it is expected to also write license-cache
            // and session-boundary, checked below straight from disk.
            window.Result("secureSet", new { key = "auth", value = "{\"token\":\"secret-token\",\"license\":{\"plan\":\"pro\"}}" });
            check(window.Result("secureSet", new { key = "opening-id", value = "x" }) == "error:invalid_storage_key", "Keys outside the list are invalid_storage_key");
        }
        using (var window = Window.Open())
            check(window.Result("secureGet", new { key = "auth" }).Contains("secret-token"), "secureSet values survive a restart");
        // A separate SecureStore on the app's folder can read the values because this process runs
        // as the same Windows user with the same entropy.
        var store = new SecureStore(Path.Combine(Data, "secure"));
        // session-boundary must equal what SessionBoundary.Current gives now: same user, logon
        // session and boot minute.
        check(store.Get("license-cache") == "{\"plan\":\"pro\"}" && store.Get("session-boundary") == SessionBoundary.Current(), "auth with a license also stores license-cache and session-boundary");
        // Raw file text is searched for the token; the encrypted files must not contain it.
        check(!Directory.GetFiles(Path.Combine(Data, "secure")).Any(file => File.ReadAllText(file).Contains("secret-token")), "Secure values are not plain text on disk");
    }

    private static void Remember()
    {
        using (var window = Window.Open())
        {
            // The identifier is padded with spaces and the password has a non-ASCII letter;
            // rememberGet later expects the identifier trimmed and the password unchanged.
            window.Result("rememberSet", new { enabled = true, identifier = " user@example.com ", password = "pässword" });
            // A whitespace-only identifier counts as empty.
            check(window.Result("rememberSet", new { enabled = true, identifier = " ", password = "x" }) == "error:invalid_remembered_credentials", "An empty identifier is invalid_remembered_credentials");
            // The valid sign-in is set again after the refused call, so the restart check reads a
            // value written by a successful set.
            window.Result("rememberSet", new { enabled = true, identifier = " user@example.com ", password = "pässword" });
        }
        using (var window = Window.Open())
        {
            check(window.Result("rememberGet") == "{\"identifier\":\"user@example.com\",\"password\":\"pässword\"}", "A remembered sign-in survives a restart");
            // Disabling needs no identifier or password and clears the stored pair, so rememberGet
            // answers JSON null.
            window.Result("rememberSet", new { enabled = false });
            check(window.Result("rememberGet") == "null", "rememberSet disabled forgets the sign-in");
        }
    }

    private static void Camera()
    {
        using var window = Window.Open();
        // Page script that requests the camera and records the outcome in __camera, starting from
        // pending.
        const string Capture = "window.__camera='pending';navigator.mediaDevices.getUserMedia({video:true}).then(function(){__camera='allowed';},function(){__camera='denied';})";
        // Yes is queued for the permission question that cameraAccess for scope 7 raises.
        Window.Answer("Yes");
        window.Result("cameraAccess", new { scope = "7" });
        window.Script(Capture);
        check(window.Script("__camera") == "\"allowed\"", "After Yes the page's camera request is allowed");
        // A second request with no new cameraAccess is expected to be denied: one grant serves one
        // request.
        window.Script(Capture);
        check(window.Script("__camera") == "\"denied\"", "The camera grant serves one request");
        // With No queued, cameraAccess itself fails with camera_permission_denied.
        Window.Answer("No");
        check(window.Result("cameraAccess", new { scope = "7" }) == "error:camera_permission_denied", "No is camera_permission_denied");
    }

    private static void Preferences()
    {
        using var window = Window.Open();
        // gif is expected back as jpg; Downloads with dayFolders resolves to
        // HOME/Downloads/Mustamsakati/Images/<today as dd-MM-yyyy>.
        var set = window.Ask("preferencesSet", new { scope = "7", format = "gif", dpi = 300, location = "downloads", dayFolders = true }).GetProperty("result");
        check(set.GetProperty("format").GetString() == "jpg" && set.GetProperty("dpi").GetInt32() == 300 &&
              set.GetProperty("resolvedDirectory").GetString() == Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Downloads", "Mustamsakati", "Images", DateTime.Now.ToString("dd-MM-yyyy")),
              "preferencesSet normalises and resolves the day folder in Downloads");
        // Scope 8 was never set, so it answers the default location, documents, showing that scope
        // 7's settings stay in scope 7.
        check(window.Ask("preferencesGet", new { scope = "8" }).GetProperty("result").GetProperty("location").GetString() == "documents", "Preferences are kept per scope");
        // custom needs a folder chosen first.
        check(window.Result("preferencesSet", new { scope = "7", location = "custom" }) == "error:choose_save_folder_first", "custom without a folder is choose_save_folder_first");
        // OK is queued for the folder dialog that chooseSaveFolder opens; the folder returned must
        // then exist and location become custom.
        Window.Answer("OK");
        var chosen = window.Ask("chooseSaveFolder", new { scope = "9" }).GetProperty("result");
        check(chosen.GetProperty("location").GetString() == "custom" && Directory.Exists(chosen.GetProperty("saveDirectory").GetString()), "chooseSaveFolder sets the chosen custom folder");
        // A scope with path characters such as ../ is refused.
        check(window.Result("preferencesGet", new { scope = "../7" }) == "error:invalid_preference_scope", "An invalid scope is invalid_preference_scope");
    }

    private static void Api()
    {
        using var window = Window.Open();
        // api answers with http_status and the server's JSON as envelope; only the presence of
        // latest is checked, since the server sends latest as null when it finds no installer.
        var version = window.Ask("api", new { route = "apps/mustamsakati/version?current=1.0.0&platform=windows", method = "GET" }).GetProperty("result");
        check(version.GetProperty("http_status").GetInt32() == 200 && version.GetProperty("envelope").TryGetProperty("latest", out _), "api reaches the server's version route");
        var grant = JsonSerializer.SerializeToElement(Grant("print"));
        // The grant's token is passed apart from the body; the server reads it from the
        // Authorization Bearer header, and the receipt, account and operation must match the
        // grant.
        var delivery = window.Ask("api", new
        {
            route = "exports/native-delivery", method = "POST", token = grant.GetProperty("token").GetString(),
            body = new { receipt = grant.GetProperty("receipt").GetString(), app = "mustamsakati", operation = "print", account_id = 7 }
        }).GetProperty("result");
        check(delivery.GetProperty("envelope").GetProperty("allowed").GetBoolean(), "api sends the token and the body");
        // admin/users is a route outside those the app lets through.
        check(window.Result("api", new { route = "admin/users", method = "POST" }) == "error:api_route_denied", "A denied route is api_route_denied");
    }

    private static void Save()
    {
        using var window = Window.Open();
        // Signs the page in as account 7, matching scope 7 and the grants.
        window.Script(Workspace);
        // Downloads with day folders and unique naming, so the first save's path is predictable
        // and repeats get numbered.
        window.Result("preferencesSet", new { scope = "7", location = "downloads", dayFolders = true, conflict = "unique" });
        // Builds a save request for scope 7 with text as base64 content and a new save grant per
        // call, because the server uses a grant once; force sets forceDialog.
        object Export(string text, bool force = false) => new
        {
            scope = "7", name = "page.jpg", projectName = "Trip", base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)),
            forceDialog = force, outputAuthorization = Grant("save")
        };
        var first = window.Ask("save", Export("one")).GetProperty("result");
        // The saved name is the project name plus today's date as yyyy-MM-dd, e.g. "Trip
        // (yyyy-MM-dd).jpg", while the folder uses dd-MM-yyyy; only .jpg is kept from page.jpg.
        var name = "Trip (" + DateTime.Now.ToString("yyyy-MM-dd") + ")";
        var path = first.GetProperty("path").GetString()!;
        check(path == Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Downloads", "Mustamsakati", "Images", DateTime.Now.ToString("dd-MM-yyyy"), name + ".jpg") &&
              File.ReadAllText(path) == "one", "save writes the named export into the day folder");
        // unique appends (2) to the second save of the same name.
        check(window.Ask("save", Export("two")).GetProperty("result").GetProperty("name").GetString() == name + " (2).jpg", "Saving again with unique gives name (2)");
        // A well-formed authorisation whose receipt and token were never granted.
        var denied = new { scope = "7", name = "page.jpg", base64 = "AA==", outputAuthorization = new { app = "mustamsakati", receipt = Hex(), token = Hex() } };
        check(window.Result("save", denied) == "error:output_authorization_denied", "save without the server's grant is refused");
        window.Result("preferencesSet", new { scope = "7", conflict = "overwrite" });
        // overwrite writes "three" into the first file, and no (3) file may appear.
        window.Result("save", Export("three"));
        check(File.ReadAllText(path) == "three" && !File.Exists(Path.Combine(Path.GetDirectoryName(path)!, name + " (3).jpg")), "overwrite replaces the export");
        window.Result("preferencesSet", new { scope = "7", conflict = "ask" });
        // ask raises a conflict question; No keeps both files, so the new copy takes the next free
        // number, (3).
        Window.Answer("No");
        check(window.Ask("save", Export("four")).GetProperty("result").GetProperty("name").GetString() == name + " (3).jpg", "ask, answered No, saves a unique copy");
        // documents is set, yet forceDialog still shows the save dialog; the queued Save answer
        // fills its file name with a temporary path, where the file must land.
        window.Result("preferencesSet", new { scope = "7", location = "documents" });
        var chosen = Path.Combine(Path.GetTempPath(), Hex() + ".jpg");
        Window.Answer("Save", dialog => Window.FileName(dialog, chosen));
        window.Result("save", Export("five", true));
        check(File.ReadAllText(chosen) == "five", "forceDialog saves where the save dialog says");
    }

    private static void OpenFiles()
    {
        // A minimal project file with an empty pages list.
        var project = Path.Combine(Path.GetTempPath(), Hex() + ".mtm");
        File.WriteAllText(project, "{\"pages\":[]}");
        using var window = Window.Open();
        // The callback puts the project path into the open dialog before Open is pressed.
        Window.Answer("Open", dialog => Window.FileName(dialog, project));
        check(window.Ask("openProject").GetProperty("result").GetString() == "{\"pages\":[]}", "openProject returns the chosen project's text");
        Window.Answer("Cancel");
        check(window.Result("openProject") == "null", "A cancelled openProject answers null");
        // Three hex strings give a 192-character name plus .mtm, over the 150 characters the check
        // names.
        var named = Path.Combine(Path.GetTempPath(), Hex() + Hex() + Hex() + ".mtm");
        File.Copy(project, named);
        Window.Answer("Open", dialog => Window.FileName(dialog, named));
        check(window.Result("openProject").Contains("pages"), "A project named with over 150 characters opens");
        // This fresh window has no MSK_CONFIG yet, so the workspace check fails.
        check(window.Result("chooseCloudFile", new { scope = "7" }) == "error:workspace_changed", "chooseCloudFile needs the signed-in workspace");
        window.Script(Workspace);
        Window.Answer("Open", dialog => Window.FileName(dialog, project));
        // The answer is the file's bytes as base64, compared with the bytes on disk.
        check(window.Ask("chooseCloudFile", new { scope = "7", provider = "drive" }).GetProperty("result").GetProperty("base64").GetString() ==
              Convert.ToBase64String(File.ReadAllBytes(project)), "chooseCloudFile returns the chosen file");
        var program = Path.ChangeExtension(project, ".exe");
        // A file with an .exe extension and a two-byte body is refused by its type.
        File.WriteAllText(program, "MZ");
        Window.Answer("Open", dialog => Window.FileName(dialog, program));
        check(window.Result("chooseCloudFile", new { scope = "7" }) == "error:unsupported_file_type", "A .exe is unsupported_file_type");
    }

    private static void ShareAndPrint()
    {
        using var window = Window.Open();
        window.Script(Workspace);
        // The pattern expects the file name, the app's display title and a path ending in
        // Share/<32 hex characters>/scan.png.
        var shared = Captured(() => window.Result("share", new { scope = "7", name = "scan.png", base64 = "iVBORw0KGgo=", outputAuthorization = Grant("share") }));
        check(System.Text.RegularExpressions.Regex.IsMatch(shared, "share-sheet: shared \"scan.png\" \\(مستمسكاتي · Mustamsakati\\): .*/Share/[a-f0-9]{32}/scan.png"), "share hands the file to the share sheet");
        // print takes its own print grant; its outcome is read from the console text too.
        check(Captured(() => window.Result("print", new { scope = "7", outputAuthorization = Grant("print") })).Contains("print dialog shown"), "print shows the print dialog");
        // Marking the page as a demo preview (a demo flag and a body class) must refuse output
        // even with a valid grant.
        window.Script("window.MSK_CONFIG.demo=true;document.body.classList.add('demo-preview')");
        check(window.Result("print", new { scope = "7", outputAuthorization = Grant("print") }) == "error:output_context_changed", "No output from a demo preview");
    }

    private static void PageRules()
    {
        using var window = Window.Open();
        // Records the status code of the response each request got from the app's handlers; null
        // means no response was set and the request went on.
        var responses = new List<int?>();
        window.Core.WebResourceRequested += (_, e) => responses.Add(e.Response?.StatusCode);
        // Starts a fetch that stores "status content-type" or "network" in __fetched and reads it
        // back as JSON text; a 403 with no content type gives "\"403 \"", the trailing space
        // coming from the empty header.
        string Fetch(string url)
        {
            window.Script("fetch('" + url + "').then(function(r){__fetched=r.status+' '+(r.headers.get('content-type')||'');},function(){__fetched='network';})");
            return window.Script("__fetched");
        }
        // Declares __fetched so the first read doesn't throw a ReferenceError.
        window.Script("var __fetched");
        check(Fetch("https://example.com/") == "\"403 \"", "Other origins are answered 403");
        // A network failure, not a 403, shows the request was passed on instead of answered by the
        // app.
        check(Fetch("https://www.googleapis.com/drive/v3/files") == "\"network\"", "The Drive API is let through");
        window.Script("new Image().src='https://lh3.googleusercontent.com/a/photo'");
        check(responses.Last() is null, "Google profile images are let through");
        // A temporary .mjs file in the served www folder, removed in finally, to see the MIME type
        // the app serves it with.
        var module = Path.Combine(AppContext.BaseDirectory, "www", "check.mjs");
        File.WriteAllText(module, "export{}");
        try { check(Fetch("https://mustamsakati.local/check.mjs") == "\"200 text/javascript\"", ".mjs is served as text/javascript"); }
        finally { File.Delete(module); }
        // The frame is expected never to report itself loaded.
        check(window.Script("var f=document.createElement('iframe');f.src='https://mustamsakati.local/en.html';f.loaded||null") == "null", "Frames are refused");
        var handled = false;
        // handled ends true only if the new-window request was marked handled and every download
        // that started was cancelled; &= needs the new-window handler to run first, as window.open
        // does in the script below.
        window.Core.NewWindowRequested += (_, e) => handled = e.Handled;
        window.Core.DownloadStarting += (_, e) => handled &= e.Cancel;
        window.Script("window.open('https://mustamsakati.local/en.html');var a=document.createElement('a');a.href='https://mustamsakati.local/x.zip';a.download='x.zip';a.click()");
        check(handled, "New windows and downloads are refused");
        window.Script("window.__clip='none';document.onclick=function(){navigator.clipboard.readText().then(function(){__clip='read';},function(){__clip='denied';});}");
        // Calling the handler from script is not a user gesture, so the read must be denied.
        window.Script("document.onclick()");
        check(window.Script("__clip") == "\"denied\"", "Clipboard read without the user's gesture is denied");
        // With text on the system clipboard, a simulated left click is expected to count as the
        // user's gesture for the same handler.
        Clipboard.SetText("copied");
        Click(window, MouseButtons.Left);
        check(window.Script("__clip") == "\"read\"", "Clipboard read on the user's own click is allowed");
        // Fakes focus on an editable element so the right-click menu is built for editing.
        window.Script("document.activeElement={isContentEditable:true}");
        Click(window, MouseButtons.Right);
        // Every item must pass WebViewEditing.KeepEditingCommand, and paste must be among them.
        check(window.View.LastContextMenu!.All(WebViewEditing.KeepEditingCommand) && window.View.LastContextMenu!.Contains("paste"), "An editable field's menu keeps only editing commands");
        window.Script("document.activeElement=null");
        Click(window, MouseButtons.Right);
        check(window.View.LastContextMenu is null, "Elsewhere no context menu");
        // As these checks name them, 17 means capture protection on and 0 off; Until gives the app
        // time to react after the page's account state changes.
        check(Affinity(window) == 17, "Capture protection is on while no account is signed in");
        window.Script(Workspace);
        check(Window.Until(() => Affinity(window) == 0, 5), "Capture protection is off for a signed-in account's page");
        window.Script("MSK_CONFIG.demo=true");
        check(Window.Until(() => Affinity(window) == 17, 5), "Capture protection is back on for a demo");
    }

    /// <summary>
    /// uint.MaxValue when the call fails, which is neither 0 nor 17, so those checks fail.
    /// </summary>
    private static uint Affinity(Window window) => GetWindowDisplayAffinity(window.Form.Handle, out var value) ? value : uint.MaxValue;

    /// <summary>
    /// OnMouseUp is protected, so it is invoked by reflection; the call dispatches virtually to the
    /// view's override, here as a single click at 10, 10.
    /// </summary>
    private static void Click(Window window, MouseButtons button) =>
        typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(window.View, new object[] { new MouseEventArgs(button, 1, 10, 10, 0) });

    private static void EnsureWebView2()
    {
        int Exit(string? registry)
        {
            // Runs the app under mono from its own folder with --ensure-webview2 and returns its
            // exit code.
            var start = new ProcessStartInfo("mono", "Mustamsakati.exe --ensure-webview2") { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false };
            // A fresh random path, holding no registry data, hides the runtime's registration from
            // the child process.
            if (registry is not null) start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using var process = System.Diagnostics.Process.Start(start)!;
            process.WaitForExit();
            return process.ExitCode;
        }
        check(Exit(null) == 0, "--ensure-webview2 exits 0 with the runtime registered");
        // 13 is the exit code the check names for no runtime and no verified installer.
        check(Exit(Path.Combine(Path.GetTempPath(), Hex())) == 13, "--ensure-webview2 exits 13 without the runtime or its verified installer");
    }

    private static void Updates(string installers)
    {
        // A new window with no updateCheck yet refuses to install.
        using (var window = Window.Open())
            check(window.Result("updateInstall") == "error:check_update_first", "updateInstall before a check is check_update_first");
        // A 2048-byte random file named as version 1.1.0 in the served folder; the server builds
        // its signed manifest from the newest file named this way.
        var installer = Path.Combine(installers, "Mustamsakati-1.1.0-win-x64-setup.exe");
        File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(2048));
        var opened = Opener();
        // Waits until the opener log names an existing file with exactly the bytes now served,
        // then deletes the log so the next hand-over is detected afresh; false if Until gives up.
        bool HandedOver()
        {
            var served = File.ReadAllBytes(installer);
            var handed = Window.Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim() is var path && File.Exists(path) &&
                                             File.ReadAllBytes(path).SequenceEqual(served));
            File.Delete(opened);
            return handed;
        }
        try
        {
            // No is queued for the update offer the start-up check is expected to show, so the
            // first start installs nothing.
            Window.Answer("No");
            using var window = Window.Open();
            check(Window.Until(() => Window.Dialogs.LastOrDefault() == "Mustamsakati — Update"), "The start-up check offers the verified update");
            // The check is expected to answer status verified with the 2048-byte size of the
            // served file.
            var found = window.Ask("updateCheck").GetProperty("result");
            check(found.GetProperty("available").GetBoolean() && found.GetProperty("status").GetString() == "verified" && found.GetProperty("bytes").GetInt64() == 2048,
                "updateCheck answers the verified update with its bytes");
            Window.Answer("Yes");
            check(window.Result("updateInstall") == "{\"started\":true}" && HandedOver(), "updateInstall, Yes clicked, hands the downloaded installer to the system opener");
            var updates = Path.Combine(Data, "Updates");
            // Counts files already kept in the app's Updates folder, to prove the refused install
            // adds none.
            var kept = Directory.GetFiles(updates, "*", SearchOption.AllDirectories).Length;
            // New random bytes make the served file differ from the hash in the checked manifest.
            File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(2048));
            Window.Answer("Yes");
            check(window.Result("updateInstall") == "error:update_hash_mismatch" && Directory.GetFiles(updates, "*", SearchOption.AllDirectories).Length == kept,
                "An installer changed after the check is update_hash_mismatch and is not kept");
            // Replaces the pinned key file with another RSA key's SubjectPublicKeyInfo, so the
            // server's signature no longer matches; finally restores the original text even if the
            // check throws.
            var keyFile = Path.Combine(AppContext.BaseDirectory, "update-publisher.spki");
            var pinned = File.ReadAllText(keyFile);
            using var other = RSA.Create(2048);
            File.WriteAllText(keyFile, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()));
            try { check(window.Result("updateCheck") == "error:update_signature_invalid", "A manifest signed by another key is refused"); }
            finally { File.WriteAllText(keyFile, pinned); }
            // Yes answers the update offer from appUpdateCheck; the window must close after
            // handing over the installer, and the first dialog recorded since the clear must be
            // that offer.
            Window.Dialogs.Clear();
            Window.Answer("Yes");
            Window.Answer("OK"); // closes the warning that an installer the opener never got leaves
            window.Result("appUpdateCheck");
            check(Window.Until(() => window.Form.IsDisposed) && Window.Dialogs.FirstOrDefault() == "Mustamsakati — Update" && HandedOver(),
                "appUpdateCheck, Yes clicked, hands the installer to the system opener and closes the window");
        }
        finally { File.Delete(installer); }
    }
}
