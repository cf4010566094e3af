// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// A profile clears the stored data of its environment; only cookies are held.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Profile
    {
        private readonly CoreWebView2CookieManager _cookieManager;
        private readonly List<CoreWebView2BrowsingDataKinds> _clearedDataKinds = new List<CoreWebView2BrowsingDataKinds>();

        internal CoreWebView2Profile(CoreWebView2CookieManager cookieManager)
        {
            _cookieManager = cookieManager;
        }

        /// <summary>
        /// Clears the given kinds of data. Cookies are cleared when the kinds include them.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            lock (_clearedDataKinds)
            {
                _clearedDataKinds.Add(dataKinds);
            }
            if ((dataKinds & CoreWebView2BrowsingDataKinds.Cookies) != 0)
            {
                _cookieManager.DeleteAllCookies();
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Clears every kind of data.
        /// </summary>
        public Task ClearBrowsingDataAsync()
        {
            CoreWebView2BrowsingDataKinds all = CoreWebView2BrowsingDataKinds.EverythingExceptDownloads
                | CoreWebView2BrowsingDataKinds.DownloadHistory;
            return ClearBrowsingDataAsync(all);
        }

        /// <summary>
        /// Stand-in member: the kinds passed to each ClearBrowsingDataAsync call, in order.
        /// </summary>
        public IReadOnlyList<CoreWebView2BrowsingDataKinds> ClearedDataKinds
        {
            get
            {
                lock (_clearedDataKinds)
                {
                    return _clearedDataKinds.ToArray();
                }
            }
        }
    }
}
