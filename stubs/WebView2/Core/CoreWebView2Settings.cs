// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// Settings are plain properties: nothing is rendered, so nothing reads them.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings()
        {
            AreDevToolsEnabled = true;
            AreDefaultContextMenusEnabled = true;
            IsStatusBarEnabled = true;
            IsZoomControlEnabled = true;
        }

        public bool AreDevToolsEnabled { get; set; }

        public bool AreDefaultContextMenusEnabled { get; set; }

        public bool IsStatusBarEnabled { get; set; }

        public bool IsZoomControlEnabled { get; set; }
    }
}
