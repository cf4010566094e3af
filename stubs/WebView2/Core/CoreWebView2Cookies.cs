// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// Cookies live in memory, one jar per environment, shared by every view on that environment.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path)
        {
            Name = name;
            Value = value;
            Domain = domain;
            Path = path;
        }

        public string Name { get; private set; }

        public string Value { get; set; }

        public string Domain { get; private set; }

        public string Path { get; private set; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly object _lock = new object();
        private readonly List<CoreWebView2Cookie> _cookies = new List<CoreWebView2Cookie>();

        internal CoreWebView2CookieManager()
        {
        }

        /// <summary>
        /// Answers the cookies that would be sent to the given URI: those whose domain is the
        /// URI's host or a parent of it, and whose path is a prefix of the URI's path. A null or
        /// empty URI answers every cookie.
        /// </summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            List<CoreWebView2Cookie> result = new List<CoreWebView2Cookie>();
            Uri target = null;
            if (!string.IsNullOrEmpty(uri) && !Uri.TryCreate(uri, UriKind.Absolute, out target))
            {
                throw new ArgumentException("The URI is not valid.", "uri");
            }
            lock (_lock)
            {
                foreach (CoreWebView2Cookie cookie in _cookies)
                {
                    if (target == null || Matches(cookie, target))
                    {
                        result.Add(cookie);
                    }
                }
            }
            return Task.FromResult(result);
        }

        public void DeleteAllCookies()
        {
            lock (_lock)
            {
                _cookies.Clear();
            }
        }

        /// <summary>
        /// Stand-in member: adds a cookie, or replaces the value of the one with the same name,
        /// domain and path. A null or empty path means "/".
        /// </summary>
        public CoreWebView2Cookie AddOrUpdateCookie(string name, string value, string domain, string path)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A cookie needs a name.", "name");
            }
            string cookiePath = string.IsNullOrEmpty(path) ? "/" : path;
            string cookieDomain = domain ?? "";
            lock (_lock)
            {
                foreach (CoreWebView2Cookie cookie in _cookies)
                {
                    if (cookie.Name == name
                        && string.Equals(cookie.Domain, cookieDomain, StringComparison.OrdinalIgnoreCase)
                        && cookie.Path == cookiePath)
                    {
                        cookie.Value = value ?? "";
                        return cookie;
                    }
                }
                CoreWebView2Cookie added = new CoreWebView2Cookie(name, value ?? "", cookieDomain, cookiePath);
                _cookies.Add(added);
                return added;
            }
        }

        /// <summary>
        /// Stand-in member: a snapshot of every cookie in the jar.
        /// </summary>
        public IReadOnlyList<CoreWebView2Cookie> AllCookies
        {
            get
            {
                lock (_lock)
                {
                    return _cookies.ToArray();
                }
            }
        }

        private static bool Matches(CoreWebView2Cookie cookie, Uri target)
        {
            string host = target.Host ?? "";
            string domain = (cookie.Domain ?? "").TrimStart('.');
            bool domainMatches = domain.Length == 0
                || string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
            if (!domainMatches)
            {
                return false;
            }
            string targetPath = string.IsNullOrEmpty(target.AbsolutePath) ? "/" : target.AbsolutePath;
            string cookiePath = cookie.Path ?? "/";
            if (cookiePath == "/" || targetPath == cookiePath)
            {
                return true;
            }
            if (!targetPath.StartsWith(cookiePath, StringComparison.Ordinal))
            {
                return false;
            }
            return cookiePath.EndsWith("/", StringComparison.Ordinal) || targetPath[cookiePath.Length] == '/';
        }
    }
}
