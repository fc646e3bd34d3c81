// Stand-in for Microsoft.Web.WebView2.Core, the WebView2 browser engine (Windows only): only the members
// that the program calls. Pages load from a virtual-host folder and their inline scripts run in Jint; what a
// page asks for (fetch, camera, clipboard, frames, windows, downloads) raises the events the host judges.
using System.Text.RegularExpressions;
using Jint;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, Other = 16 }
public enum CoreWebView2BrowsingDataKinds { DiskCache = 2 }
public enum CoreWebView2PrintDialogKind { Browser, System }

public sealed class CoreWebView2EnvironmentOptions { }

public sealed class CoreWebView2Environment
{
    /// <summary>
    /// browserExecutableFolder and options are ignored here, and no runtime is needed. WebView2
    /// looks for the runtime in that folder, or the installed one when it is null, and fails
    /// without one.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions? options)
    {
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    internal string UserDataFolder { get; private set; } = Path.Combine(Path.GetTempPath(), "WebView2");

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public sealed class CoreWebView2PrintSettings
{
    public bool ShouldPrintHeaderAndFooter { get; set; } = true;
    public bool ShouldPrintBackgrounds { get; set; }
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
    public double MarginTop { get; set; } = 0.4;
    public double MarginBottom { get; set; } = 0.4;
    public double MarginLeft { get; set; } = 0.4;
    public double MarginRight { get; set; } = 0.4;
}

public sealed class CoreWebView2Settings
{
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
}

public sealed class CoreWebView2Profile
{
    private readonly string folder;
    internal CoreWebView2Profile(string folder) => this.folder = folder;

    /// <summary>
    /// Only DiskCache is handled here, by deleting a Cache folder under the user data folder;
    /// WebView2 clears the browsing data of each kind asked for.
    /// </summary>
    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds)
    {
        var cache = Path.Combine(folder, "Cache");
        if (kinds.HasFlag(CoreWebView2BrowsingDataKinds.DiskCache) && Directory.Exists(cache)) Directory.Delete(cache, true);
        return Task.CompletedTask;
    }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool IsUserInitiated { get; internal set; }
    public bool Cancel { get; set; }
}
public sealed class CoreWebView2ContentLoadingEventArgs : EventArgs { }
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Handled { get; set; }
}
public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Cancel { get; set; }
}
public sealed class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; } = "";
    public string Method { get; internal set; } = "GET";
}
public sealed class CoreWebView2WebResourceResponse
{
    public Stream? Content { get; internal set; }
    public int StatusCode { get; internal set; }
    public string ReasonPhrase { get; internal set; } = "";
    public string Headers { get; internal set; } = "";
}
public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; } = new();
    public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
}
public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public CoreWebView2PermissionKind PermissionKind { get; internal set; }
    public bool IsUserInitiated { get; internal set; }
    public CoreWebView2PermissionState State { get; set; }
    public bool SavesInProfile { get; set; } = true;
}
public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; } = "";
    public string WebMessageAsJson { get; internal set; } = "";
}
public sealed class CoreWebView2ContextMenuTarget
{
    public bool IsEditable { get; internal set; }
    public string FrameUri { get; internal set; } = "";
}
public sealed class CoreWebView2ContextMenuItem
{
    public string Name { get; internal set; } = "";
}
public sealed class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
{
    public CoreWebView2ContextMenuTarget ContextMenuTarget { get; internal set; } = new();
    public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    // The page's own window, document and navigator, written in the page's language over a few host calls.
    private const string Prelude = @"var window=globalThis,self=globalThis,__listeners=[];
var chrome={webview:{postMessage:function(m){__host.post(JSON.stringify(m));},addEventListener:function(t,f){if(t==='message')__listeners.push(f);}}};
function __deliver(json){var e={data:JSON.parse(json)};__listeners.slice().forEach(function(f){f(e);});}
var document={activeElement:null,onclick:null,body:{classList:{items:[],add:function(c){if(this.items.indexOf(c)<0)this.items.push(c);},remove:function(c){this.items=this.items.filter(function(x){return x!==c;});},contains:function(c){return this.items.indexOf(c)>=0;}}},
createElement:function(tag){var e={tagName:String(tag).toUpperCase(),href:'',download:''};
if(e.tagName==='IFRAME')Object.defineProperty(e,'src',{set:function(u){if(__host.frame(String(u)))e.loaded=String(u);}});
e.click=function(){if(e.href)(e.download?__host.download(e.href):__host.navigate(e.href));};return e;}};
var location={assign:function(u){__host.navigate(String(u));}};
window.open=function(u){__host.newWindow(String(u));return null;};
function __response(r){return {status:r.status,ok:r.status>=200&&r.status<300,headers:{get:function(n){return r.headers[String(n).toLowerCase()]||null;}},text:function(){return Promise.resolve(r.body);},json:function(){return Promise.resolve(JSON.parse(r.body));}};}
function fetch(u,o){var r=__host.fetch(String(u),(o&&o.method)||'GET','Fetch');return r?Promise.resolve(__response(JSON.parse(r))):Promise.reject(new TypeError('Failed to fetch'));}
function Image(){}Object.defineProperty(Image.prototype,'src',{set:function(u){var r=__host.fetch(String(u),'GET','Image');var f=r&&JSON.parse(r).status===200?this.onload:this.onerror;if(f)f({type:'load'});}});
var navigator={mediaDevices:{getUserMedia:function(){return __host.permission('Camera')?Promise.resolve({active:true}):Promise.reject(new Error('NotAllowedError'));}},
clipboard:{readText:function(){var t=__host.clipboard();return t===null?Promise.reject(new Error('NotAllowedError')):Promise.resolve(t);}}};";

