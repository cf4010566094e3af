// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// An environment is a user-data folder plus the state shared by every view created on it:
// here that is the in-memory cookie jar and the profile that clears it.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions()
        {
        }

        public bool IsCustomCrashReportingEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        private static readonly object DefaultLock = new object();
        private static CoreWebView2Environment _default;

        private readonly CoreWebView2CookieManager _cookieManager;
        private readonly CoreWebView2Profile _profile;

        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
            _cookieManager = new CoreWebView2CookieManager();
            _profile = new CoreWebView2Profile(_cookieManager);
        }

        /// <summary>
        /// Creates an environment on the given user-data folder, creating the folder. A null or
        /// empty folder gets a new folder under the temp directory. The browser folder and the
        /// options are accepted and ignored.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string folder = userDataFolder;
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "WebView2StandIn", Guid.NewGuid().ToString("N"));
            }
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder));
        }

        public string UserDataFolder { get; private set; }

        public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream iconStream, CoreWebView2ContextMenuItemKind kind)
        {
            return new CoreWebView2ContextMenuItem(label, label, kind);
        }

        internal CoreWebView2CookieManager CookieManager
        {
            get { return _cookieManager; }
        }

        internal CoreWebView2Profile Profile
        {
            get { return _profile; }
        }

        /// <summary>
        /// The environment a control uses when it is initialized without one. It is shared by
        /// every such control in the process, on a temp folder named after the process.
        /// </summary>
        internal static CoreWebView2Environment Default
        {
            get
            {
                lock (DefaultLock)
                {
                    if (_default == null)
                    {
                        string folder = Path.Combine(Path.GetTempPath(), "WebView2StandIn", "default_" + Process.GetCurrentProcess().Id);
                        Directory.CreateDirectory(folder);
                        _default = new CoreWebView2Environment(folder);
                    }
                    return _default;
                }
            }
        }
    }
}
