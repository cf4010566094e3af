// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// Event arguments for the events the application handles. Their constructors are internal:
// the stand-in's Simulate* members build them.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Lets a handler finish an event after it has returned. The stand-in finishes the event
    /// when Complete is called.
    /// </summary>
    public class CoreWebView2Deferral
    {
        private readonly Action _onComplete;
        private bool _completed;

        internal CoreWebView2Deferral(Action onComplete)
        {
            _onComplete = onComplete;
        }

        public void Complete()
        {
            if (_completed)
            {
                return;
            }
            _completed = true;
            _onComplete();
        }

        /// <summary>
        /// Stand-in member: whether Complete has been called.
        /// </summary>
        public bool IsCompleted
        {
            get { return _completed; }
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _messageAsString;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson, string messageAsString)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
            _messageAsString = messageAsString;
        }

        /// <summary>
        /// The URI of the document that posted the message.
        /// </summary>
        public string Source { get; private set; }

        public string WebMessageAsJson { get; private set; }

        /// <summary>
        /// The message as a string. Throws ArgumentException when the page posted something
        /// other than a string.
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            if (_messageAsString == null)
            {
                throw new ArgumentException("The web message is not a string.");
            }
            return _messageAsString;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>();
        private readonly Action<CoreWebView2NewWindowRequestedEventArgs> _onFinished;
        private CoreWebView2Deferral _deferral;

        internal CoreWebView2NewWindowRequestedEventArgs(string uri, Action<CoreWebView2NewWindowRequestedEventArgs> onFinished)
        {
            Uri = uri;
            _onFinished = onFinished;
        }

        public string Uri { get; private set; }

        public bool Handled { get; set; }

        /// <summary>
        /// The view to show the new window in. When set by the time the event finishes, the
        /// stand-in navigates it to Uri.
        /// </summary>
        public CoreWebView2 NewWindow { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            if (_deferral == null)
            {
                _deferral = new CoreWebView2Deferral(Finish);
            }
            return _deferral;
        }

        /// <summary>
        /// Stand-in member: completes when the event is finished, that is when its handlers
        /// have returned and no deferral was taken, or when the deferral is completed.
        /// </summary>
        public Task Completion
        {
            get { return _completion.Task; }
        }

        internal void FinishUnlessDeferred()
        {
            if (_deferral == null)
            {
                Finish();
            }
        }

        private void Finish()
        {
            if (_completion.Task.IsCompleted)
            {
                return;
            }
            try
            {
                _onFinished(this);
            }
            finally
            {
                _completion.TrySetResult(true);
            }
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation)
        {
            DownloadOperation = operation;
        }

        public CoreWebView2DownloadOperation DownloadOperation { get; private set; }

        /// <summary>
        /// Where the download is saved. Setting it moves the operation's ResultFilePath too.
        /// </summary>
        public string ResultFilePath
        {
            get { return DownloadOperation.ResultFilePath; }
            set { DownloadOperation.ResultFilePath = value; }
        }

        public bool Handled { get; set; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        internal CoreWebView2ContextMenuRequestedEventArgs(CoreWebView2ContextMenuTarget target, IList<CoreWebView2ContextMenuItem> menuItems)
        {
            ContextMenuTarget = target;
            MenuItems = menuItems;
        }

        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; private set; }

        /// <summary>
        /// The items the menu will show, in order. Handlers may insert and remove items.
        /// </summary>
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; private set; }

        public bool Handled { get; set; }
    }

    public class CoreWebView2FrameCreatedEventArgs : EventArgs
    {
        internal CoreWebView2FrameCreatedEventArgs(CoreWebView2Frame frame)
        {
            Frame = frame;
        }

        public CoreWebView2Frame Frame { get; private set; }
    }
}
