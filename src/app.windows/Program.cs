/*
 * With --ensure-webview2 only the WebView2 runtime check runs and its code is returned. Otherwise
 * the main window runs, and an InvalidOperationException ends in an error box and exit code 1.
 */
namespace Mustamsakati;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--ensure-webview2")) return SelbeTo.WebViewRuntime.EnsureInstalled();
        ApplicationConfiguration.Initialize();
        try
        {
            Application.Run(new MainWindow(args));
        }
        catch (InvalidOperationException error)
        {
            MessageBox.Show(error.Message, "Mustamsakati", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }
}
