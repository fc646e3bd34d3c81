// Stand-in for the BuildYourBusiness account/API server, with only the routes the program calls itself:
// exports/native-delivery (the output authorisation: refused unless a test granted that receipt once),
// apps/mustamsakati/version (a manifest of the newest installer in --installers, signed with a key made at
// start whose SubjectPublicKeyInfo goes to --public-key) and the installers' downloads.
// Usage: dotnet api-server.dll --urls http://localhost --installers DIR --public-key FILE
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var installers = Path.GetFullPath(builder.Configuration["installers"] ?? "installers");
using var key = RSA.Create(2048);
if (builder.Configuration["public-key"] is { } keyFile)
    File.WriteAllText(keyFile, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
var grants = new ConcurrentDictionary<string, bool>();
string Grant(string? receipt, string? token, long account, string? operation) => $"{receipt}|{token}|{account}|{operation}";

// The stand-in's own route for tests: grants one output for a receipt, token, account and operation.
app.MapPost("/stand-in/grants", (JsonElement body) =>
{
    grants[Grant(body.GetProperty("receipt").GetString(), body.GetProperty("token").GetString(),
        body.GetProperty("account_id").GetInt64(), body.GetProperty("operation").GetString())] = true;
    return Results.NoContent();
});

app.Map("/BuildYourBusiness/api/v1/index.php", async (HttpContext context) =>
{
    var route = context.Request.Query["route"].ToString();
    var method = context.Request.Method;
    if (route == "exports/native-delivery" && method == "POST")
    {
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
        var authorization = context.Request.Headers.Authorization.ToString();
        var token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..] : "";
        var account = body.TryGetProperty("account_id", out var id) && id.TryGetInt64(out var value) ? value : 0;
        var operation = body.TryGetProperty("operation", out var op) ? op.GetString() : null;
        var app = body.TryGetProperty("app", out var name) ? name.GetString() : null;
        if (app != "mustamsakati" || !grants.TryRemove(Grant(body.TryGetProperty("receipt", out var receipt) ? receipt.GetString() : null, token, account, operation), out _))
            return Results.Json(new { allowed = false, error = "output_not_authorized" }, statusCode: 403);
        return Results.Json(new { allowed = true, account_id = account, app, operation });
    }
    if (route == "apps/mustamsakati/version" && method == "GET")
        return Results.Json(Manifest());
    return Results.Json(new { ok = false, error = "route_not_found" }, statusCode: 404);
});

app.MapGet("/BuildYourBusiness/downloads/mustamsakati/{file}", (string file) =>
{
    var path = Path.Combine(installers, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.MapFallback(() => Results.Json(new { ok = false, error = "not_found" }, statusCode: 404));

app.Run();

object Manifest()
{
    var newest = Directory.Exists(installers)
        ? Directory.GetFiles(installers).Select(path => Regex.Match(Path.GetFileName(path), @"^Mustamsakati-(\d+\.\d+\.\d+)-win-x64-setup\.exe$"))
            .Where(match => match.Success).OrderByDescending(match => Version.Parse(match.Groups[1].Value)).FirstOrDefault()
        : null;
    if (newest is null) return new { latest = (string?)null, update_manifest = (object?)null };
    var file = Path.Combine(installers, newest.Value);
    var version = Version.Parse(newest.Groups[1].Value);
    var code = version.Major * 1_000_000 + version.Minor * 1_000 + version.Build;
    var url = "https://www.quavezo.com/BuildYourBusiness/downloads/mustamsakati/" + newest.Value;
    var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
    var bytes = new FileInfo(file).Length;
    var signed = string.Join("\n", "SELDAVAN_UPDATE_V1", "mustamsakati", "windows", version.ToString(3), code, url, hash, bytes);
    var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    return new
    {
        latest = version.ToString(3),
        update_manifest = new
        {
            app = "mustamsakati", platform = "windows", version = version.ToString(3), version_code = code, url, sha256 = hash, bytes,
            payload_version = 1, signature_algorithm = "RS256", signature
        }
    };
}
