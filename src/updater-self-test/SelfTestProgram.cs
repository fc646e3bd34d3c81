namespace Mustamsakati;

// Runs the program's self-checks and the window's job tests: updater-self-test.exe --installers DIR
// (DIR is the folder the API stand-in serves installers from).
internal static class SelfTestProgram
{
    [STAThread]
    private static int Main(string[] args)
    {
        int passed = 0, failed = 0;
        void Check(bool ok, string name)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
            if (ok) passed++; else failed++;
        }
        ApplicationConfiguration.Initialize();
        UpdateSelfTests.Run(Check);
        NativeLaunchAuthorization.Tests((name, ok) => Check(ok, name));
        WebViewRuntime.Tests((name, ok) => Check(ok, name));
        var installers = Array.IndexOf(args, "--installers");
        JobTests.Run(Check, installers >= 0 && installers + 1 < args.Length ? args[installers + 1] : "installers");
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }
}
