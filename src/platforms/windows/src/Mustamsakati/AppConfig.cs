using SelbeTo;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Mustamsakati;

internal sealed record AppConfig(string ApiBase, string OfflinePublicKey) {
    public static AppConfig Load(string[]? args = null) {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var loaded = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(file))
                     ?? throw new InvalidOperationException("config_missing");
        var resolved = TargetEndpointResolver.Resolve(args);
        var resolvedConfig = loaded with { ApiBase = resolved.ApiBase };
        ApiClient.ValidateBase(resolvedConfig.ApiBase);
        return resolvedConfig;
    }
}
