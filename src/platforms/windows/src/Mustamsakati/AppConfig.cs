/*
 * Reads appsettings.json from the application directory, replaces ApiBase with the value
 * TargetEndpointResolver.Resolve returns for the launch arguments, and validates that base before
 * returning; a JSON null file throws config_missing.
 */
using SelbeTo;
using System.Text.Json;

namespace Mustamsakati;

internal sealed record AppConfig(string ApiBase, string OfflinePublicKey) {
    public static AppConfig Load(string[]? args = null) {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var loaded = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(file))
                     ?? throw new InvalidOperationException("config_missing");
        var resolvedConfig = loaded with { ApiBase = TargetEndpointResolver.Resolve(args).ApiBase };
        ApiClient.ValidateBase(resolvedConfig.ApiBase);
        return resolvedConfig;
    }
}
