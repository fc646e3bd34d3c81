using System.Diagnostics;

namespace Mustamsakati;

internal static class SessionBoundary
{
    // The user, the logon session and the minute the machine started: a new logon or a restart changes it.
    internal static string Current()
    {
        var boot = DateTime.UtcNow.AddMilliseconds(-(Environment.TickCount & int.MaxValue));
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return Environment.UserDomainName + "\\" + Environment.UserName + "|" + process.SessionId + "|" +
               boot.ToString("yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}
