/*
 * Moves captured images and videos from browser views, downloads and drag-and-drop into the web
 * pages of the right-hand drawer. Images go to the AVATAR tab through a script call; videos from
 * local files, finished downloads, drag tokens or links go to the merge page on the TOOLS tab. The
 * pending avatar fields carry an image across the wait for the drawer WebView. Frames are scanned
 * from a copy of _drawerFrames taken under its lock. Nearly every step swallows exceptions, so a
 * failed read or script ends that step without notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        private async Task ProcessImageDataUrlFromAvatarAsync(string dataUrl, string sourceHint, string fileName)
        {
            if (string.IsNullOrEmpty(dataUrl)) return;

            // The drawer is shown on the AVATAR tab before EnsureDrawerWebViewAsync runs, so the
            // view being prepared is the one the image is sent to.
            _activeDrawerTab = "AVATAR";
            _rightDrawer.Visible = true;
            UpdateRightTabVisuals();

            // If the drawer is still not ready after the await, these fields stay set and nothing
            // is sent from here.
            _pendingAvatarImageUrl = dataUrl;
            _pendingAvatarSourceHint = sourceHint ?? "";
            _pendingAvatarFileName = fileName ?? "";

            await EnsureDrawerWebViewAsync("AVATAR");

            if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
            {
                // The fields are copied and then cleared before the awaited send, so they no
                // longer hold this image while the script runs.
                var capturedUrl = _pendingAvatarImageUrl;
                var capturedHint = _pendingAvatarSourceHint;
                var capturedName = _pendingAvatarFileName;

                _pendingAvatarImageUrl = "";
                _pendingAvatarSourceHint = "";
                _pendingAvatarFileName = "";

                await SendCapturedImageToDrawerAsync(capturedUrl, capturedHint, capturedName);
            }
        }

        /// <summary>
        /// Switches the drawer page to AVATAR and passes the three values to receiveCapturedImage.
        /// The script does nothing if window.EsaRightDrawer or that function is missing.
        /// </summary>
        private async Task SendCapturedImageToDrawerAsync(string dataUrl, string sourceHint, string fileName)
        {
            if (_drawerWebView == null || _drawerWebView.CoreWebView2 == null) return;

            try
            {
                var serializer = new JavaScriptSerializer();
                // Data URLs can be far longer than the serializer's default limit; raising it to
                // int.MaxValue stops Serialize from throwing.
                serializer.MaxJsonLength = int.MaxValue;

                // Serialize yields quoted, escaped JavaScript string literals that can be spliced
                // straight into the script, and null becomes an empty string.
                string urlJson = serializer.Serialize(dataUrl ?? "");
                string hintJson = serializer.Serialize(sourceHint ?? "");
                string nameJson = serializer.Serialize(fileName ?? "");

                string js =
                    "if(window.EsaRightDrawer){" +
                    "window.EsaRightDrawer.setTab('AVATAR');" +
                    "if(window.EsaRightDrawer.receiveCapturedImage){" +
                    "window.EsaRightDrawer.receiveCapturedImage(" + urlJson + "," + hintJson + "," + nameJson + ");" +
                    "}" +
                    "}";

                await _drawerWebView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        }

        /// <summary>
        /// The order is local video files first, then a drag token, then an http(s) link; anything
        /// else only opens the merge page.
        /// </summary>
        private async Task HandleExternalVideoDropToGabungkanDrawerAsync(IDataObject data)
        {
            if (data == null) return;

            try
            {
                if (data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] files = data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null)
                    {
                        bool handledLocal = false;
                        foreach (string localPath in files)
                        {
                            // Only existing files with a supported extension count, and each is
                            // read fully into memory before streaming.
                            if (File.Exists(localPath) && IsSupportedVideoFile(localPath))
                            {
                                byte[] localBytes = File.ReadAllBytes(localPath);
                                string ext = Path.GetExtension(localPath).ToLowerInvariant();
                                // For example, "Clip.MOV" lowercases to ".mov" and gets
                                // video/quicktime, and any other supported extension is sent as
                                // video/mp4.
                                string mime = ext == ".webm" ? "video/webm" : (ext == ".mov" ? "video/quicktime" : "video/mp4");
                                await StreamVideoBytesToGabungkanAsync(localBytes, Path.GetFileName(localPath), mime);
                                handledLocal = true;
                            }
                        }

                        // When no dropped file qualified, the text formats below are tried
                        // instead.
                        if (handledLocal) return;
                    }
                }

                string dropped = "";

                // UnicodeText is preferred, and Text is read only when it is absent.
                if (data.GetDataPresent(DataFormats.UnicodeText))
                {
                    dropped = ((data.GetData(DataFormats.UnicodeText) as string) ?? "").Trim();
                }
                else if (data.GetDataPresent(DataFormats.Text))
                {
                    dropped = ((data.GetData(DataFormats.Text) as string) ?? "").Trim();
                }

                if (dropped.StartsWith("JARVIS_VIDEO_DROP:", StringComparison.Ordinal))
                {
                    // For example, "JARVIS_VIDEO_DROP: abc" yields the token "abc", since both the
                    // whole string and the remainder are trimmed.
                    string token = dropped.Substring("JARVIS_VIDEO_DROP:".Length).Trim();
                    await HandleResolveFlowVideoDropAsync(token, "");
                    return;
                }

                if (dropped.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    dropped.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleResolveFlowVideoDropAsync("", dropped);
                    return;
                }

                // Nothing was recognized, so the merge page is only opened; the returned frame is
                // ignored.
                await OpenAndFindGabungkanVideoFrameAsync();
            }
            catch { }
        }

        /// <summary>
        /// Returns the drawer frame whose page defines window.__jarvisExternalVideoEnd, or null if
        /// none shows up while polling.
        /// </summary>
        private async Task<CoreWebView2Frame> OpenAndFindGabungkanVideoFrameAsync()
        {
            _activeDrawerTab = "TOOLS";
            _rightDrawer.Visible = true;
            UpdateRightTabVisuals();

            await EnsureDrawerWebViewAsync("TOOLS");

            // Waits at most 30 × 100 ms, about 3 s, for _drawerReady, and goes on even if it is
            // never set.
            for (int i = 0; i < 30 && !_drawerReady; i++)
                await Task.Delay(100);

            if (_drawerWebView != null && _drawerWebView.CoreWebView2 != null)
            {
                try
                {
                    await _drawerWebView.CoreWebView2.ExecuteScriptAsync(
                        "if(window.EsaRightDrawer && window.EsaRightDrawer.openGabungkanVideo){window.EsaRightDrawer.openGabungkanVideo();}");
                }
                catch { }
            }

            // Polls up to 35 rounds with a 100 ms pause, so about 3.5 s plus script time, before
            // giving up with null.
            for (int tries = 0; tries < 35; tries++)
            {
                List<CoreWebView2Frame> drawerFrames;
                // Copying under the lock means the awaits below run without holding it, while
                // other code may change the list.
                lock (_drawerFrames)
                {
                    drawerFrames = new List<CoreWebView2Frame>(_drawerFrames);
                }

                foreach (CoreWebView2Frame frame in drawerFrames)
                {
                    try
                    {
                        // ExecuteScriptAsync returns JSON, and "!!" forces a boolean, so a match
                        // yields exactly "true".
                        string end = await frame.ExecuteScriptAsync("!!window.__jarvisExternalVideoEnd");
                        if (end == "true")
                        {
                            return frame;
                        }
                    }
                    catch { }
                }

                await Task.Delay(100);
            }

            return null;
        }

        private async Task ExecuteScriptOnFrameAsync(CoreWebView2Frame targetFrame, string js)
        {
            // A null frame is ignored, and script errors are swallowed.
            if (targetFrame == null) return;

            try
            {
                await targetFrame.ExecuteScriptAsync(js);
            }
            catch { }
        }

        /// <summary>
        /// The video is looked up first by the given token. Without a match and without a URL, the
        /// last dragged token is used; otherwise the URL is sent from the current tab.
        /// </summary>
        private async Task HandleResolveFlowVideoDropAsync(string token, string fallbackUrl)
        {
            PendingDraggedVideo pending = null;

            if (!string.IsNullOrEmpty(token))
            {
                _draggedVideosByToken.TryGetValue(token, out pending);
            }

            // With token "" and fallbackUrl "", the last drag is reused. A non-empty URL skips it,
            // so an older drag cannot replace a dropped link.
            if (pending == null &&
                !string.IsNullOrEmpty(_lastDraggedVideoToken) &&
                string.IsNullOrEmpty(fallbackUrl))
            {
                _draggedVideosByToken.TryGetValue(_lastDraggedVideoToken, out pending);
            }

            // An entry without a VideoUrl falls through to the fallback URL.
            if (pending != null && !string.IsNullOrEmpty(pending.VideoUrl))
            {
                await TransferFlowVideoToGabungkanAsync(
                    pending.SourceCore,
                    pending.VideoUrl,
                    pending.Title,
                    pending.PageUrl);

                return;
            }

            if (!string.IsNullOrEmpty(fallbackUrl))
            {
                WebView2 currentWebView = GetCurrentWebView();
                CoreWebView2 sourceCore = currentWebView != null ? currentWebView.CoreWebView2 : null;
                // A bare link has no stored title or page, so "flow_video" and an empty page URL
                // are passed.
                await TransferFlowVideoToGabungkanAsync(sourceCore, fallbackUrl, "flow_video", "");
            }
        }

        /// <summary>
        /// Puts a transfer on the merge page's queue in every drawer frame that hosts the merge
        /// page; window.__esaConsumeVideoTransfersNow then takes it from there. Scripts run in
        /// order, so a consume call issued after this sees the item.
        /// </summary>
        private void EnqueueVideoTransfer(Dictionary<string, object> transfer)
        {
            // The dictionary is serialized as a JSON object literal, which the script pushes
            // as-is.
            string item = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(transfer);
            string js = "if(window.__jarvisExternalVideoEnd){(window.__esaVideoTransferQueue=window.__esaVideoTransferQueue||[]).push(" + item + ");}";
            List<CoreWebView2Frame> frames;
            lock (_drawerFrames)
            {
                frames = new List<CoreWebView2Frame>(_drawerFrames);
            }
            foreach (CoreWebView2Frame frame in frames)
            {
                // The script task is not awaited; the catch only covers exceptions thrown
                // synchronously by the call.
                try { _ = frame.ExecuteScriptAsync(js); } catch { }
            }
        }

        /// <summary>
        /// A video download (from a page or one of its frames) is saved under _video_capture and,
        /// once complete, sent to the Gabungkan Video drawer. Other downloads are left alone.
        /// </summary>
        private async Task HandleVideoDownloadStarting(CoreWebView2DownloadStartingEventArgs args, string sourceLabel)
        {
            CoreWebView2DownloadOperation op = args.DownloadOperation;
            string mime = op.MimeType ?? "";
            string origPath = args.ResultFilePath ?? "";
            if (!mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) && !IsSupportedVideoFile(origPath)) return;

            string dir = Path.Combine(ConfigStore.ProfilesRootDir, "_video_capture");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string name = Path.GetFileName(origPath);
            // A path with no file name gets one built by SanitizeVideoFileName from the label and
            // MIME type.
            if (string.IsNullOrEmpty(name)) name = SanitizeVideoFileName(sourceLabel, mime);
            // The yyyyMMdd_HHmmss_fff prefix keeps same-named downloads apart down to the
            // millisecond.
            string target = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + name);
            // Set before the first await: WebView2 reads the path when the handler returns.
            args.ResultFilePath = target;
            args.Handled = true;

            // Bridges the StateChanged event to an await: Completed gives true and Interrupted
            // gives false. TrySetResult ignores any later state changes.
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            op.StateChanged += (s, e) =>
            {
                if (op.State == CoreWebView2DownloadState.Completed) done.TrySetResult(true);
                else if (op.State == CoreWebView2DownloadState.Interrupted) done.TrySetResult(false);
            };
            if (!await done.Task || !File.Exists(target)) return;
            // The untimestamped name is passed on, and an empty MIME type defaults to video/mp4.
            await StreamVideoBytesToGabungkanAsync(File.ReadAllBytes(target), name, string.IsNullOrEmpty(mime) ? "video/mp4" : mime);
        }

        /// <summary>
        /// Fills the page's file input marked data-jarvis-drop-id with a web image dropped on it:
        /// a drag token, a cached blob, a data URL or a link fetched with the page's cookies.
        /// </summary>
        private async Task HandleDropWebImgToInputAsync(CoreWebView2 core, string url, string dropId)
        {
            try
            {
                string imgUrl = url ?? "";
                CoreWebView2 sourceCore = core;
                string pageUrl = "";
                PendingDraggedImage pending;
                // A known token supplies the stored image URL, source view and page URL. An
                // unknown token stays as the raw string and is rejected at the scheme check below.
                if (imgUrl.StartsWith("JARVIS_IMG_DROP:", StringComparison.Ordinal) &&
                    _draggedImgsByToken.TryGetValue(imgUrl.Substring("JARVIS_IMG_DROP:".Length).Trim(), out pending) && pending != null)
                {
                    imgUrl = pending.ImageUrl ?? "";
                    if (pending.SourceCore != null) sourceCore = pending.SourceCore;
                    pageUrl = pending.PageUrl ?? "";
                }
                string cached;
                // A blob: URL is replaced by its cached value when one exists.
                if (imgUrl.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && _blobImageCache.TryGetValue(imgUrl, out cached)) imgUrl = cached;

                string dataUrl = imgUrl;
                if (!dataUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    if (!imgUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !imgUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
                    // Remote images are fetched through the source view with its page URL, and
                    // Item2 serves as the MIME hint.
                    Tuple<byte[], string> pack = await DownloadVideoBytesWithCookiesAsync(sourceCore, imgUrl, pageUrl);
                    if (pack == null || pack.Item1 == null || pack.Item1.Length == 0) return;
                    dataUrl = "data:" + GuessImageMimeAndExt(pack.Item2, pack.Item1, imgUrl).Item1 + ";base64," + Convert.ToBase64String(pack.Item1);
                }
                // The text between "data:" and ";" is the MIME type, e.g.
                // "data:image/png;base64,…" gives "image/png". With no ';', Math.Max turns the
                // length into 0 instead of a negative value.
                string ext = GuessImageMimeAndExt(dataUrl.Substring(5, Math.Max(0, dataUrl.IndexOf(';') - 5)), null, "").Item2;
                // The script fetches the data URL into a Blob and wraps it as a File. It assigns
                // the File through DataTransfer, since input.files accepts only a FileList.
                // Bubbling input and change events then let the page's listeners react.
                string js = "(async function(){try{var inp=document.querySelector('input[data-jarvis-drop-id=\"" + JsSafe(dropId) + "\"]');if(!inp)return 'NO_INPUT';" +
                    "var b=await (await fetch(" + JsString(dataUrl) + ")).blob();var f=new File([b],'jarvis_image" + ext + "',{type:b.type});" +
                    "var dt=new DataTransfer();dt.items.add(f);inp.files=dt.files;" +
                    "inp.dispatchEvent(new Event('input',{bubbles:true}));inp.dispatchEvent(new Event('change',{bubbles:true}));return 'OK';}catch(e){return 'ERR';}})();";
                // The script runs in the drop target's view, not sourceCore, and its
                // 'OK'/'NO_INPUT'/'ERR' result is not read.
                await core.ExecuteScriptAsync(js);
            }
            catch { }
        }
    }
}
