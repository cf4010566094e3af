// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// An iframe of a page. A test creates one with CoreWebView2.SimulateFrameCreated and plays its
// page with ScriptHandler, SimulateNavigationCompleted and SimulateDestroyed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Frame
    {
        private readonly List<string> _executedScripts = new List<string>();
        private bool _destroyed;

        internal CoreWebView2Frame(string name)
        {
            Name = name ?? "";
        }

        public string Name { get; private set; }

        /// <summary>
        /// Raised with a null argument when the frame goes away.
        /// </summary>
        public event EventHandler<object> Destroyed;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Records the script and answers ScriptHandler's result, or "null". Fails with
        /// InvalidOperationException once the frame is destroyed.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            if (_destroyed)
            {
                return Task.FromException<string>(new InvalidOperationException("The frame has been destroyed."));
            }
            return ScriptAnswer.Run(_executedScripts, ScriptHandler, javaScript);
        }

        /// <summary>
        /// Stand-in member: every script run in this frame, in order.
        /// </summary>
        public List<string> ExecutedScripts
        {
            get { return _executedScripts; }
        }

        /// <summary>
        /// Stand-in member: plays the frame's page. Given each script, it returns the JSON
        /// answer, or null to answer "null".
        /// </summary>
        public Func<string, string> ScriptHandler { get; set; }

        /// <summary>
        /// Stand-in member: raises NavigationCompleted on the calling thread.
        /// </summary>
        public void SimulateNavigationCompleted(bool isSuccess = true)
        {
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = NavigationCompleted;
            if (handler != null)
            {
                handler(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
            }
        }

        /// <summary>
        /// Stand-in member: destroys the frame, raising Destroyed on the calling thread once.
        /// </summary>
        public void SimulateDestroyed()
        {
            if (_destroyed)
            {
                return;
            }
            _destroyed = true;
            EventHandler<object> handler = Destroyed;
            if (handler != null)
            {
                handler(this, null);
            }
        }
    }
}
