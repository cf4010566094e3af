/*
 * Routes one WebView2 page's events to its form. OnWebMessageReceived parses JSON messages and, by
 * action, fills the form's caches, starts a native drag whose text carries a token keyed to a
 * pending image or video, posts template JSON back to the page and its frames, or reassembles
 * base64 video chunks into a waiting task. OnDownloadStarting redirects JSON and image downloads
 * into app folders and hands completion to helper objects, which marshal their work to the UI
 * thread with BeginInvoke. OnContextMenuRequested adds save-image and send-video items, and
 * frameList is shared under a lock on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        private sealed partial class PageHandlers
        {
            /// <summary>
            /// Handles every web message from this page. Any parse error or handler failure lands
            /// in the outer catch, so a malformed message is dropped without effect.
            /// </summary>
            public void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
            {
                try
                {
                    // The message must arrive as a string holding JSON. An empty string ends
                    // handling here.
                    string raw = args.TryGetWebMessageAsString();
                    if (string.IsNullOrEmpty(raw)) return;
                    // Cheap substring filter before deserializing: a message that does not contain
                    // the prefix anywhere is dropped without being parsed.
                    if (raw.IndexOf("jarvis_") < 0) return;
                    // MaxJsonLength is raised to int.MaxValue because messages can carry whole
                    // data URLs and base64 video chunks, which would exceed the serializer's
                    // default limit.
                    JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> payload = serializer.Deserialize<Dictionary<string, object>>(raw);
                    if (payload == null || !payload.ContainsKey("action")) return;
                    // A null action becomes "", which matches none of the branches below.
                    string action = payload["action"] != null ? payload["action"].ToString() : "";

                    if ("jarvis_cache_blob_img".Equals(action))
                    {
                        // Stores a data URL under its blob: source. SaveImageMenuAction later
                        // swaps a blob: image URI for this cached data.
                        string src = (payload.ContainsKey("src") && payload["src"] != null) ? payload["src"].ToString() : "";
                        string dataUrl = (payload.ContainsKey("dataUrl") && payload["dataUrl"] != null) ? payload["dataUrl"].ToString() : "";
                        if (!string.IsNullOrEmpty(src) && !string.IsNullOrEmpty(dataUrl))
                        {
                            // The cache is bounded by emptying it wholesale rather than trimming
                            // it. With 26 entries, the next store clears it and becomes the only
                            // entry, so it never holds more than 26.
                            if (form._blobImageCache.Count > 25) form._blobImageCache.Clear();
                            form._blobImageCache[src] = dataUrl;
                        }
                    }
                    else if ("jarvis_start_web_img_drag".Equals(action))
                    {
                        // A missing name falls back to a fixed base name. An empty dataUrl is
                        // still passed on to StartAvatarFileDrag.
                        string dataUrl = (payload.ContainsKey("dataUrl") && payload["dataUrl"] != null) ? payload["dataUrl"].ToString() : "";
                        string fileBaseName = (payload.ContainsKey("name") && payload["name"] != null) ? payload["name"].ToString() : "jarvis_image";
                        form.StartAvatarFileDrag(dataUrl, fileBaseName);
                    }
                    else if ("jarvis_cache_ctx_img".Equals(action))
                    {
                        // Remembers the most recent image URL, its page and the source core on the
                        // form. An empty url leaves the previous values untouched.
                        string url = (payload.ContainsKey("url") && payload["url"] != null) ? payload["url"].ToString() : "";
                        string pageUrl = (payload.ContainsKey("pageUrl") && payload["pageUrl"] != null) ? payload["pageUrl"].ToString() : "";
                        if (!string.IsNullOrEmpty(url))
                        {
                            form._lastDraggedImgCore = core;
                            form._lastDraggedImgUrl = url;
                            form._lastDraggedImgPageUrl = pageUrl;
                        }
                    }
                    else if ("jarvis_start_web_img_url_drag".Equals(action))
                    {
                        string url = (payload.ContainsKey("url") && payload["url"] != null) ? payload["url"].ToString() : "";
                        string pageUrl = (payload.ContainsKey("pageUrl") && payload["pageUrl"] != null) ? payload["pageUrl"].ToString() : "";
                        if (!string.IsNullOrEmpty(url))
                        {
                            // The token is ticks plus the current count plus one. With two stored
                            // entries this gives img_<ticks>_3. The count is read before the clear
                            // below, so the entry that resets the map gets suffix 27.
                            string token = "img_" + DateTime.Now.Ticks + "_" + (form._draggedImgsByToken.Count + 1);
                            // Same clear-when-over-25 bound as the blob cache.
                            if (form._draggedImgsByToken.Count > 25) form._draggedImgsByToken.Clear();
                            form._draggedImgsByToken[token] = new PendingDraggedImage { SourceCore = core, ImageUrl = url, PageUrl = pageUrl };
                            // Also updates the last-dragged fields, as the ctx branch does, so
                            // either path leaves the form pointing at the latest image.
                            form._lastDraggedImgCore = core;
                            form._lastDraggedImgUrl = url;
                            form._lastDraggedImgPageUrl = pageUrl;
                            // The drag carries only a marker text with the token, in both Unicode
                            // and plain text formats. The token is the key under which the entry
                            // was stored above.
                            DataObject dragData = new DataObject();
                            dragData.SetData(DataFormats.UnicodeText, "JARVIS_IMG_DROP:" + token);
                            dragData.SetData(DataFormats.Text, "JARVIS_IMG_DROP:" + token);
                            form.RunNativeDragDrop(dragData);
                        }
                    }
                    else if ("jarvis_get_template_json".Equals(action))
                    {
                        // reqId is echoed back in the reply so the page can match it to its
                        // request.
                        string reqId = (payload.ContainsKey("reqId") && payload["reqId"] != null) ? payload["reqId"].ToString() : "";
                        // Prefers pending template JSON, falls back to pending project JSON, and
                        // then to "".
                        string tpl = string.IsNullOrEmpty(form._pendingTemplateJson) ? (form._pendingProjectJson ?? "") : form._pendingTemplateJson;
                        // The reply runs on the UI thread via BeginInvoke, because core must be
                        // used from the thread that created the WebView2.
                        form.BeginInvoke(new MethodInvoker(async delegate
                        {
                            try
                            {
                                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                                // Both values go through Serialize so they become quoted, escaped
                                // JS string literals. For example, reqId abc becomes reqId:"abc".
                                string script = "window.postMessage({type:'__jarvisBridgeTemplateJsonResult',reqId:" + ser.Serialize(reqId) + ",templateJson:" + ser.Serialize(tpl) + "},'*');";
                                await core.ExecuteScriptAsync(script);
                                // The same script is then run in each listed iframe of this core,
                                // so a requester inside a frame also receives the reply.
                                List<CoreWebView2Frame> list = null;
                                if (form._webViewFrames.TryGetValue(core, out list))
                                {
                                    lock (list)
                                    {
                                        // Copies the list under the lock and iterates the copy.
                                        // OnFrameCreated and FrameDestroyedHandler can then change
                                        // the shared list during the awaits below without breaking
                                        // the foreach.
                                        list = new List<CoreWebView2Frame>(list);
                                    }
                                }
                                if (list != null)
                                {
                                    foreach (CoreWebView2Frame fr in list)
                                    {
                                        // A frame destroyed in between can make its call fail. The
                                        // error is ignored so the remaining frames still get the
                                        // reply.
                                        try { await fr.ExecuteScriptAsync(script); } catch { }
                                    }
                                }
                            }
                            catch { }
                        }));
                    }
                    else if ("jarvis_drop_web_img_to_input".Equals(action))
                    {
                        // Both url and dropId are required, otherwise nothing happens.
                        string iUrl = (payload.ContainsKey("url") && payload["url"] != null) ? payload["url"].ToString() : "";
                        string dropId = (payload.ContainsKey("dropId") && payload["dropId"] != null) ? payload["dropId"].ToString() : "";
                        if (!string.IsNullOrEmpty(iUrl) && !string.IsNullOrEmpty(dropId))
                        {
                            form.BeginInvoke(new MethodInvoker(async delegate
                            {
                                // Runs on the UI thread, with the source core passed so the
                                // handler can act on the page that sent the message.
                                await form.HandleDropWebImgToInputAsync(core, iUrl, dropId);
                            }));
                        }
                    }
                    else if ("jarvis_start_web_video_drag".Equals(action))
                    {
                        string vUrl = (payload.ContainsKey("url") && payload["url"] != null) ? payload["url"].ToString() : "";
                        // A missing title defaults to flow_video, the same default
                        // OnContextMenuRequested uses.
                        string title = (payload.ContainsKey("title") && payload["title"] != null) ? payload["title"].ToString() : "flow_video";
                        string pageUrl = (payload.ContainsKey("pageUrl") && payload["pageUrl"] != null) ? payload["pageUrl"].ToString() : "";
                        if (!string.IsNullOrEmpty(vUrl))
                        {
                            // Same token scheme and 25-entry bound as image drags, with a vid_
                            // prefix. The newest token is also kept in _lastDraggedVideoToken.
                            string vToken = "vid_" + DateTime.Now.Ticks + "_" + (form._draggedVideosByToken.Count + 1);
                            if (form._draggedVideosByToken.Count > 25) form._draggedVideosByToken.Clear();
                            form._draggedVideosByToken[vToken] = new PendingDraggedVideo { SourceCore = core, VideoUrl = vUrl, Title = title, PageUrl = pageUrl };
                            form._lastDraggedVideoToken = vToken;
                            DataObject dragData = new DataObject();
                            dragData.SetData(DataFormats.UnicodeText, "JARVIS_VIDEO_DROP:" + vToken);
                            dragData.SetData(DataFormats.Text, "JARVIS_VIDEO_DROP:" + vToken);
                            form.RunNativeDragDrop(dragData);
                        }
                    }
                    else if ("jarvis_cache_ctx_video".Equals(action))
                    {
                        string vUrl = (payload.ContainsKey("url") && payload["url"] != null) ? payload["url"].ToString() : "";
                        string title = (payload.ContainsKey("title") && payload["title"] != null) ? payload["title"].ToString() : "";
                        string pageUrl = (payload.ContainsKey("pageUrl") && payload["pageUrl"] != null) ? payload["pageUrl"].ToString() : "";
                        // An empty url clears this core's entry, so a later context menu does not
                        // offer a stale video.
                        if (string.IsNullOrEmpty(vUrl))
                        {
                            form._ctxVideoByCore.Remove(core);
                        }
                        else
                        {
                            form._ctxVideoByCore[core] = new PendingDraggedVideo { SourceCore = core, VideoUrl = vUrl, Title = title, PageUrl = pageUrl };
                        }
                    }
                    else if ("jarvis_vid_chunk".Equals(action))
                    {
                        string sid = (payload.ContainsKey("sid") && payload["sid"] != null) ? payload["sid"].ToString() : "";
                        // Missing fields default to idx 0, total 1 and mime video/mp4.
                        int idx = (payload.ContainsKey("idx") && payload["idx"] != null) ? Convert.ToInt32(payload["idx"]) : 0;
                        int total = (payload.ContainsKey("total") && payload["total"] != null) ? Convert.ToInt32(payload["total"]) : 1;
                        string mime = (payload.ContainsKey("mime") && payload["mime"] != null) ? payload["mime"].ToString() : "video/mp4";
                        string chunk = (payload.ContainsKey("chunk") && payload["chunk"] != null) ? payload["chunk"].ToString() : "";
                        IncomingVideoStream stream;
                        // Only streams already registered in _incomingVideoStreams accept chunks.
                        // A chunk for an unknown or finished sid is dropped.
                        if (form._incomingVideoStreams.TryGetValue(sid, out stream) && stream != null)
                        {
                            // The slot array is sized from the reported total, with a floor of 1,
                            // and is reallocated when a chunk reports a different total.
                            if (stream.Chunks == null || stream.Chunks.Length != total)
                            {
                                stream.Total = Math.Max(1, total);
                                stream.Chunks = new string[stream.Total];
                            }
                            if (!string.IsNullOrEmpty(mime)) stream.MimeType = mime;
                            // Only the first copy of each index counts. Out-of-range or repeated
                            // indexes are ignored, so Received counts distinct slots. With total 3
                            // and indexes 0,1,1,2, Received goes 1,2,2,3 and completes on the
                            // fourth message.
                            if (idx >= 0 && idx < stream.Chunks.Length && stream.Chunks[idx] == null)
                            {
                                stream.Chunks[idx] = chunk ?? "";
                                stream.Received++;
                            }
                            if (stream.Received >= stream.Total)
                            {
                                // The entry is removed before decoding, so late duplicates for
                                // this sid fail the lookup above.
                                form._incomingVideoStreams.Remove(sid);
                                try
                                {
                                    // Pieces are joined in index order and decoded once, so chunk
                                    // boundaries need not fall on base64 quads. A bad string fails
                                    // the task through TrySetException.
                                    string full = string.Concat(stream.Chunks);
                                    byte[] bytes = Convert.FromBase64String(full);
                                    // TrySetResult and TrySetException do not throw if the task is
                                    // already completed.
                                    stream.Tcs.TrySetResult(bytes);
                                }
                                catch (Exception ex)
                                {
                                    stream.Tcs.TrySetException(ex);
                                }
                            }
                        }
                    }
                    else if ("jarvis_vid_err".Equals(action))
                    {
                        string sid = (payload.ContainsKey("sid") && payload["sid"] != null) ? payload["sid"].ToString() : "";
                        // This default error text is used when the page sends none.
                        string err = (payload.ContainsKey("err") && payload["err"] != null) ? payload["err"].ToString() : "Gagal membaca video";
                        IncomingVideoStream stream;
                        if (form._incomingVideoStreams.TryGetValue(sid, out stream) && stream != null)
                        {
                            // Removes the stream and faults its task with the page's error, so the
                            // awaiting code gets an exception instead of waiting forever.
                            form._incomingVideoStreams.Remove(sid);
                            stream.Tcs.TrySetException(new Exception(err));
                        }
                    }
                }
                catch { }
            }

            public void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
            {
                try
                {
                    // Built before the download is classified because the JSON path also reads
                    // origPath from it.
                    ImageDownload download = new ImageDownload();
                    download.owner = this;
                    download.origPath = args.ResultFilePath ?? "";
                    string mimeType = args.DownloadOperation != null ? args.DownloadOperation.MimeType : "";
                    // With no DownloadOperation, mime and uri are empty and classification rests
                    // on the proposed file path.
                    string srcUri = args.DownloadOperation != null ? args.DownloadOperation.Uri ?? "" : "";

                    // The JSON check comes first, so a JSON download is never treated as an image.
                    if (form.IsJsonDownload(download.origPath, mimeType, srcUri))
                    {
                        JsonDownload jsonDownload = new JsonDownload();
                        jsonDownload.download = download;
                        jsonDownload.owner = this;
                        // The temporary file goes in the project store's _incoming folder, named
                        // dl_ plus a yyyyMMdd_HHmmss_fff timestamp plus .json.
                        string tempDir = Path.Combine(form.GetSavedStoreDir("project"), "_incoming");
                        if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                        jsonDownload.tempJsonPath = Path.Combine(tempDir, "dl_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".json");

                        // ResultFilePath redirects where WebView2 writes the file. Handled = true
                        // hides the default download UI.
                        args.ResultFilePath = jsonDownload.tempJsonPath;
                        args.Handled = true;

                        jsonDownload.jOp = args.DownloadOperation;
                        if (jsonDownload.jOp != null)
                        {
                            // Completion is observed through StateChanged. The helper object holds
                            // what is needed when it fires.
                            jsonDownload.jOp.StateChanged += jsonDownload.OnStateChanged;
                        }
                        return;
                    }

                    // Any other download returns before ResultFilePath is changed, so WebView2
                    // handles it as usual.
                    if (!form.IsImageExtensionOrMime(download.origPath, mimeType) &&
                        !srcUri.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    download.origFileName = "";
                    // GetFileName can throw on invalid path characters, in which case the name
                    // stays "".
                    try { download.origFileName = Path.GetFileName(download.origPath); } catch { }

                    // The extension is guessed from path and mime. A png or webp data: URI
                    // overrides the guess.
                    string ext = form.GuessImageExtension(download.origPath, mimeType);
                    if (srcUri.StartsWith("data:image/png", StringComparison.OrdinalIgnoreCase)) ext = ".png";
                    else if (srcUri.StartsWith("data:image/webp", StringComparison.OrdinalIgnoreCase)) ext = ".webp";

                    string fileName = "avatar_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ext;
                    download.destPath = Path.Combine(form.GetAvatarAssetsDir(), fileName);

                    args.ResultFilePath = download.destPath;
                    args.Handled = true;

                    download.op = args.DownloadOperation;
                    if (download.op != null)
                    {
                        download.op.StateChanged += download.OnStateChanged;
                    }
                }
                catch { }
            }

            /// <summary>
            /// Adds items to this page's context menu. Any failure leaves the default menu
            /// unchanged.
            /// </summary>
            public void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs args)
            {
                try
                {
                    // Created for every menu, but used only when a video URL is found below.
                    VideoMenuAction videoMenu = new VideoMenuAction();
                    videoMenu.owner = this;
                    if (args.ContextMenuTarget != null && args.ContextMenuTarget.Kind == CoreWebView2ContextMenuTargetKind.Image && !string.IsNullOrEmpty(args.ContextMenuTarget.SourceUri))
                    {
                        SaveImageMenuAction imageMenu = new SaveImageMenuAction();
                        imageMenu.owner = this;
                        imageMenu.imgUri = args.ContextMenuTarget.SourceUri;
                        // Inserted at index 0, so if the video item is added afterwards, the image
                        // item ends up second.
                        CoreWebView2ContextMenuItem saveMenuItem = core.Environment.CreateContextMenuItem("Simpan Gambar ke GALERI", null, CoreWebView2ContextMenuItemKind.Command);
                        saveMenuItem.CustomItemSelected += imageMenu.OnCustomItemSelected;
                        args.MenuItems.Insert(0, saveMenuItem);
                    }

                    PendingDraggedVideo cachedVideo = null;
                    // Fallback for the video item: the video this core last reported through
                    // jarvis_cache_ctx_video.
                    form._ctxVideoByCore.TryGetValue(core, out cachedVideo);

                    videoMenu.vidMenuUrl = "";
                    videoMenu.vidMenuTitle = "flow_video";
                    videoMenu.vidMenuPage = "";

                    if (args.ContextMenuTarget != null && args.ContextMenuTarget.Kind == CoreWebView2ContextMenuTargetKind.Video && !string.IsNullOrEmpty(args.ContextMenuTarget.SourceUri))
                    {
                        videoMenu.vidMenuUrl = args.ContextMenuTarget.SourceUri;
                    }

                    // A Video target's own URI wins, and the cached URL only fills an empty one.
                    // The cached title and page are applied even when the URL came from the
                    // target.
                    if (cachedVideo != null && !string.IsNullOrEmpty(cachedVideo.VideoUrl))
                    {
                        if (string.IsNullOrEmpty(videoMenu.vidMenuUrl)) videoMenu.vidMenuUrl = cachedVideo.VideoUrl;
                        if (!string.IsNullOrEmpty(cachedVideo.Title)) videoMenu.vidMenuTitle = cachedVideo.Title;
                        videoMenu.vidMenuPage = cachedVideo.PageUrl ?? "";
                    }

                    if (!string.IsNullOrEmpty(videoMenu.vidMenuUrl))
                    {
                        CoreWebView2ContextMenuItem sendVideoItem = core.Environment.CreateContextMenuItem("Kirim Video ke Gabungkan Video", null, CoreWebView2ContextMenuItemKind.Command);
                        sendVideoItem.CustomItemSelected += videoMenu.OnCustomItemSelected;
                        args.MenuItems.Insert(0, sendVideoItem);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Holds one frame so its Destroyed event removes exactly that frame from the owner's
            /// list.
            /// </summary>
            internal sealed class FrameDestroyedHandler
            {
                public PageHandlers owner;

                public CoreWebView2Frame frame;

                public void OnDestroyed(object sender, object args)
                {
                    // Locks the same list object that OnFrameCreated and the template reply use.
                    lock (owner.frameList)
                    {
                        owner.frameList.Remove(frame);
                    }
                }
            }

            /// <summary>
            /// Tracks one redirected image download. On completion the saved file is turned into a
            /// data URL and shown in the right drawer.
            /// </summary>
            internal sealed class ImageDownload
            {
                public PageHandlers owner;

                /// <summary>
                /// WebView2's proposed path before the redirect. Its file name is passed to the
                /// drawer.
                /// </summary>
                public string origPath;

                public string origFileName;

                /// <summary>
                /// Where the image is actually written: the avatar assets folder.
                /// </summary>
                public string destPath;

                public CoreWebView2DownloadOperation op;

                public void OnStateChanged(object opSender, object opArgs)
                {
                    // Only Completed triggers display, and other states are ignored. The work is
                    // posted to the UI thread with BeginInvoke.
                    if (op.State == CoreWebView2DownloadState.Completed)
                    {
                        owner.form.BeginInvoke(new MethodInvoker(ShowDownloadedImage));
                    }
                }

                public async void ShowDownloadedImage()
                {
                    try
                    {
                        // A missing or zero-length file shows nothing.
                        if (File.Exists(destPath) && new FileInfo(destPath).Length > 0)
                        {
                            string url = owner.form.ConvertImageFileToOptimizedDataUrl(destPath);
                            if (!string.IsNullOrEmpty(url))
                            {
                                // The caption falls back to Hasil Download when the page has no
                                // source label.
                                string cap = !string.IsNullOrEmpty(owner.sourceLabel) ? owner.sourceLabel : "Hasil Download";
                                await owner.form.OpenRightDrawerWithCapturedImageAsync(url, cap, origFileName);
                            }
                        }
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Tracks one redirected JSON download and hands it on to IngestDownloadedJson once
            /// WebView2 reports completion.
            /// </summary>
            internal sealed partial class JsonDownload
            {
                /// <summary>
                /// Only its origPath is read, to name the ingested JSON.
                /// </summary>
                public ImageDownload download;

                public PageHandlers owner;

                /// <summary>
                /// Temporary location under _incoming, which IngestDownloadedJson deletes after a
                /// successful ingest.
                /// </summary>
                public string tempJsonPath;

                public CoreWebView2DownloadOperation jOp;

                public void OnStateChanged(object opSender, object opArgs)
                {
                    // Only Completed triggers ingest, which is posted to the UI thread.
                    if (jOp.State == CoreWebView2DownloadState.Completed)
                    {
                        owner.form.BeginInvoke(new MethodInvoker(IngestDownloadedJson));
                    }
                }
            }
        }

        /// <summary>
        /// The page a set of handlers belongs to: the form, the CoreWebView2, its frame list (the
        /// same list kept in _webViewFrames) and the caption for images it downloads.
        /// </summary>
        private sealed partial class PageHandlers
        {
            public MainForm form;

            public CoreWebView2 core;

            /// <summary>
            /// Lock this list object itself for every read or write.
            /// </summary>
            public List<CoreWebView2Frame> frameList;

            /// <summary>
            /// Caption for images from this page. When it is null or empty, each caller supplies
            /// its own default.
            /// </summary>
            public string sourceLabel;

            /// <summary>
            /// Lists each new frame under the same lock readers use, and removes it again when the
            /// frame is destroyed.
            /// </summary>
            public void OnFrameCreated(object sender, CoreWebView2FrameCreatedEventArgs args)
            {
                lock (frameList)
                {
                    frameList.Add(args.Frame);
                }
                // One handler object per frame, so each Destroyed event knows which frame to
                // remove.
                FrameDestroyedHandler destroyed = new FrameDestroyedHandler();
                destroyed.owner = this;
                destroyed.frame = args.Frame;
                args.Frame.Destroyed += destroyed.OnDestroyed;
            }

            /// <summary>
            /// "Kirim Video ke Gabungkan Video": sends the menu's video to the merge drawer.
            /// </summary>
            internal sealed class VideoMenuAction
            {
                public PageHandlers owner;

                public string vidMenuUrl;

                public string vidMenuTitle;

                public string vidMenuPage;

                public void OnCustomItemSelected(object sender, object args)
                {
                    owner.form.BeginInvoke(new MethodInvoker(async delegate
                    {
                        // Runs on the UI thread with this page's core and the URL, title and page
                        // chosen when the menu opened.
                        await owner.form.TransferFlowVideoToGabungkanAsync(owner.core, vidMenuUrl, vidMenuTitle, vidMenuPage);
                    }));
                }
            }

            /// <summary>
            /// "Simpan Gambar ke GALERI": keeps the menu's image under the avatar assets folder and
            /// shows it in the GALERI drawer. A blob: image is taken from the page's blob cache.
            /// </summary>
            internal sealed class SaveImageMenuAction
            {
                public PageHandlers owner;

                public string imgUri;

                public void OnCustomItemSelected(object sender, object args)
                {
                    owner.form.BeginInvoke(new MethodInvoker(async delegate
                    {
                        try
                        {
                            MainForm form = owner.form;
                            string caption = !string.IsNullOrEmpty(owner.sourceLabel) ? owner.sourceLabel : "Gambar Web";
                            string dataUrl = imgUri ?? "";
                            string cached;
                            // A blob: URI is replaced by its cached data URL when one was stored
                            // for it.
                            if (dataUrl.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && form._blobImageCache.TryGetValue(dataUrl, out cached)) dataUrl = cached;
                            // Anything that is not a data:image URL, such as an http address or an
                            // uncached blob, is downloaded and opened instead.
                            if (!dataUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                            {
                                await form.DownloadUrlToAvatarAndOpenAsync(dataUrl, caption);
                                return;
                            }
                            byte[] bytes;
                            string name;
                            // The mime is the text between data: and the first semicolon. For
                            // data:image/png;base64,... the semicolon is at 14, so Substring(5, 9)
                            // gives image/png. With no semicolon, the length becomes 0 and the
                            // mime "".
                            string ext = form.GuessImageMimeAndExt(dataUrl.Substring(5, Math.Max(0, dataUrl.IndexOf(';') - 5)), null, "").Item2;
                            // If decoding fails, nothing is shown.
                            if (!TryDecodeProjectAssetBytes(dataUrl, "gambar" + ext, out bytes, out name)) return;
                            // The drawer receives the original data URL. KeepAvatarAsset's result
                            // goes in the argument where ShowDownloadedImage passes the original
                            // file name.
                            await form.OpenRightDrawerWithCapturedImageAsync(dataUrl, caption, form.KeepAvatarAsset(bytes, ext));
                        }
                        catch { }
                    }));
                }
            }

            internal sealed partial class JsonDownload
            {
                /// <summary>
                /// Saves the finished JSON download into the store under its original file name,
                /// then removes the temporary copy.
                /// </summary>
                public async void IngestDownloadedJson()
                {
                    try
                    {
                        // A missing temporary file ends quietly.
                        if (!File.Exists(tempJsonPath)) return;
                        string raw = File.ReadAllText(tempJsonPath);
                        // Uses the name from the originally proposed path, not the temporary dl_
                        // name.
                        string name = Path.GetFileName(download.origPath ?? "");
                        await owner.form.IngestRawJsonAsync(raw, name, "", owner.sourceLabel ?? "", "", "", true);
                        // The temporary file is deleted only after ingest succeeds. On failure the
                        // catch leaves it in _incoming.
                        File.Delete(tempJsonPath);
                    }
                    catch { }
                }
            }
        }
    }
}
