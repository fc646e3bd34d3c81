namespace Mustamsakati;

internal static class SelfTestProgram
{
    [STAThread]
    private static int Main()
    {
        int passed = 0, failed = 0;
        void Check(bool ok, string name)
        {
            Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
            if (ok) passed++; else failed++;
        }
        UpdateSelfTests.Run(Check);
        NativeLaunchAuthorization.Tests((name, ok) => Check(ok, name));
        WebViewRuntime.Tests((name, ok) => Check(ok, name));
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }
}