    private readonly SynchronizationContext context;
    private readonly Dictionary<string, string> hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(Regex Uri, CoreWebView2WebResourceContext Context)> filters = new();
    private Engine? page;
    private bool userGesture;
    internal Action<string>? SourceChanged;

    internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext context)
    {
        Environment = environment;
        Profile = new CoreWebView2Profile(environment.UserDataFolder);
        this.context = context;
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile { get; }
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
    public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;

    /// <summary>
    /// accessKind is ignored in this stub; in WebView2 it decides whether pages of other origins
    /// may load the mapped files.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        hosts[hostName] = Path.GetFullPath(folderPath);

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
        filters.Add((new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$"), resourceContext));

    public void Navigate(string uri) => context.Post(_ => Load(uri, false), null);

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        var target = page;
        context.Post(_ => { if (target == page) Run(() => page?.Invoke("__deliver", webMessageAsJson)); }, null);
    }

    /// <summary>
    /// The task is already complete when returned, and before a page loads every script gives
    /// "null"; WebView2 completes the task later, once the script has run in the page.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        if (page is null) return Task.FromResult("null");
        try
        {
            var result = page.Evaluate(javaScript);
            page.Advanced.ProcessTasks();
            return Task.FromResult(result.IsUndefined() ? "null" : page.Evaluate("JSON.stringify").Call(result).ToString());
        }
        catch (Exception error) when (error is Jint.Runtime.JavaScriptException or Acornima.SyntaxErrorException)
        {
            return Task.FromResult("null");
        }
    }

    /// <summary>
    /// Only a console line is written; WebView2 opens a print dialog.
    /// </summary>
    public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) =>
        Console.WriteLine("webview2: print dialog shown (" + printDialogKind + ") for " + Source);

    // A user's click on the page: its handler runs as a user gesture.
    internal void Click()
    {
        userGesture = true;
        try { Run(() => page?.Evaluate("document.onclick&&document.onclick({type:'click'})")); }
        finally { userGesture = false; }
    }

    // A user's right-click: the handler decides what of the default menu is shown; null is no menu.
    internal List<string>? ContextMenu()
    {
        if (!Settings.AreDefaultContextMenusEnabled || page is null) return null;
        var args = new CoreWebView2ContextMenuRequestedEventArgs();
        args.ContextMenuTarget.IsEditable = page.Evaluate("Boolean(document.activeElement&&document.activeElement.isContentEditable)").AsBoolean();
        args.ContextMenuTarget.FrameUri = Source;
        foreach (var name in args.ContextMenuTarget.IsEditable
                     ? new[] { "undo", "redo", "cut", "copy", "paste", "pasteAsPlainText", "selectAll", "spellCheck", "inspectElement" }
                     : new[] { "back", "forward", "reload", "saveAs", "print", "share", "inspectElement" })
            args.MenuItems.Add(new CoreWebView2ContextMenuItem { Name = name });
        ContextMenuRequested?.Invoke(this, args);
        return args.Handled ? null : args.MenuItems.Select(item => item.Name).ToList();
    }

    private void Run(Action script)
    {
        try
        {
            script();
            page?.Advanced.ProcessTasks();
        }
        catch (Jint.Runtime.JavaScriptException error)
        {
            Console.Error.WriteLine("webview2: page script error: " + error.Message);
        }
    }

    private string? MappedFile(string uri)
    {
        if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || !hosts.TryGetValue(parsed.Host, out var folder)) return null;
        var file = Path.GetFullPath(Path.Combine(folder, System.Uri.UnescapeDataString(parsed.AbsolutePath).TrimStart('/')));
        return file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? file : "";
    }

    private void Load(string uri, bool userInitiated)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        var file = MappedFile(uri);
        // Only URIs on a mapped virtual host load in this stub; any other completes with IsSuccess
        // false, where WebView2 would fetch it over the network.
        if (file is null)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false });
            return;
        }
        Source = uri;
        page = new Engine();
        var engine = page;
        page.SetValue("__host", new Host(this, engine));
        page.Execute(Prelude);
        SourceChanged?.Invoke(uri);
        ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs());
        var found = File.Exists(file);
        // Only inline script elements run, in Jint against the prelude's small window and
        // document. Scripts with a src attribute, markup and styles are never loaded, unlike
        // WebView2, which renders the whole page.
        if (found)
            foreach (Match script in Regex.Matches(File.ReadAllText(file), "<script(?![^>]*\\bsrc=)[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                Run(() => engine.Execute(script.Groups[1].Value));
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found });
    }

    // What the page's script reaches of the browser; each call is the page's own request.
    private sealed class Host
    {
        private readonly CoreWebView2 core;
        private readonly Engine engine;
        public Host(CoreWebView2 core, Engine engine) { this.core = core; this.engine = engine; }
        private bool Current => core.page == engine;

        public void post(string json)
        {
            var source = core.Source;
            core.context.Post(_ => { if (Current) core.WebMessageReceived?.Invoke(core, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json }); }, null);
        }

        public void navigate(string uri) => core.context.Post(_ => { if (Current) core.Load(uri, true); }, null);

        public bool frame(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = core.userGesture };
            core.FrameNavigationStarting?.Invoke(core, args);
            return !args.Cancel;
        }

        public void newWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            core.NewWindowRequested?.Invoke(core, args);
            // An unhandled request only writes a console line here; WebView2 opens a popup window.
            if (!args.Handled) Console.WriteLine("webview2: new window " + uri);
        }

        public void download(string uri)
        {
            var args = new CoreWebView2DownloadStartingEventArgs { Uri = uri };
            core.DownloadStarting?.Invoke(core, args);
            // An uncancelled download is only written to the console; WebView2 saves the file.
            if (!args.Cancel) Console.WriteLine("webview2: download " + uri);
        }

        public bool permission(string kind)
        {
            var args = new CoreWebView2PermissionRequestedEventArgs
            {
                Uri = core.Source, IsUserInitiated = core.userGesture,
                PermissionKind = (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), kind)
            };
            core.PermissionRequested?.Invoke(core, args);
            // Default counts as denied in this stub; in WebView2 a Default state goes on to ask
            // the user.
            return args.State == CoreWebView2PermissionState.Allow;
        }

        public string? clipboard() => permission("ClipboardRead") ? Clipboard.GetText() : null;

        // A request's answer as JSON {status, headers, body}; null is a network failure (no network here).
        public string? fetch(string uri, string method, string kind)
        {
            var context = (CoreWebView2WebResourceContext)Enum.Parse(typeof(CoreWebView2WebResourceContext), kind);
            var args = new CoreWebView2WebResourceRequestedEventArgs
            {
                Request = new CoreWebView2WebResourceRequest { Uri = uri, Method = method.ToUpperInvariant() },
                ResourceContext = context
            };
            if (core.filters.Any(filter => filter.Uri.IsMatch(uri) && (filter.Context == CoreWebView2WebResourceContext.All || filter.Context == context)))
                core.WebResourceRequested?.Invoke(core, args);
            if (args.Response is { } response)
            {
                using var reader = new StreamReader(response.Content ?? Stream.Null);
                var headers = response.Headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split(new[] { ':' }, 2)).Where(pair => pair.Length == 2)
                    .ToDictionary(pair => pair[0].Trim().ToLowerInvariant(), pair => pair[1].Trim());
                return System.Text.Json.JsonSerializer.Serialize(new { status = response.StatusCode, headers, body = reader.ReadToEnd() });
            }
            var file = core.MappedFile(uri);
            if (file is null) return null;
            var found = file.Length > 0 && File.Exists(file);
            return System.Text.Json.JsonSerializer.Serialize(new { status = found ? 200 : 404, headers = new Dictionary<string, string>(), body = found ? File.ReadAllText(file) : "" });
        }
    }
}
