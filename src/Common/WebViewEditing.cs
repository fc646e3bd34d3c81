/*
 * Limits WebView2 clipboard reads and context menus to content from the same trusted origin as the
 * top-level page. SameTrustedOrigin is the shared test. ClipboardPermission and
 * HandleClipboardRead apply it to permission requests, and Configure applies it to context-menu
 * events so that only editing commands appear on editable fields.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SelbeTo;

internal static class WebViewEditing
{
    internal static bool SameTrustedOrigin(string requestUri, string topUri, Func<string, bool> trusted)
    {
        if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var request) ||
            !Uri.TryCreate(topUri, UriKind.Absolute, out var top)) return false;
        if (!string.IsNullOrEmpty(request.UserInfo) || !string.IsNullOrEmpty(top.UserInfo) ||
            !trusted(requestUri) || !trusted(topUri) ||
            !string.Equals(request.GetLeftPart(UriPartial.Authority), top.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    internal static CoreWebView2PermissionState ClipboardPermission(string requestUri, string topUri, bool isUserInitiated, Func<string, bool> trusted) =>
        isUserInitiated && SameTrustedOrigin(requestUri, topUri, trusted)
            ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;

    /// <summary>
    /// Returns false for any other permission kind so the caller can handle it; for clipboard reads
    /// the decision is not saved in the profile, so each request is judged again.
    /// </summary>
    internal static bool HandleClipboardRead(CoreWebView2PermissionRequestedEventArgs args, string topUri, Func<string, bool> trusted)
    {
        if (args.PermissionKind != CoreWebView2PermissionKind.ClipboardRead) return false;
        args.SavesInProfile = false;
        args.State = ClipboardPermission(args.Uri, topUri, args.IsUserInitiated, trusted);
        return true;
    }

    internal static bool KeepEditingCommand(string name) => name is
        "undo" or "redo" or "copy" or "cut" or "paste" or
        "pasteAndMatchStyle" or "pasteAsPlainText" or "selectAll";

    /// <summary>
    /// External drop is enabled in every case; when editOnlyContextMenu is true, CoreWebView2 is
    /// read, so the control must already be initialized.
    /// </summary>
    internal static void Configure(WebView2 browser, Func<string, bool> trusted, bool editOnlyContextMenu)
    {
        browser.AllowExternalDrop = true;
        if (!editOnlyContextMenu) return;
        var core = browser.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.ContextMenuRequested += (_, args) =>
        {
            var target = args.ContextMenuTarget;
            // Non-editable targets and frames from another origin get no menu at all.
            if (!target.IsEditable || !SameTrustedOrigin(target.FrameUri, core.Source, trusted))
            {
                args.Handled = true;
                return;
            }
            // Walks backwards so RemoveAt does not shift items not yet visited.
            for (var index = args.MenuItems.Count - 1; index >= 0; index--)
                if (!KeepEditingCommand(args.MenuItems[index].Name)) args.MenuItems.RemoveAt(index);
            // If no editing command remains, the menu is suppressed rather than shown empty.
            if (args.MenuItems.Count == 0) args.Handled = true;
        };
    }
}
