/*
 * Sends API calls described by a JSON payload (route, method, optional token and body) to a
 * validated base URI, and returns the HTTP status together with the parsed JSON object. Send
 * checks the route and method against the Routes allowlist, builds the URL from ActiveBaseUri,
 * applies size and time limits, and records request metadata through Diagnose. Responses it cannot
 * use become named errors. One HttpClient that does not follow redirects serves every call until
 * Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
namespace Mustamsakati;

internal sealed class ApiClient : IDisposable {
    /// <summary>
    /// Accepts only absolute URIs with no user info, query or fragment whose path ends in /api/v1/.
    /// Plain http passes only when IsTrustedLocalOrigin accepts the value and the path equals the
    /// fixed literal checked below, so an http base ending in /other/api/v1/ fails with
    /// https_required.
    /// </summary>
    internal static Uri ValidateBase(string value) {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) || !uri.AbsolutePath.EndsWith("/api/v1/", StringComparison.Ordinal)) {
            throw new InvalidOperationException("invalid_api_base");
        }
        if (uri.Scheme != "https" &&
            (!SelbeTo.TargetEndpointResolver.IsTrustedLocalOrigin(value) ||
             !uri.AbsolutePath.Equals("/BuildYourBusiness/api/v1/", StringComparison.Ordinal))) {
            throw new InvalidOperationException("https_required");
        }
        return uri;
    }

    private readonly HttpClient http;
    private readonly Uri baseUri;
    private readonly string[]? launchArgs;
    /// <summary>
    /// Set when the configured base has that fixed path. In that case ActiveBaseUri resolves the
    /// target again from the launch arguments and validates it on every access, so a resolved value
    /// that fails ValidateBase throws from each Send.
    /// </summary>
    private readonly bool allowDynamicTarget;

    public ApiClient(AppConfig config, string[]? args = null) {
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        baseUri = ValidateBase(config.ApiBase);
        launchArgs = args;
        allowDynamicTarget = baseUri.AbsolutePath.Equals(
            "/BuildYourBusiness/api/v1/",
            StringComparison.Ordinal);
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Mustamsakati-Windows/{SelbeTo.Updates.UpdateTrust.Current}");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    internal Uri ActiveBaseUri => allowDynamicTarget
        ? ValidateBase(SelbeTo.TargetEndpointResolver.Resolve(launchArgs).ApiBase)
        : baseUri;

    internal static Uri BuildEndpointUri(Uri activeBase, string route) {
        // Bases on that path go through index.php. The route is split at its first '?', the part
        // before it goes into the route parameter, and any query follows after '&':
        // "user/session?x=1" becomes "index.php?route=user/session&x=1". Other bases resolve the
        // route relative to the base path, which keeps its trailing slash, except
        // exports/native-delivery, which always uses index.php.
        if (activeBase.AbsolutePath.EndsWith("/BuildYourBusiness/api/v1/", StringComparison.Ordinal)) {
            var parts = route.Split('?', 2);
            var actual = parts.Length == 2
                ? $"index.php?route={parts[0]}&{parts[1]}"
                : $"index.php?route={parts[0]}";
            return new Uri(activeBase, actual);
        }
        return new Uri(
            activeBase,
            route == "exports/native-delivery" ? "index.php?route=exports/native-delivery" : route);
    }

    internal object? LastDiagnostic { get; private set; }

    /// <summary>
    /// Logged URLs drop the query and fragment.
    /// </summary>
    private static string SafeUrl(Uri? value) => value?.GetLeftPart(UriPartial.Path) ?? "";

    /// <summary>
    /// Replaces LastDiagnostic with metadata only, with no headers or body, and appends it as one
    /// JSON line under local application data. The Location header is resolved against the request
    /// URI, so a relative redirect is logged as an absolute URL.
    /// </summary>
    private void Diagnose(HttpRequestMessage request, HttpResponseMessage response, string? problem = null) {
        Uri? location = null;
        if (response.Headers.Location is { } returned) {
            Uri.TryCreate(request.RequestUri, returned, out location);
        }
        LastDiagnostic = new {
            observed_at = DateTimeOffset.UtcNow,
            method = request.Method.Method,
            url = SafeUrl(request.RequestUri),
            final_url = SafeUrl(response.RequestMessage?.RequestUri),
            status = (int)response.StatusCode,
            content_type = response.Content.Headers.ContentType?.MediaType,
            location = SafeUrl(location),
            controller_reached = false,
            problem_hint = problem
        };
        try {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SeldaVan", "Mustamsakati", "diagnostics");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "api-metadata.jsonl");
            // Once the log passes 64 KiB it is emptied before the next append. An IOException
            // while logging does not fail the request.
            if (File.Exists(file) && new FileInfo(file).Length > 64 * 1024) {
                File.WriteAllText(file, "");
            }
            File.AppendAllText(file, JsonSerializer.Serialize(LastDiagnostic)
                + Environment.NewLine);
        } catch (IOException) {
        }
    }

    /// <summary>
    /// Rejects routes over 512 characters and any route containing '#', '%', a backslash, '..' or
    /// ':'. The part before '?' must be listed in Routes with this exact method, and a query is
    /// allowed on only three routes: on the version route, "current=1.4.0&amp;platform=windows"
    /// passes while "current=1.4" fails.
    /// </summary>
    internal static void ValidateRoute(string route, string method) {
        if (route.Length > 512 || route.Contains('#') || route.Contains('%') || route.Contains('\\')
            || route.Contains("..") || route.Contains(':')) {
            throw new InvalidOperationException("invalid_api_route");
        }
        var parts = route.Split('?', 2);
        if (!Routes.TryGetValue(parts[0], out var methods) || !methods.Split('|').Contains(method, StringComparer.Ordinal)) {
            throw new InvalidOperationException("api_route_denied");
        }
        if (parts.Length == 2 && !(
            (parts[0] is "entitlements/check" or "user/session" && parts[1] == "app=mustamsakati") ||
            (parts[0] == "apps/mustamsakati/version" &&
             System.Text.RegularExpressions.Regex.IsMatch(
                 parts[1],
                 "^current=\\d+\\.\\d+\\.\\d+([-.][A-Za-z0-9.-]+)?(&platform=(windows|android))?$")))) {
            throw new InvalidOperationException("invalid_api_query");
        }
    }

    /// <summary>
    /// Maps each route path to the methods allowed on it, separated by '|'. Both keys and methods
    /// match ordinally, so case must be exact.
    /// </summary>
    private static readonly Dictionary<string, string> Routes = new(StringComparer.Ordinal) {
        ["vault-recovery/status"] = "POST",
        ["vault-recovery/request"] = "POST",
        ["vault-recovery/confirm"] = "POST",
        ["personal-drive/start"] = "POST",
        ["personal-drive/poll"] = "POST",
        ["personal-drive/cancel"] = "POST",
        ["auth/native/start"] = "POST",
        ["auth/native/exchange"] = "POST",
        ["auth/native/cancel"] = "POST",
        ["auth/verify-email"] = "POST",
        ["auth/resend-code"] = "POST",
        ["auth/request-email-code"] = "POST",
        ["exports/native-delivery"] = "POST",
        ["exports/reserve"] = "POST",
        ["exports/commit"] = "POST",
        ["exports/cancel"] = "POST",
        ["cloud/projects"] = "POST",
        ["cloud/project"] = "POST",
        ["cloud/upload/start"] = "POST",
        ["cloud/upload/part"] = "POST",
        ["cloud/upload/finish"] = "POST",
        ["cloud/upload/cancel"] = "POST",
        ["cloud/download/part"] = "POST",
        ["cloud/project/delete"] = "POST",
        ["cloud/revisions"] = "POST",
        ["auth/browser-handoff"] = "POST",
        ["auth/account-status"] = "POST",
        ["auth/login"] = "POST",
        ["auth/register"] = "POST",
        ["auth/registration-device"] = "GET|POST",
        ["auth/approval-status"] = "POST",
        ["demo/open"] = "POST",
        ["user/session"] = "GET",
        ["licenses/redeem"] = "POST",
        ["demo/state"] = "POST",
        ["demo/trials/heartbeat"] = "POST",
        ["demo/logout"] = "POST",
        ["guest-trials/heartbeat"] = "POST",
        ["trials/heartbeat"] = "POST",
        ["guest-trials/start"] = "POST",
        ["guest-trials/status"] = "POST",
        ["auth/forgot-password"] = "POST",
        ["auth/refresh"] = "POST",
        ["auth/logout"] = "POST",
        ["user/profile"] = "GET|POST",
        ["user/subscriptions"] = "GET",
        ["user/me"] = "GET",
        ["entitlements/check"] = "GET|POST",
        ["trials/status"] = "POST",
        ["trials/start"] = "POST",
        ["coupons/redeem"] = "POST",
        ["devices/register"] = "POST",
        ["licenses/public-key"] = "GET",
        ["licenses/offline"] = "POST",
        ["apps/mustamsakati/version"] = "GET"
    };

    public async Task<object> Send(JsonElement payload) {
        // A missing route or method property throws. A JSON null method falls back to GET, and
        // because case matters, "post" is rejected by ValidateRoute.
        var route = payload.GetProperty("route").GetString() ?? "";
        var method = payload.GetProperty("method").GetString() ?? "GET";
        ValidateRoute(route, method);
        using var request = new HttpRequestMessage(new HttpMethod(method), BuildEndpointUri(ActiveBaseUri, route));
        // Only a string token is sent, and a token over 8192 characters or containing control
        // characters is refused before it reaches a header.
        if (payload.TryGetProperty("token", out var token) && token.ValueKind == JsonValueKind.String) {
            var accessToken = token.GetString()!;
            if (accessToken.Length > 8192 || accessToken.Any(char.IsControl)) {
                throw new InvalidOperationException("invalid_token");
            }
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        // GET requests carry no body even when one is given. POST sends the raw JSON of body, or
        // {} when it is absent, capped at 1,048,576 characters.
        if (method == "POST") {
            var body = payload.TryGetProperty("body", out var rawBody) ? rawBody.GetRawText() : "{}";
            if (body.Length > 1_048_576) {
                throw new InvalidOperationException("request_too_large");
            }
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        // One 20-second deadline covers sending the request, receiving the headers and reading the
        // body.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        // Metadata is recorded for every response before any status check, so LastDiagnostic also
        // reflects redirects and errors.
        Diagnose(request, response);
        var status = (int)response.StatusCode;
        // The handler does not follow redirects, so a 3xx response arrives here and is reported as
        // api_redirect.
        if (status is >= 300 and < 400) {
            throw new InvalidOperationException("api_redirect");
        }
        // A Content-Length over 2 MiB is refused before any reading, and the loop below enforces
        // the same limit when the header is missing or understated.
        if (response.Content.Headers.ContentLength is > 2_097_152L) {
            throw new InvalidOperationException("response_too_large");
        }
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0) {
            if (memory.Length + read > 2_097_152L) {
                throw new InvalidOperationException("response_too_large");
            }
            memory.Write(buffer, 0, read);
        }
        try {
            // Any status is returned as long as the body is a JSON object, so callers must check
            // http_status. Clone keeps the element usable after the document is disposed.
            using var document = JsonDocument.Parse(memory.ToArray());
            if (document.RootElement.ValueKind != JsonValueKind.Object) {
                throw new JsonException();
            }
            return new { http_status = status, envelope = document.RootElement.Clone() };
        } catch (JsonException) {
            // A body that is not a JSON object maps to a hint by status: 404 gives api_not_found,
            // 403 and any 5xx give server_unavailable, and anything else gives invalid_response.
            // Diagnose runs again so that LastDiagnostic carries the hint.
            var problem = status == 404 ? "api_not_found"
                : status >= 500 ? "server_unavailable"
                : status == 403 ? "server_unavailable"
                : "invalid_response";
            Diagnose(request, response, problem);
            throw new InvalidOperationException(problem);
        }
    }

    public void Dispose() => http.Dispose();
}
