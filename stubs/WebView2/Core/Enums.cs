// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// Only the enum members the application uses, plus the few the stand-in needs itself.
using System;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Kinds of stored data a profile can clear. Only cookies are held by the stand-in; the
    /// other kinds are accepted and recorded.
    /// </summary>
    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        Cookies = 1,
        AllDomStorage = 2,
        DiskCache = 4,
        DownloadHistory = 8,
        AllSite = Cookies | AllDomStorage,
        EverythingExceptDownloads = AllSite | DiskCache,
    }

    public enum CoreWebView2DownloadState
    {
        InProgress,
        Interrupted,
        Completed,
    }

    public enum CoreWebView2ContextMenuItemKind
    {
        Command,
        CheckBox,
        Radio,
        Separator,
        Submenu,
    }

    public enum CoreWebView2ContextMenuTargetKind
    {
        Page,
        Image,
        SelectedText,
        Audio,
        Video,
    }
}
