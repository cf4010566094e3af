using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// A typed message from a hosted page (WebMessageAsJson with a "type" field).
        /// </summary>
        public sealed class BlobMessage
        {
            public string type { get; set; }
            public string text { get; set; }
            public string json { get; set; }
            public string name { get; set; }
            public string appTitle { get; set; }
            public string appUrl { get; set; }
            public string sessionId { get; set; }
            public string id { get; set; }
            public string dataUrl { get; set; }
            public string sceneId { get; set; }
            public string callbackId { get; set; }
            public bool? autoOpenDrawer { get; set; }
        }

        /// <summary>
        /// A web image dragged out of a page, kept under its drag token.
        /// </summary>
        private sealed class PendingDraggedImage
        {
            public CoreWebView2 SourceCore { get; set; }
            public string ImageUrl { get; set; }
            public string PageUrl { get; set; }
        }

        /// <summary>
        /// A page video dragged out or picked from the context menu, kept under its token.
        /// </summary>
        private sealed class PendingDraggedVideo
        {
            public CoreWebView2 SourceCore { get; set; }
            public string VideoUrl { get; set; }
            public string Title { get; set; }
            public string PageUrl { get; set; }
        }

        /// <summary>
        /// Base64 chunks of a video that a page posts back under one stream id.
        /// </summary>
        private sealed class IncomingVideoStream
        {
            public string[] Chunks { get; set; }
            public int Total { get; set; }
            public int Received { get; set; }
            public string MimeType { get; set; }
            public TaskCompletionSource<byte[]> Tcs { get; set; }
        }
    }

    /// <summary>
    /// One entry of a saved-store index.json; the member names are the drawer page's.
    /// </summary>
    public class SavedStoreItem
    {
        public string id { get; set; }
        public string kind { get; set; }
        public string fileName { get; set; }
        public string storedFile { get; set; }
        public string title { get; set; }
        public string summary { get; set; }
        public string mode { get; set; }
        public string ratio { get; set; }
        public int sceneCount { get; set; }
        public bool hasOutput { get; set; }
        public string appTitle { get; set; }
        public string appUrl { get; set; }
        public string sessionId { get; set; }
        public string savedAt { get; set; }
        public long sizeBytes { get; set; }
    }

    public class TikTokLiveResult
    {
        public bool IsLive { get; set; }
        public int ViewerCount { get; set; }
    }
}
