/*
 * Chooses between the local server and the cloud origin, then derives the page and API base
 * addresses from the chosen one. It also tells whether a URL is a bare localhost origin.
 */
using System.Net.Sockets;

namespace SelbeTo;

internal static class TargetEndpointResolver
{
    private const string LocalOrigin = "http://localhost";
    private const string CloudOrigin = "https://www.publisher.example";

    // --target local|cloud|auto from the arguments (the program's own when none are given); auto when absent.
    internal static ResolvedTarget Resolve(string[]? args = null)
    {
        args ??= Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, "--target");
        // The value after --target counts only if it is exactly local or cloud. So
        // {"--target","cloud"} gives cloud, while a missing value or {"--target","test"} gives
        // auto.
        var mode = index >= 0 && index + 1 < args.Length && args[index + 1] is "local" or "cloud" ? args[index + 1] : "auto";
        // Cloud mode never probes, so healthy is false there even when a local server runs.
        var healthy = mode != "cloud" && LocalAnswers();
        // && binds before ||: local when asked for, or in auto when localhost port 80 answered;
        // cloud otherwise.
        var active = mode == "local" || mode == "auto" && healthy ? "local" : "cloud";
        var origin = active == "local" ? LocalOrigin : CloudOrigin;
        return new ResolvedTarget(mode, active, origin, origin + "/BuildYourBusiness/", origin + "/BuildYourBusiness/api/v1/", healthy);
    }

    internal static bool IsTrustedLocalOrigin(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" &&
        uri.Host is "localhost" or "127.0.0.1" && uri.IsDefaultPort && uri.UserInfo.Length == 0;

    private static bool LocalAnswers()
    {
        using var client = new TcpClient();
        try
        {
            // Waits at most 500 ms, and a timeout gives false. A refused connection reaches here
            // as the AggregateException that Wait throws.
            return client.ConnectAsync("localhost", 80).Wait(TimeSpan.FromMilliseconds(500)) && client.Connected;
        }
        catch (AggregateException)
        {
            return false;
        }
    }
}
