// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, the browser control (Windows only): only the members
// that the program calls. It shows the address of the loaded page; a click or right-click reaches the page.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }
    public Uri? Source { get; set; }
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
    public bool AllowExternalDrop { get => AllowDrop; set => AllowDrop = value; }

    // What the last right-click showed of the default context menu; null when no menu was shown.
    internal List<string>? LastContextMenu { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(),
            SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
        CoreWebView2.SourceChanged = uri => { Source = new Uri(uri); Invalidate(); };
        return Task.CompletedTask;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (CoreWebView2 is null) return;
        if (e.Button == MouseButtons.Left) { CoreWebView2.Click(); return; }
        if (e.Button != MouseButtons.Right) return;
        LastContextMenu = CoreWebView2.ContextMenu();
        if (LastContextMenu is not { Count: > 0 }) return;
        var menu = new ContextMenuStrip();
        foreach (var name in LastContextMenu) menu.Items.Add(name);
        menu.Show(this, e.Location);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, Source?.AbsoluteUri ?? "", Font, new Point(8, 8), ForeColor);
    }
}
