/*
 * Drives the real MainWindow for tests: it opens the window, waits for its page, posts web
 * messages from inside the page and reads the replies. A shared timer answers modal dialogs from a
 * queue of button names and records their titles in Dialogs. Every wait pumps the message loop on
 * the calling thread, so the window, the timer and the web view keep working while a test blocks.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Mustamsakati;

// The program's window as Program starts it, spoken to the way its page speaks to it, its dialogs answered as a user would.
internal sealed class Window : IDisposable
{
    /// <summary>
    /// Shared by all windows and taken in order: the first modal dialog seen gets the first queued
    /// answer.
    /// </summary>
    private static readonly Queue<(string Button, Action<Form>? Fill)> Answers = new();
    private static readonly System.Windows.Forms.Timer Answerer = new() { Interval = 100 };
    internal static readonly List<string> Dialogs = new();
    internal readonly MainWindow Form;
    internal readonly WebView2 View;
    private int next;

    static Window()
    {
        Answerer.Tick += (_, _) =>
        {
            // The snapshot is taken before clicking, because closing a dialog changes OpenForms.
            // With the queue empty, dialogs stay open until a later tick.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible).ToList())
            {
                if (Answers.Count == 0) return;
                var (button, fill) = Answers.Dequeue();
                Dialogs.Add(dialog.Text);
                fill?.Invoke(dialog);
                // Searches nested controls for the button whose text, less its & mnemonic marker,
                // equals the queued name; First throws if none does.
                Controls(dialog).OfType<Button>().First(control => control.Text.Replace("&", "") == button).PerformClick();
            }
        };
        Answerer.Start();
    }

    private Window(MainWindow form)
    {
        Form = form;
        // Single requires exactly one WebView2 among the form's direct controls.
        View = form.Controls.OfType<WebView2>().Single();
    }

    internal CoreWebView2 Core => View.CoreWebView2!;

    internal static Window Open(params string[] args)
    {
        // With no arguments the window is pinned to the local target, so resolving the target does
        // not depend on the probe.
        var window = new Window(new MainWindow(args.Length == 0 ? new[] { "--target", "local" } : args));
        window.Form.Show();
        // Ready once the view has a source and the page evaluates "1" to something other than
        // null; otherwise it throws after 15 seconds.
        if (!Until(() => window.View.Source is not null && window.Script("1") != "null")) throw new TimeoutException("page_not_loaded");
        return window;
    }

    // The next dialog is answered with this button, after the user fills it in.
    internal static void Answer(string button, Action<Form>? fill = null) => Answers.Enqueue((button, fill));

    /// <summary>
    /// The editable file-name box is taken to be the first combo box whose text can be typed, at
    /// any depth.
    /// </summary>
    internal static void FileName(Form dialog, string path) =>
        Controls(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;

    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child)));

    /// <summary>
    /// Polls about every 10 ms and pumps Windows messages between polls so timers, posted work and
    /// dialogs run; false once the deadline passes.
    /// </summary>
    internal static bool Until(Func<bool> done, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    internal string Script(string script) => Core.ExecuteScriptAsync(script).Result;

    // One web message from the page; the reply as the page's listener receives it.
    internal JsonElement Ask(string action, object? payload = null)
    {
        var id = "m" + ++next;
        // The first call in a page installs one listener that files each reply under its id in
        // window.__replies. The message is {id, action, payload}, with payload {} when none is
        // given.
        Script("if(!window.__replies){window.__replies={};chrome.webview.addEventListener('message',function(e){__replies[e.data.id]=e.data;});}" +
               "chrome.webview.postMessage(" + JsonSerializer.Serialize(new { id, action, payload = payload ?? new { } }) + ")");
        var reply = "null";
        // Ids run m1, m2 and so on per window, so each poll reads only its own reply; waits up to
        // 30 seconds.
        if (!Until(() => (reply = Script("__replies." + id + "||null")) != "null", 30)) throw new TimeoutException(action + "_unanswered");
        return JsonDocument.Parse(reply).RootElement;
    }

    internal string Result(string action, object? payload = null)
    {
        var reply = Ask(action, payload);
        // {ok:true} gives result as raw JSON; any other reply gives "error:" followed by its error
        // string.
        return reply.GetProperty("ok").GetBoolean() ? reply.GetProperty("result").GetRawText() : "error:" + reply.GetProperty("error").GetString();
    }

    public void Dispose()
    {
        // Closing then waiting up to 15 seconds for disposal; it returns either way.
        if (!Form.IsDisposed) Form.Close();
        Until(() => Form.IsDisposed);
    }
}
