// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// The browser core behind a WebView2 control. No page is loaded or rendered: navigation only
// moves Source and the history, scripts are recorded and answered by ScriptHandler, and the
// page's own events are raised by the Simulate* members.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Action<Action> _postToUi;
        private readonly List<HistoryEntry> _history = new List<HistoryEntry>();
        private readonly List<string> _executedScripts = new List<string>();
        private readonly List<string> _documentCreatedScripts = new List<string>();
        private readonly List<string> _postedWebMessagesAsJson = new List<string>();
        private int _historyIndex = -1;
        private int _nextScriptId;
        private bool _closed;

        internal CoreWebView2(CoreWebView2Environment environment, Action<Action> postToUi)
        {
            Environment = environment;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
            _postToUi = postToUi;
        }

        public CoreWebView2Environment Environment { get; private set; }

        public CoreWebView2Settings Settings { get; private set; }

        /// <summary>
        /// The profile of the environment, shared by every view on it.
        /// </summary>
        public CoreWebView2Profile Profile
        {
            get { return Environment.Profile; }
        }

        /// <summary>
        /// The cookie jar of the environment, shared by every view on it.
        /// </summary>
        public CoreWebView2CookieManager CookieManager
        {
            get { return Environment.CookieManager; }
        }

        /// <summary>
        /// The URI of the current page: "about:blank" before any navigation and for a page
        /// given by NavigateToString.
        /// </summary>
        public string Source { get; private set; }

        public bool CanGoBack
        {
            get { return _historyIndex > 0; }
        }

        /// <summary>
        /// Raised after each Navigate, NavigateToString, Reload and GoBack, once the call has
        /// returned, on the UI thread.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;

        public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;

        /// <summary>
        /// Goes to an absolute URI: Source becomes the URI at once, the forward history is
        /// dropped, and NavigationCompleted follows. Throws ArgumentException for anything that
        /// is not an absolute URI.
        /// </summary>
        public void Navigate(string uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            Uri parsed;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed))
            {
                throw new ArgumentException("The URI is not an absolute URI: " + uri, "uri");
            }
            Push(new HistoryEntry(uri, null));
        }

        /// <summary>
        /// Shows the given HTML: Source becomes "about:blank", NavigatedHtml keeps the HTML, and
        /// NavigationCompleted follows.
        /// </summary>
        public void NavigateToString(string htmlContent)
        {
            if (htmlContent == null)
            {
                throw new ArgumentNullException("htmlContent");
            }
            Push(new HistoryEntry("about:blank", htmlContent));
        }

        public void Reload()
        {
            PostNavigationCompleted();
        }

        /// <summary>
        /// Goes one entry back in the history when there is one; NavigationCompleted follows.
        /// </summary>
        public void GoBack()
        {
            if (!CanGoBack)
            {
                return;
            }
            _historyIndex--;
            Show(_history[_historyIndex]);
            PostNavigationCompleted();
        }

        /// <summary>
        /// Records the script in ExecutedScripts and answers ScriptHandler's result, or "null".
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return ScriptAnswer.Run(_executedScripts, ScriptHandler, javaScript);
        }

        /// <summary>
        /// Records the script in DocumentCreatedScripts and answers its id.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            string id;
            lock (_documentCreatedScripts)
            {
                _documentCreatedScripts.Add(javaScript);
                _nextScriptId++;
                id = _nextScriptId.ToString();
            }
            return Task.FromResult(id);
        }

        /// <summary>
        /// Records the message in PostedWebMessagesAsJson.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (_postedWebMessagesAsJson)
            {
                _postedWebMessagesAsJson.Add(webMessageAsJson);
            }
        }

        /// <summary>
        /// Stand-in member: every script run in the main document, in order.
        /// </summary>
        public List<string> ExecutedScripts
        {
            get { return _executedScripts; }
        }

        /// <summary>
        /// Stand-in member: plays the page. Given each script, it returns the JSON answer, or
        /// null to answer "null". An exception it throws faults the script's task.
        /// </summary>
        public Func<string, string> ScriptHandler { get; set; }

        /// <summary>
        /// Stand-in member: the scripts added by AddScriptToExecuteOnDocumentCreatedAsync.
        /// </summary>
        public List<string> DocumentCreatedScripts
        {
            get { return _documentCreatedScripts; }
        }

        /// <summary>
        /// Stand-in member: the messages posted by PostWebMessageAsJson, in order.
        /// </summary>
        public List<string> PostedWebMessagesAsJson
        {
            get { return _postedWebMessagesAsJson; }
        }

        /// <summary>
        /// Stand-in member: the HTML of the current page when it came from NavigateToString,
        /// else null.
        /// </summary>
        public string NavigatedHtml { get; private set; }

        /// <summary>
        /// Stand-in member: the page posts a string. WebMessageReceived is raised on the calling
        /// thread; source defaults to Source.
        /// </summary>
        public CoreWebView2WebMessageReceivedEventArgs SimulateWebMessage(string messageAsString, string source = null)
        {
            if (messageAsString == null)
            {
                throw new ArgumentNullException("messageAsString");
            }
            return RaiseWebMessage(JsonText.Quote(messageAsString), messageAsString, source);
        }

        /// <summary>
        /// Stand-in member: the page posts a JSON value. WebMessageReceived is raised on the
        /// calling thread; source defaults to Source. TryGetWebMessageAsString then works only
        /// when the JSON is a string.
        /// </summary>
        public CoreWebView2WebMessageReceivedEventArgs SimulateWebMessageJson(string webMessageAsJson, string source = null)
        {
            if (webMessageAsJson == null)
            {
                throw new ArgumentNullException("webMessageAsJson");
            }
            return RaiseWebMessage(webMessageAsJson, JsonText.ReadString(webMessageAsJson), source);
        }

        /// <summary>
        /// Stand-in member: the page asks for a new window. NewWindowRequested is raised on the
        /// calling thread. The event finishes when the handlers have returned without taking a
        /// deferral, or when the deferral is completed (see the args' Completion); if NewWindow
        /// is set by then, that view is navigated to the URI.
        /// </summary>
        public CoreWebView2NewWindowRequestedEventArgs SimulateNewWindowRequested(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs(uri, OpenNewWindow);
            EventHandler<CoreWebView2NewWindowRequestedEventArgs> handler = NewWindowRequested;
            try
            {
                if (handler != null)
                {
                    handler(this, args);
                }
            }
            finally
            {
                args.FinishUnlessDeferred();
            }
            return args;
        }

        /// <summary>
        /// Stand-in member: the page starts a download. DownloadStarting is raised on the calling
        /// thread. The result path defaults to the URI's file name in the temp folder. End the
        /// download with the operation's SimulateCompleted or SimulateInterrupted.
        /// </summary>
        public CoreWebView2DownloadStartingEventArgs SimulateDownloadStarting(string uri, string mimeType = "", string resultFilePath = null)
        {
            string path = resultFilePath ?? Path.Combine(Path.GetTempPath(), DefaultDownloadName(uri));
            CoreWebView2DownloadOperation operation = new CoreWebView2DownloadOperation(uri ?? "", mimeType ?? "", path);
            CoreWebView2DownloadStartingEventArgs args = new CoreWebView2DownloadStartingEventArgs(operation);
            EventHandler<CoreWebView2DownloadStartingEventArgs> handler = DownloadStarting;
            if (handler != null)
            {
                handler(this, args);
            }
            return args;
        }

        /// <summary>
        /// Stand-in member: the user opens the context menu on an element of the given kind.
        /// The menu starts with one Command item per default item name. ContextMenuRequested
        /// is raised on the calling thread; the returned args hold the items the handlers left.
        /// </summary>
        public CoreWebView2ContextMenuRequestedEventArgs SimulateContextMenuRequested(
            CoreWebView2ContextMenuTargetKind kind,
            string sourceUri = null,
            string pageUri = null,
            string linkUri = null,
            IEnumerable<string> defaultItemNames = null)
        {
            List<CoreWebView2ContextMenuItem> items = new List<CoreWebView2ContextMenuItem>();
            if (defaultItemNames != null)
            {
                foreach (string name in defaultItemNames)
                {
                    items.Add(new CoreWebView2ContextMenuItem(name, name, CoreWebView2ContextMenuItemKind.Command));
                }
            }
            CoreWebView2ContextMenuTarget target = new CoreWebView2ContextMenuTarget(kind, sourceUri, pageUri ?? Source, linkUri);
            CoreWebView2ContextMenuRequestedEventArgs args = new CoreWebView2ContextMenuRequestedEventArgs(target, items);
            EventHandler<CoreWebView2ContextMenuRequestedEventArgs> handler = ContextMenuRequested;
            if (handler != null)
            {
                handler(this, args);
            }
            return args;
        }

        /// <summary>
        /// Stand-in member: the page creates an iframe. FrameCreated is raised on the calling
        /// thread with the new frame, which is returned.
        /// </summary>
        public CoreWebView2Frame SimulateFrameCreated(string name = "")
        {
            CoreWebView2Frame frame = new CoreWebView2Frame(name);
            EventHandler<CoreWebView2FrameCreatedEventArgs> handler = FrameCreated;
            if (handler != null)
            {
                handler(this, new CoreWebView2FrameCreatedEventArgs(frame));
            }
            return frame;
        }

        /// <summary>
        /// Called when the owning control goes away: pending events are dropped.
        /// </summary>
        internal void Close()
        {
            _closed = true;
        }

        private CoreWebView2WebMessageReceivedEventArgs RaiseWebMessage(string json, string asString, string source)
        {
            CoreWebView2WebMessageReceivedEventArgs args = new CoreWebView2WebMessageReceivedEventArgs(source ?? Source, json, asString);
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
            if (handler != null)
            {
                handler(this, args);
            }
            return args;
        }

        private void Push(HistoryEntry entry)
        {
            if (_historyIndex < _history.Count - 1)
            {
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            }
            _history.Add(entry);
            _historyIndex = _history.Count - 1;
            Show(entry);
            PostNavigationCompleted();
        }

        private void Show(HistoryEntry entry)
        {
            Source = entry.Uri;
            NavigatedHtml = entry.Html;
        }

        private void PostNavigationCompleted()
        {
            _postToUi(delegate
            {
                if (_closed)
                {
                    return;
                }
                EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = NavigationCompleted;
                if (handler != null)
                {
                    handler(this, new CoreWebView2NavigationCompletedEventArgs(true));
                }
            });
        }

        private static void OpenNewWindow(CoreWebView2NewWindowRequestedEventArgs args)
        {
            if (args.NewWindow != null && !string.IsNullOrEmpty(args.Uri))
            {
                args.NewWindow.Navigate(args.Uri);
            }
        }

        private static string DefaultDownloadName(string uri)
        {
            Uri parsed;
            if (!string.IsNullOrEmpty(uri) && Uri.TryCreate(uri, UriKind.Absolute, out parsed)
                && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeFile))
            {
                string name = Path.GetFileName(parsed.AbsolutePath);
                if (!string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                {
                    return name;
                }
            }
            return "download";
        }

        private sealed class HistoryEntry
        {
            internal HistoryEntry(string uri, string html)
            {
                Uri = uri;
                Html = html;
            }

            internal string Uri { get; private set; }

            internal string Html { get; private set; }
        }
    }
}
