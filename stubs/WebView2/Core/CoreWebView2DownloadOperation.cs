// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// A download that never transfers anything: a test ends it with SimulateCompleted or
// SimulateInterrupted.
using System;
using System.IO;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri, string mimeType, string resultFilePath)
        {
            Uri = uri;
            MimeType = mimeType;
            ResultFilePath = resultFilePath;
            State = CoreWebView2DownloadState.InProgress;
        }

        public string Uri { get; private set; }

        public string MimeType { get; private set; }

        public CoreWebView2DownloadState State { get; private set; }

        /// <summary>
        /// Where the download is saved; DownloadStarting handlers may change it.
        /// </summary>
        public string ResultFilePath { get; internal set; }

        /// <summary>
        /// Raised with a null argument each time State changes.
        /// </summary>
        public event EventHandler<object> StateChanged;

        /// <summary>
        /// Stand-in member: finishes the download. When content is given it is written to
        /// ResultFilePath first, creating its folder. Sets State to Completed and raises
        /// StateChanged on the calling thread.
        /// </summary>
        public void SimulateCompleted(byte[] content = null)
        {
            if (content != null && !string.IsNullOrEmpty(ResultFilePath))
            {
                string folder = Path.GetDirectoryName(ResultFilePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                File.WriteAllBytes(ResultFilePath, content);
            }
            SetState(CoreWebView2DownloadState.Completed);
        }

        /// <summary>
        /// Stand-in member: sets State to Interrupted and raises StateChanged on the calling
        /// thread.
        /// </summary>
        public void SimulateInterrupted()
        {
            SetState(CoreWebView2DownloadState.Interrupted);
        }

        private void SetState(CoreWebView2DownloadState state)
        {
            if (State == state)
            {
                return;
            }
            State = state;
            EventHandler<object> handler = StateChanged;
            if (handler != null)
            {
                handler(this, null);
            }
        }
    }
}
