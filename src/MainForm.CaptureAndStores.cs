/*
 * Connects each WebView2 page to native code and routes what arrives from it: bridge messages,
 * dropped images and videos, downloads, and requests to pick, save or copy files.
 * AttachAvatarCaptureHandlers wires a page once, and its message handler dispatches on the message
 * type to file pickers, the saved scene and project stores, clipboard helpers and editor typing;
 * answers go back through ReplyToNativeBridgeAsync. Dropped or linked images become data URLs, are
 * kept as avatar assets and are handed to the right drawer. Videos are fetched through the page's
 * own session first and with copied cookies second, then queued for the Gabungkan frame, or only
 * their link is queued when that fails. Scenes and projects are stored as files beside one
 * index.json per kind.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Script.Serialization;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Wires one page: records an empty frame list for the core in _webViewFrames, which
        /// PageHandlers fills as frames appear, then hooks frame and page navigation, the blob
        /// bridge script, messages, downloads and the context menu. Each group sits in its own try
        /// so a failure in one leaves the others attached. A null core does nothing. Every call
        /// adds all handlers again, so call it once per core.
        /// </summary>
        private void AttachAvatarCaptureHandlers(CoreWebView2 core, string sourceLabel, string sourceUrl = "")
        {
            if (core == null) return;
            var frameList = new List<CoreWebView2Frame>();
            _webViewFrames[core] = frameList;
            // One handler set per page: the bridge's messages, downloads, the context menu and the
            // page's frame list.
            var pageHandlers = new PageHandlers { form = this, core = core, frameList = frameList, sourceLabel = sourceLabel };

            try
            {
                core.FrameCreated += (s, e) => {
                    try
                    {
                        pageHandlers.OnFrameCreated(s, e);
                        // After every navigation a frame finishes, a bootstrap script runs on the
                        // UI thread: it calls the page's initNativeBridge when present, otherwise
                        // sets up a one-time fallback guarded by __jarvisNativeBridgeInitialized
                        // and posts jarvis_ready to the host. Script errors are swallowed, so a
                        // frame that rejects the script simply stays without the bridge.
                        e.Frame.NavigationCompleted += (ns, ne) => { try { this.BeginInvoke((MethodInvoker)async delegate { try { await e.Frame.ExecuteScriptAsync("if(typeof initNativeBridge==='function'){initNativeBridge();} else if(!window.__jarvisNativeBridgeInitialized){ window.__jarvisNativeBridgeInitialized=true; window.chrome=window.chrome||{}; window.chrome.webview=window.chrome.webview||null; if(!window.chrome.webview){ window.__jarvisClipboardQueue=[]; window.__jarvisPendingJsonResults={}; window.jarvisNativeReceive=function(opType, data){ try{ if(window.__jarvisClipboardQueue && typeof data==='string'){ window.__jarvisClipboardQueue.push(data);} if(opType==='clipboardImage' && window.__jarvisClipboardQueue && typeof data==='string'){ window.__jarvisClipboardQueue.push('IMG:'+data);} }catch(ex){} try{ if(typeof window.dispatchEvent==='function'){ window.dispatchEvent(new CustomEvent('jarvis-native-message',{detail:data})); } }catch(ex2){} }; if(window.chrome.webview){ window.chrome.webview.addEventListener('message', function(event){ try{ window.jarvisNativeReceive('clipboard', String(event.data)); }catch(ex){} }); } } if(window.WebView2 && window.WebView2.postMessage){ window.WebView2.postMessage('jarvis_ready'); } if(window.chrome && window.chrome.webview && window.chrome.webview.postMessage){ window.chrome.webview.postMessage('jarvis_ready'); } } else { if(typeof initNativeBridge==='function'){ initNativeBridge(); } }"); } catch {} }); } catch {} };
                    }
                    catch {}
                };
                core.NavigationCompleted += (ns, ne) => {
                    try
                    {
                        // Only while a project is pending: after the top page navigates, a
                        // checkProject command already stored in window.__jarvisNativeCommand is
                        // dispatched again as a jarvis-native-message event, so a page that loaded
                        // later still sees it.
                        if (!string.IsNullOrEmpty(_pendingProjectJson))
                        {
                            this.BeginInvoke((MethodInvoker)async delegate { try { await core.ExecuteScriptAsync("window.__jarvisNativeCommand = window.__jarvisNativeCommand || {}; if (window.__jarvisNativeCommand.__type === 'checkProject') { window.dispatchEvent(new CustomEvent('jarvis-native-message', { detail: JSON.stringify(window.__jarvisNativeCommand) })); }"); } catch {} });
                        }
                    }
                    catch {}
                };
            }
            catch {}

            try
            {
                // Registers BlobBridgeScript for every document created from now on. It does not
                // run on the document that is already loaded, and the call is not awaited.
                core.AddScriptToExecuteOnDocumentCreatedAsync(BlobBridgeScript);
                // Two handlers see every web message: the one on PageHandlers and the typed
                // dispatcher below, which acts only on messages that parse into a BlobMessage with
                // a known type.
                core.WebMessageReceived += pageHandlers.OnWebMessageReceived;
                core.DownloadStarting += pageHandlers.OnDownloadStarting;
                core.ContextMenuRequested += pageHandlers.OnContextMenuRequested;
                core.WebMessageReceived += async (so, me) => {
                    try
                    {
                        // WebMessageAsJson is the posted value as JSON. Anything empty or not
                        // shaped like a BlobMessage is ignored without error.
                        string raw = me.WebMessageAsJson;
                        if (string.IsNullOrEmpty(raw)) return;
                        var ser = new JavaScriptSerializer();
                        BlobMessage msg = null;
                        try { msg = ser.Deserialize<BlobMessage>(raw); } catch { msg = null; }
                        if (msg == null) return;
                        if (msg.type == "NATIVE_FILE_PICK") { await HandleNativeFilePickAsync(core, msg); return; }
                        if (msg.type == "NATIVE_JSON_PICK") { await HandleNativeJsonPickAsync(core, msg); return; }
                        if (msg.type == "NATIVE_SCENE_CREATE") { await HandleNativeSceneCreateAsync(core, msg); return; }
                        // A scene send is stored as kind scene with the default name scene.json.
                        // Project sends and drawer sends go in as kind project with project.json.
                        // Text wins over json on this path, and the drawer opens unless the page
                        // sends autoOpenDrawer as false.
                        if (msg.type == "NATIVE_SCENE_SEND" || msg.type == "NATIVE_PROJECT_SEND" || msg.type == "NATIVE_JSON_TO_GABUNGKAN_DRAWER") { await IngestRawJsonAsync(msg.text ?? msg.json ?? "", msg.name ?? (msg.type == "NATIVE_SCENE_SEND" ? "scene.json" : "project.json"), msg.type == "NATIVE_SCENE_SEND" ? "scene" : "project", msg.appTitle ?? "", msg.appUrl ?? "", msg.sessionId ?? "", msg.autoOpenDrawer ?? true); return; }
                        // A list request pushes every saved store to the drawer. Detail and copy
                        // requests pass msg.id, or an empty string when it is absent, to the
                        // matching store helper.
                        if (msg.type == "NATIVE_JSON_LIST") { await PushSavedStoresToDrawerAsync(); return; }
                        if (msg.type == "NATIVE_SCENE_DETAIL" || msg.type == "NATIVE_SCENE_LIST_DETAIL") { await PushSceneDetailToDrawerAsync(msg.id ?? ""); return; }
                        if (msg.type == "NATIVE_PROJECT_DETAIL" || msg.type == "NATIVE_PROJECT_LIST_DETAIL") { await PushProjectDetailToDrawerAsync(msg.id ?? ""); return; }
                        if (msg.type == "NATIVE_PROJECT_COPY_JSON") { CopyProjectRawJsonToClipboard(msg.id ?? ""); return; }
                        if (msg.type == "NATIVE_PROJECT_COPY_IMAGE") { CopyProjectAssetImageToClipboard(msg.dataUrl ?? "", msg.name ?? ""); return; }
                        if (msg.type == "NATIVE_PROJECT_SAVE_IMAGE") { SaveProjectAssetFileDialog(msg.dataUrl ?? "", msg.name ?? ""); }
                        if (msg.type == "NATIVE_JSON_FILL_PROMPT") { PutTextInEditor(msg.text ?? "", false); return; }
                        // The page asks for one scene's raw JSON. The page function
                        // getSceneRawJsonForNative builds it, and the result goes back to
                        // receiveSceneRawJsonFromNative with the same callbackId. When the builder
                        // function is missing, the result is {}.
                        if (msg.type == "NATIVE_REQUEST_SCENE_RAW_JSON")
                        {
                            string jsById = ByIdJS(msg.sceneId);
                            var sceneRes = await EvalToStringAsync(core, "if(typeof getSceneRawJsonForNative==='function'){ return getSceneRawJsonForNative(" + JsString(jsById) + "); } return '{}';");
                            try { await core.ExecuteScriptAsync("if(typeof receiveSceneRawJsonFromNative==='function'){ receiveSceneRawJsonFromNative(" + JsString(msg.callbackId ?? "") + ", " + JsString(sceneRes ?? "{}") + "); }"); } catch {}
                            return;
                        }
                    }
                    catch {}
                };
            }
            catch {}

            // A failure while handling a download cancels it, so the browser does not save the
            // file itself, and then logs a warning through BeginInvoke.
            core.DownloadStarting += async (ds, de) => { try { var item = de.DownloadOperation; if (item == null) return; await this.HandleVideoDownloadStarting(de, sourceLabel); } catch (Exception ex) { try { de.Cancel = true; } catch {} try { BeginInvoke((MethodInvoker)delegate { try { LogMessage("WARN", "[Folder Capture] Gagal capture download video dari iframe: " + ex.Message); } catch {} }); } catch {} } };
        }
        /// <summary>
        /// The header bytes checked at fixed offsets decide webp first, whatever the extension
        /// says. Otherwise .png, .webp and .gif map by extension, and everything else, including no
        /// extension, is reported as image/jpeg. Input shorter than 12 bytes skips the header test.
        /// </summary>
        private string GuessMimeFromExtensionOrHeader(string ext, byte[] bytes)
        {
            if (bytes != null && bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return "image/webp";
            if (ext == ".png") return "image/png";
            if (ext == ".webp") return "image/webp";
            if (ext == ".gif") return "image/gif";
            return "image/jpeg";
        }
    
        /// <summary>
        /// Gives a data URL for an image file, or an empty string for a missing, empty or
        /// unreadable file.
        /// </summary>
        private string ConvertImageFileToOptimizedDataUrl(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return "";
            try
            {
                var bytes = File.ReadAllBytes(filePath);
                if (bytes.Length == 0) return "";
    
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                // This MIME type is used both for the unchanged path and for the fallback when
                // re-encoding fails.
                string mime = GuessMimeFromExtensionOrHeader(ext, bytes);
                bool isWebp = (mime == "image/webp");
    
                // Kalau file kecil atau WebP, langsung pakai apa adanya.
                if (bytes.Length <= 300000 || isWebp)
                {
                    return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                }
    
                try
                {
                    using (var ms = new MemoryStream(bytes))
                    using (Image img = Image.FromStream(ms))
                    {
                        // Larger images are redrawn into a JPEG whose longer side is at most 960
                        // pixels, keeping the aspect ratio. A 1920x1080 image gives scale min(0.5,
                        // 0.889) = 0.5 and becomes 960x540. Images already within 960 keep their
                        // size but are still re-encoded.
                        int maxSide = 960;
                        int w = img.Width;
                        int h = img.Height;
                        double scale = 1.0;
                        if (w > maxSide || h > maxSide)
                        {
                            scale = Math.Min((double)maxSide / w, (double)maxSide / h);
                            // Math.Max keeps each side at least one pixel for very thin images.
                            w = Math.Max(1, (int)(w * scale));
                            h = Math.Max(1, (int)(h * scale));
                        }
    
                        using (Bitmap bmp = new Bitmap(w, h))
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.DrawImage(img, 0, 0, w, h);
    
                            using (MemoryStream ms2 = new MemoryStream())
                            {
                                // Looks through the installed encoders for JPEG so that quality 88
                                // can be set. If none is found, Save uses its default JPEG
                                // settings.
                                System.Drawing.Imaging.ImageCodecInfo jpg = null;
                                foreach (var codec in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                                {
                                    if (codec.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
                                    {
                                        jpg = codec;
                                        break;
                                    }
                                }
    
                                if (jpg != null)
                                {
                                    using (var ep = new System.Drawing.Imaging.EncoderParameters(1))
                                    {
                                        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
                                        bmp.Save(ms2, jpg, ep);
                                    }
                                }
                                else
                                {
                                    bmp.Save(ms2, System.Drawing.Imaging.ImageFormat.Jpeg);
                                }
    
                                // The result is always labelled image/jpeg here, whatever the
                                // source format was, because the bitmap was saved as JPEG.
                                return "data:image/jpeg;base64," + Convert.ToBase64String(ms2.ToArray());
                            }
                        }
                    }
                }
                catch
                {
                    // Fallback aman kalau kompresi gagal, tetap kirim file asli.
                    return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                }
            }
            catch
            {
                // Any read error gives an empty string, and callers treat that as an unreadable
                // image.
                return "";
            }
        }
    
        /// <summary>
        /// Only the first dropped path is used. A path that is not an existing file is treated as a
        /// link and downloaded. With no path at all, the drop goes to HandleAvatarDropDataAsync for
        /// bitmaps, HTML and text. A local file is shown in the drawer in its optimized form, while
        /// its original bytes are kept as the asset.
        /// </summary>
        private async Task HandleTabAvatarDropAsync(IDataObject data)
        {
            string imgPath = "";
            try
            {
                if (data != null && data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null && files.Length > 0) imgPath = files[0];
                }
    
                if (!string.IsNullOrWhiteSpace(imgPath) && !File.Exists(imgPath))
                {
                    await DownloadUrlToAvatarAndOpenAsync(imgPath, "");
                    return;
                }
            }
            catch {}
            if (string.IsNullOrWhiteSpace(imgPath))
            {
                await HandleAvatarDropDataAsync(data);
                return;
            }
    
            try
            {
                string dataUrl = ConvertImageFileToOptimizedDataUrl(imgPath);
    
                if (string.IsNullOrWhiteSpace(dataUrl))
                {
                    LogMessage("WARN", "[Folder Capture] Gambar local tidak bisa dibaca.");
                    return;
                }
    
                // The kept asset holds the original bytes and extension, not the shrunk JPEG that
                // was passed to the drawer.
                KeepAvatarAsset(File.ReadAllBytes(imgPath), Path.GetExtension(imgPath));
                await OpenRightDrawerWithCapturedImageAsync(dataUrl, Path.GetFileName(imgPath), Path.GetFileName(imgPath));
            }
            catch(Exception ex)
            {
                LogMessage("WARN", "[Folder Capture] Gagal membuka drawer avatar: " + ex.Message);
            }
        }
    
        /// <summary>
        /// Downloads a dropped or typed image link and opens it in the drawer. A link that is not
        /// http(s) after normalizing is ignored. Network errors are written to the log instead of
        /// being thrown.
        /// </summary>
        private async Task DownloadUrlToAvatarAndOpenAsync(string rawUrl, string sourceHint)
        {
            string targetUrl = NormalizeHashVideoUrl(rawUrl);
            if (string.IsNullOrWhiteSpace(targetUrl)) return;
            try
            {
                using (var http = new WebClient())
                {
                    var bytes = await http.DownloadDataTaskAsync(targetUrl);
                    // GuessImageMimeAndExt receives the Content-Type header, the bytes and the
                    // URL. Its first item is the MIME type, which falls back to image/png when
                    // empty; its second is the extension used for the kept file.
                    var type = GuessImageMimeAndExt(http.ResponseHeaders != null ? http.ResponseHeaders[HttpResponseHeader.ContentType] : "", bytes, targetUrl);
                    var mime = type.Item1;
                    if (string.IsNullOrWhiteSpace(mime)) mime = "image/png";
                    string dataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                    await OpenRightDrawerWithCapturedImageAsync(dataUrl, sourceHint, KeepAvatarAsset(bytes, type.Item2));
                }
            }
            catch(Exception ex)
            {
                try { WriteLogLine("WARN", "[WA Avatar Native] Gagal ambil URL: " + targetUrl + " | " + ex.Message); } catch {}
            }
        }
    
        private async Task OpenRightDrawerWithCapturedImageAsync(string dataUrl, string sourceHint, string fileName = "")
        {
            // Opens the GALERI drawer and hands the image over once the drawer page is ready.
            await ProcessImageDataUrlFromAvatarAsync(dataUrl, sourceHint, fileName);
        }
    
        /// <summary>
        /// Keeps an image under the avatar assets folder as avatar_&lt;time&gt;&lt;ext&gt; and gives its
        /// file name.
        /// </summary>
        private string KeepAvatarAsset(byte[] bytes, string ext)
        {
            // Names carry the time down to the millisecond. The extension is lowercased and
            // defaults to .png when it is missing.
            string name = "avatar_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + (string.IsNullOrEmpty(ext) ? ".png" : ext.ToLowerInvariant());
            File.WriteAllBytes(Path.Combine(GetAvatarAssetsDir(), name), bytes);
            return name;
        }

        /// <summary>
        /// A GALERI drop that is not a file: a bitmap, the first image of dropped HTML, or a text
        /// link, data URL or page-image drag token.
        /// </summary>
        private async Task HandleAvatarDropDataAsync(IDataObject data)
        {
            if (data == null) return;
            try
            {
                // Drop formats are checked in order: a bitmap wins, then the first img src in
                // HTML, then plain text. A bitmap is re-encoded as PNG for both the kept asset and
                // the drawer.
                if (data.GetDataPresent(DataFormats.Bitmap))
                {
                    Image img = data.GetData(DataFormats.Bitmap) as Image;
                    if (img == null) return;
                    byte[] png;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        png = ms.ToArray();
                    }
                    string kept = KeepAvatarAsset(png, ".png");
                    await OpenRightDrawerWithCapturedImageAsync("data:image/png;base64," + Convert.ToBase64String(png), "Drag & Drop", kept);
                    return;
                }

                string text = "";
                if (data.GetDataPresent(DataFormats.Html))
                {
                    // Only the first img tag's src is taken, and entities such as &amp; in it are
                    // decoded before use.
                    Match m = Regex.Match((data.GetData(DataFormats.Html) as string) ?? "", "<img[^>]+src\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);
                    if (m.Success) text = WebUtility.HtmlDecode(m.Groups[1].Value);
                }
                if (string.IsNullOrEmpty(text) && data.GetDataPresent(DataFormats.UnicodeText)) text = (data.GetData(DataFormats.UnicodeText) as string) ?? "";
                text = text.Trim();

                PendingDraggedImage pending;
                // A page-image drag token is swapped for the image URL stored under it in
                // _draggedImgsByToken. An unknown token leaves the text as it is, and that text
                // matches none of the cases below.
                if (text.StartsWith("JARVIS_IMG_DROP:", StringComparison.Ordinal) && _draggedImgsByToken.TryGetValue(text.Substring("JARVIS_IMG_DROP:".Length).Trim(), out pending) && pending != null)
                    text = pending.ImageUrl ?? "";
                string cached;
                // A blob: URL can only be read inside the page, so it is replaced by its cached
                // value from _blobImageCache when one exists.
                if (text.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) && _blobImageCache.TryGetValue(text, out cached)) text = cached;

                if (text.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] bytes; string name;
                    // The MIME type is cut from between data: and the first semicolon, so
                    // data:image/jpeg;base64,... gives image/jpeg. With no semicolon the length
                    // clamps to 0 and the MIME type is empty.
                    string ext = GuessImageMimeAndExt(text.Substring(5, Math.Max(0, text.IndexOf(';') - 5)), null, "").Item2;
                    // Decoding first checks that the base64 is valid and supplies the bytes to
                    // keep. Invalid base64 throws into the catch below, which logs it.
                    if (!TryDecodeProjectAssetBytes(text, "gambar" + ext, out bytes, out name)) return;
                    await OpenRightDrawerWithCapturedImageAsync(text, "Drag & Drop", KeepAvatarAsset(bytes, ext));
                }
                else if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    await DownloadUrlToAvatarAndOpenAsync(text, "Drag & Drop");
                }
            }
            catch (Exception ex)
            {
                LogMessage("WARN", "[Folder Capture] Gambar drop tidak bisa dibaca: " + ex.Message);
            }
        }

        /// <summary>
        /// A dropped or typed link as a plain http(s) URL: quotes and the #fragment are dropped and
        /// a scheme-relative link gets https. Anything else gives "".
        /// </summary>
        private string NormalizeHashVideoUrl(string rawUrl)
        {
            string u = (rawUrl ?? "").Trim().Trim('"', '\'');
            if (u.StartsWith("//")) u = "https:" + u;
            int hash = u.IndexOf('#');
            if (hash >= 0) u = u.Substring(0, hash);
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "";
            return u;
        }

        /// <summary>
        /// Types text into the current workspace page's prompt editor (a focused or the first
        /// textarea, text input or contenteditable) and, with submit, presses its send button or
        /// Enter.
        /// </summary>
        private void PutTextInEditor(string text, bool submit)
        {
            // Acts on whichever tab is current, not on a particular page. Empty text or a missing
            // WebView does nothing.
            WebView2 wv = GetCurrentWebView();
            if (wv == null || wv.CoreWebView2 == null || string.IsNullOrEmpty(text)) return;
            // The value is set through the prototype's own setter, and then input and change
            // events fire, so page scripts that watch those events pick up the text. The script's
            // NO_EDITOR or OK result is never read.
            string js = "(function(){var t=" + JsString(text) + ";" +
                "var a=document.activeElement;" +
                "var el=(a&&(a.tagName==='TEXTAREA'||(a.tagName==='INPUT'&&a.type==='text')||a.isContentEditable))?a:document.querySelector('textarea,[contenteditable=\"true\"],input[type=text]');" +
                "if(!el)return 'NO_EDITOR';el.focus();" +
                "if(el.isContentEditable){el.textContent=t;}else{var d=Object.getOwnPropertyDescriptor(Object.getPrototypeOf(el),'value');if(d&&d.set){d.set.call(el,t);}else{el.value=t;}}" +
                "el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));" +
                (submit ? "var b=document.querySelector('button[type=submit],button[aria-label*=\"Send\" i],button[aria-label*=\"Kirim\" i]');if(b){b.click();}else{el.dispatchEvent(new KeyboardEvent('keydown',{key:'Enter',code:'Enter',keyCode:13,bubbles:true}));}" : "") +
                "return 'OK';})();";
            // The call is not awaited, so this method returns before the text is placed.
            try { _ = wv.CoreWebView2.ExecuteScriptAsync(js); } catch {}
        }

        /// <summary>
        /// Sends a native result back to the page through its bridge receiver.
        /// </summary>
        private async Task ReplyToNativeBridgeAsync(CoreWebView2 core, string opType, Dictionary<string, object> data)
        {
            if (core == null) return;
            // The data is serialized to JSON and then quoted as a JS string, so the receiver's
            // second argument is JSON text it must parse. The length limit is lifted because
            // payloads can carry whole files as base64.
            string payload = JsString(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(data));
            try { await core.ExecuteScriptAsync("if(typeof window.jarvisNativeReceive==='function'){window.jarvisNativeReceive(" + JsString(opType) + "," + payload + ");}"); } catch {}
        }

        /// <summary>The page asks for a local file: it gets the picked file as a data URL.</summary>
        private async Task HandleNativeFilePickAsync(CoreWebView2 core, BlobMessage msg)
        {
            // Cancelling the dialog sends no reply at all, so the page's callbackId is never
            // answered. The MIME type is taken from the bytes and the file name only.
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Gambar (*.png;*.jpg;*.jpeg;*.webp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.gif|Semua File (*.*)|*.*";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                byte[] bytes = File.ReadAllBytes(ofd.FileName);
                string mime = GuessImageMimeAndExt("", bytes, ofd.FileName).Item1;
                await ReplyToNativeBridgeAsync(core, "filePick", new Dictionary<string, object> {
                    { "callbackId", msg.callbackId ?? "" }, { "name", Path.GetFileName(ofd.FileName) }, { "dataUrl", "data:" + mime + ";base64," + Convert.ToBase64String(bytes) } });
            }
        }

        /// <summary>The page asks for a JSON file: it gets the picked file's text.</summary>
        private async Task HandleNativeJsonPickAsync(CoreWebView2 core, BlobMessage msg)
        {
            // Reads the file as UTF-8 text without checking that it is JSON. A cancelled dialog
            // sends no reply.
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "File JSON (*.json)|*.json|Semua File (*.*)|*.*";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                await ReplyToNativeBridgeAsync(core, "jsonPick", new Dictionary<string, object> {
                    { "callbackId", msg.callbackId ?? "" }, { "name", Path.GetFileName(ofd.FileName) }, { "json", File.ReadAllText(ofd.FileName, Encoding.UTF8) } });
            }
        }

        /// <summary>
        /// The page creates a scene: its JSON is kept in the HASIL SCENE store and the page is told
        /// whether that worked.
        /// </summary>
        private async Task HandleNativeSceneCreateAsync(CoreWebView2 core, BlobMessage msg)
        {
            // Unlike the plain send path, json is preferred over text here, and the kind is always
            // scene. The reply's ok value is the result of the save.
            bool saved = await IngestRawJsonAsync(msg.json ?? msg.text ?? "", msg.name ?? "scene.json", "scene", msg.appTitle ?? "", msg.appUrl ?? "", msg.sessionId ?? "", msg.autoOpenDrawer ?? true);
            await ReplyToNativeBridgeAsync(core, "sceneCreate", new Dictionary<string, object> { { "callbackId", msg.callbackId ?? "" }, { "ok", saved } });
        }

        /// <summary>
        /// Decides by extension only, in any letter case: .mp4, .webm, .mov, .m4v and .mkv count. A
        /// path whose extension cannot be read counts as not supported.
        /// </summary>
        private bool IsSupportedVideoFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string ext = "";
            try { ext = Path.GetExtension(path).ToLowerInvariant(); } catch {}
            return ext == ".mp4" || ext == ".webm" || ext == ".mov" || ext == ".m4v" || ext == ".mkv";
        }
    
        private async Task HandleTabToolsDropAsync(IDataObject data)
        {
            // Videos (a video file, a page video's drag token or a link) go to Gabungkan Video.
            string[] droppedFiles = data != null && data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;
            string droppedText = data != null && data.GetDataPresent(DataFormats.UnicodeText) ? ((data.GetData(DataFormats.UnicodeText) as string) ?? "").Trim() : "";
            // Goes to the video drawer when any dropped file is a supported video, or when there
            // is no file drop and the text is a video drag token or begins with http.
            if ((droppedFiles != null && Array.Exists(droppedFiles, IsSupportedVideoFile)) ||
                (droppedFiles == null && (droppedText.StartsWith("JARVIS_VIDEO_DROP:", StringComparison.Ordinal) || droppedText.StartsWith("http", StringComparison.OrdinalIgnoreCase))))
            {
                await HandleExternalVideoDropToGabungkanDrawerAsync(data);
                return;
            }
            string imgPath = "";
            try
            {
                if (data != null && data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null && files.Length > 0) imgPath = files[0];
                }
    
                // A dropped path that is not an existing file is fetched as an image link, the
                // same way as for the avatar drop.
                if (!string.IsNullOrWhiteSpace(imgPath) && !File.Exists(imgPath))
                {
                    await DownloadUrlToAvatarAndOpenAsync(imgPath, "");
                    return;
                }
            }
            catch {}
            // Unlike the avatar drop, there is no fallback for bitmaps or HTML: without a file
            // path the drop is ignored. The image is also not kept as an avatar asset.
            if (string.IsNullOrWhiteSpace(imgPath)) return;
    
            try
            {
                // Jarvis Things 1/2 drop = simpan ke drawer Gabungkan, bukan langsung kirim ke input Chat.
                string dataUrl = ConvertImageFileToOptimizedDataUrl(imgPath);
    
                if (string.IsNullOrWhiteSpace(dataUrl))
                {
                    LogMessage("WARN", "[Jarvis Things 1] Gambar local tidak bisa dibaca.");
                    return;
                }
    
                await OpenRightDrawerWithCapturedImageAsync(dataUrl, Path.GetFileName(imgPath) + " [Things 1]", Path.GetFileName(imgPath));
            }
            catch(Exception ex)
            {
                LogMessage("WARN", "[Jarvis Things 1] Gagal membuka drawer: " + ex.Message);
            }
        }
    
    
    
        /// <summary>
        /// Runs a script in the given frame and logs errors instead of throwing them, so callers
        /// cannot tell from here whether the script ran.
        /// </summary>
        private async Task ExecOnGabungkanFrameAsync(CoreWebView2Frame targetFrame, string js)
        {
            if (targetFrame == null || string.IsNullOrWhiteSpace(js)) return;
            try
            {
                await targetFrame.ExecuteScriptAsync(js);
            }
            catch(Exception ex)
            {
                try { WriteLogLine("WARN", "[Flow Video Frame Exec] " + ex.Message); } catch {}
            }
        }
    
        /// <summary>
        /// Builds a file name from a title. Characters other than letters, digits, underscore,
        /// hyphen and space become spaces, runs of spaces become one underscore, and the base is
        /// cut to 40 characters. For example, 'My Clip: Part #1!' becomes My_Clip_Part_1, and then
        /// an underscore, the time as HHmmss and .mp4 are added. A webm MIME type gives .webm and
        /// quicktime gives .mov. A null or all-symbol title falls back to flow_video.
        /// </summary>
        private string SanitizeVideoFileName(string title, string mime)
        {
            string baseName = Regex.Replace(title ?? "flow_video", @"[^a-zA-Z0-9_\- ]", " ").Trim();
            baseName = Regex.Replace(baseName, @"\s+", "_");
            if (string.IsNullOrEmpty(baseName)) baseName = "flow_video";
            if (baseName.Length > 40) baseName = baseName.Substring(0, 40).Trim('_');
            string ext = ".mp4";
            if (!string.IsNullOrEmpty(mime))
            {
                string m = mime.ToLowerInvariant();
                if (m.Contains("webm")) ext = ".webm";
                else if (m.Contains("quicktime")) ext = ".mov";
            }
            return baseName + "_" + DateTime.Now.ToString("HHmmss") + ext;
        }
    
        /// <summary>
        /// Tries two ways and returns the first that yields bytes. First the page fetches the video
        /// with its own session; then a direct download is made carrying the page's cookies for
        /// that URL and the page as Referer. Returns null when both fail. The second item is the
        /// MIME type, which is video/mp4 unless a Content-Type came back.
        /// </summary>
        private async Task<Tuple<byte[], string>> DownloadVideoBytesWithCookiesAsync(CoreWebView2 sourceCore, string videoUrl, string pageUrl)
        {
            if (sourceCore == null || string.IsNullOrWhiteSpace(videoUrl)) return null;
    
            // Video URL bisa di-fetch dari isi WebView2 chat Flow,
            // supaya cookies/session Flow terpakai walau link hasil memakai domain media.
            try
            {
                var fromPage = await FetchVideoBytesFromWebViewAsync(sourceCore, videoUrl);
                if (fromPage != null && fromPage.Item1 != null && fromPage.Item1.Length > 0) return fromPage;
            }
            catch {}
    
            try
            {
                string cookieHeader = "";
                try
                {
                    var videoUri = Uri.IsWellFormedUriString(videoUrl, UriKind.Absolute) ? new Uri(videoUrl) : null;
                    if (videoUri != null && sourceCore.CookieManager != null)
                    {
                        // Cookies are read from the WebView2 profile for the video's own URL, so a
                        // media domain that differs from the page's still gets its cookies. A
                        // malformed URL skips this step and downloads without cookies.
                        var cookies = await sourceCore.CookieManager.GetCookiesAsync(videoUri.AbsoluteUri);
                        var cookiePairs = new List<string>();
                        foreach (CoreWebView2Cookie ck in cookies)
                        {
                            if (ck == null || string.IsNullOrWhiteSpace(ck.Name)) continue;
                            cookiePairs.Add(ck.Name + "=" + ck.Value);
                        }
                        cookieHeader = string.Join("; ", cookiePairs.ToArray());
                    }
                }
                catch {}
    
                using (var http = new WebClient())
                {
                    http.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 Jarvis-AI-Studio Flow Video Transfer";
                    if (!string.IsNullOrWhiteSpace(cookieHeader)) http.Headers[HttpRequestHeader.Cookie] = cookieHeader;
                    if (!string.IsNullOrWhiteSpace(pageUrl)) http.Headers[HttpRequestHeader.Referer] = pageUrl;
                    var bytes = await http.DownloadDataTaskAsync(videoUrl);
                    string mime = "video/mp4";
                    try
                    {
                        string contentType = http.ResponseHeaders != null ? http.ResponseHeaders[HttpResponseHeader.ContentType] : null;
                        // Only the part before the first semicolon is kept: video/webm; codecs=vp9
                        // becomes video/webm.
                        if (!string.IsNullOrWhiteSpace(contentType)) mime = contentType.Split(';')[0].Trim();
                    }
                    catch {}
                    return Tuple.Create(bytes, mime);
                }
            }
            catch(Exception ex)
            {
                try { WriteLogLine("WARN", "[Flow Video Fetch] " + ex.Message); } catch {}
                return null;
            }
        }
    
        private async Task<Tuple<byte[], string>> FetchVideoBytesFromWebViewAsync(CoreWebView2 sourceCore, string videoUrl)
        {
            // The page fetches the video with its own session and posts it back in base64 chunks
            // (jarvis_vid_chunk, or jarvis_vid_err), which its handlers gather under this id.
            string sid = "vs_" + DateTime.Now.Ticks;
            // The stream is registered under sid before the script runs, so chunks that arrive at
            // once already have somewhere to go. The finally block removes it whatever the
            // outcome.
            IncomingVideoStream stream = new IncomingVideoStream { MimeType = "video/mp4", Tcs = new TaskCompletionSource<byte[]>() };
            _incomingVideoStreams[sid] = stream;
            try
            {
                // The base64 text is posted in pieces of 512*1024 characters. A
                // 1,200,000-character payload gives total = ceil(1200000/524288) = 3 chunks, and
                // an empty payload still posts one empty chunk.
                string js = "(async function(){var sid=" + JsString(sid) + ";function post(o){o.sid=sid;window.chrome.webview.postMessage(JSON.stringify(o));}" +
                    "try{const r=await fetch(" + JsString(videoUrl) + ",{credentials:'include'});if(!r.ok)throw new Error('HTTP '+r.status);const b=await r.blob();" +
                    "const d=await new Promise(function(ok,no){var fr=new FileReader();fr.onload=function(){ok(String(fr.result).split(',')[1]||'');};fr.onerror=no;fr.readAsDataURL(b);});" +
                    "var size=512*1024,total=Math.max(1,Math.ceil(d.length/size));for(var i=0;i<total;i++){post({action:'jarvis_vid_chunk',idx:i,total:total,mime:b.type||'video/mp4',chunk:d.substr(i*size,size)});}" +
                    "}catch(e){post({action:'jarvis_vid_err',err:String(e&&e.message||e)});}})();";
                await sourceCore.ExecuteScriptAsync(js);
                // Waits at most 60000 ms, that is 60 seconds, for the page to finish; a timeout
                // returns null. If the task fails, the exception is caught and null is returned as
                // well.
                if (await Task.WhenAny(stream.Tcs.Task, Task.Delay(60000)) != stream.Tcs.Task) return null;
                byte[] bytes = await stream.Tcs.Task;
                return Tuple.Create(bytes, stream.MimeType);
            }
            catch {}
            finally { _incomingVideoStreams.Remove(sid); }
            return null;
        }
    
        /// <summary>
        /// Sends bytes to the Gabungkan Video frame by queuing one transfer entry with
        /// EnqueueVideoTransfer and then asking the frame to run __esaConsumeVideoTransfersNow.
        /// Empty input does nothing. A missing frame throws, which
        /// TransferFlowVideoToGabungkanAsync turns into a link fallback.
        /// </summary>
        private async Task StreamVideoBytesToGabungkanAsync(byte[] bytes, string fileName, string mimeType)
        {
            if (bytes == null || bytes.Length == 0) return;
            var frame = await OpenAndFindGabungkanVideoFrameAsync();
            if (frame == null) throw new Exception("Iframe Gabungkan Video tidak ditemukan.");
            // The whole file is held as one base64 string, about four thirds of the byte size.
            string b64 = Convert.ToBase64String(bytes);
            try
            {
                EnqueueVideoTransfer(new Dictionary<string, object> {
                    { "t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                    { "fileName", fileName ?? "flow_video.mp4" },
                    { "mimeType", string.IsNullOrWhiteSpace(mimeType) ? "video/mp4" : mimeType },
                    { "base64", b64 }
                });
                await ExecOnGabungkanFrameAsync(frame, "(async function(){try{if(typeof window.__esaConsumeVideoTransfersNow==='function'){await window.__esaConsumeVideoTransfersNow();return 'OK';}return 'ERR:NO_CONSUMER';}catch(e){return 'ERR:'+(e&&e.message||e);}})();");
            }
            catch
            {
                // If queuing or triggering fails, the frame is looked up again and the same entry
                // is queued once more. The trigger is skipped when no frame is found.
                frame = await OpenAndFindGabungkanVideoFrameAsync();
                EnqueueVideoTransfer(new Dictionary<string, object> {
                    { "t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                    { "fileName", fileName ?? "flow_video.mp4" },
                    { "mimeType", string.IsNullOrWhiteSpace(mimeType) ? "video/mp4" : mimeType },
                    { "base64", b64 }
                });
                if(frame!=null){
                await ExecOnGabungkanFrameAsync(frame, "(async function(){try{if(typeof window.__esaConsumeVideoTransfersNow==='function'){await window.__esaConsumeVideoTransfersNow();return 'OK';}return 'ERR:NO_CONSUMER';}catch(e){return 'ERR:'+(e&&e.message||e);}})();");
                }
            }
            try { WriteLogLine("INFO", "[Flow Video Transfer] MP4 dikirim ke Gabungkan Video Drawer: " + (fileName ?? "")); } catch {}
        }
    
        /// <summary>
        /// Downloads a video and streams it to the drawer. Any failure, including bytes that could
        /// not be fetched, queues only the original link as fallbackUrl so that the frame still
        /// receives something.
        /// </summary>
        private async Task TransferFlowVideoToGabungkanAsync(CoreWebView2 sourceCore, string videoUrl, string title, string pageUrl)
        {
            try
            {
                var pack = await DownloadVideoBytesWithCookiesAsync(sourceCore, videoUrl, pageUrl);
                if (pack == null || pack.Item1 == null || pack.Item1.Length == 0)
                    throw new Exception("Video Flow belum bisa diambil. Mungkin masih preview/protected.");
                string fileName = SanitizeVideoFileName(title, pack.Item2);
                await StreamVideoBytesToGabungkanAsync(pack.Item1, fileName, pack.Item2);
            }
            catch(Exception ex)
            {
                var frame = await OpenAndFindGabungkanVideoFrameAsync();
                EnqueueVideoTransfer(new Dictionary<string, object> {
                    { "t", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                    { "fallbackUrl", videoUrl ?? "" }
                });
                if (frame != null)
                {
                    await ExecOnGabungkanFrameAsync(frame, "(async function(){try{if(typeof window.__esaConsumeVideoTransfersNow==='function'){await window.__esaConsumeVideoTransfersNow();return 'OK';}return 'ERR:NO_CONSUMER';}catch(e){return 'ERR:'+(e&&e.message||e);}})();");
                }
                try { WriteLogLine("WARN", "[Flow Video Transfer] Kirim URL fallback: " + ex.Message); } catch {}
            }
        }
    
        /// <summary>
        /// Counts as JSON when the file extension is .json, the MIME type contains json, or the
        /// source is a data:application/json URL; any one of these is enough.
        /// </summary>
        private bool IsJsonDownload(string filePath, string mimeType, string uri)
        {
            string ext = "";
            try { ext = Path.GetExtension(filePath ?? "").ToLowerInvariant(); } catch {}
            string mt = (mimeType ?? "").ToLowerInvariant();
            string src = (uri ?? "").ToLowerInvariant();
            return ext == ".json" || mt.Contains("json") || src.StartsWith("data:application/json");
        }
    
        /// <summary>
        /// Kind scene maps to _saved_scenes under the profiles root, and every other kind, not only
        /// project, maps to _saved_projects. The folder is created on first use.
        /// </summary>
        private string GetSavedStoreDir(string kind)
        {
            var dir = Path.Combine(ConfigStore.ProfilesRootDir, kind == "scene" ? "_saved_scenes" : "_saved_projects");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }
    
        private string GetSavedStoreIndexPath(string kind)
        {
            return Path.Combine(GetSavedStoreDir(kind), "index.json");
        }
    
        /// <summary>
        /// A missing, unreadable or unparsable index gives an empty list, so callers never get
        /// null.
        /// </summary>
        private List<SavedStoreItem> LoadSavedStoreIndex(string kind)
        {
            var path = GetSavedStoreIndexPath(kind);
            if (!File.Exists(path)) return new List<SavedStoreItem>();
            try
            {
                string txt = File.ReadAllText(path, Encoding.UTF8);
                var ser = new JavaScriptSerializer{ MaxJsonLength = int.MaxValue };
                var list = ser.Deserialize<List<SavedStoreItem>>(txt);
                return list ?? new List<SavedStoreItem>();
            }
            catch { return new List<SavedStoreItem>(); }
        }
    
        /// <summary>
        /// A null list is written as an empty array. Write errors are caught and not reported.
        /// </summary>
        private void SaveSavedStoreIndex(string kind, List<SavedStoreItem> list)
        {
            try
            {
                var ser = new JavaScriptSerializer{ MaxJsonLength = int.MaxValue };
                File.WriteAllText(GetSavedStoreIndexPath(kind), ser.Serialize(list ?? new List<SavedStoreItem>()), Encoding.UTF8);
            }
            catch {}
        }
    
        /// <summary>
        /// Reads the index from disk on every call and returns the first entry with a matching id,
        /// or null.
        /// </summary>
        private SavedStoreItem FindSavedStoreItem(string kind, string id)
        {
            foreach (var item in LoadSavedStoreIndex(kind))
            {
                if (item != null && item.id == id) return item;
            }
            return null;
        }
    
        /// <summary>
        /// A blank or whitespace title is ignored. The title is trimmed before saving, and only the
        /// index changes, not the stored file.
        /// </summary>
        private void RenameSavedStoreItem(string kind, string id, string title)
        {
            string newTitle = (title ?? "").Trim();
            if (string.IsNullOrEmpty(newTitle)) return;
            var list = LoadSavedStoreIndex(kind);
            var item = list.Find(x => x != null && x.id == id);
            if (item == null) return;
            item.title = newTitle;
            SaveSavedStoreIndex(kind, list);
        }

        /// <summary>
        /// The index entry is removed and saved before the stored file is deleted. If the file is
        /// missing or cannot be deleted, only the index change remains.
        /// </summary>
        private void DeleteSavedStoreItem(string kind, string id)
        {
            var list = LoadSavedStoreIndex(kind);
            var item = list.Find(x => x != null && x.id == id);
            if (item == null) return;
            list.Remove(item);
            SaveSavedStoreIndex(kind, list);
            try
            {
                var path = Path.Combine(GetSavedStoreDir(kind), item.storedFile ?? "");
                if (File.Exists(path)) File.Delete(path);
            }
            catch {}
        }

        /// <summary>
        /// Copies the stored file itself to a place the user picks, overwriting any existing
        /// target. The suggested name is the original file name, or the stored one when that is
        /// blank. The dialog starts in Downloads when that folder exists.
        /// </summary>
        private void ExportStoredJsonCopy(string kind, string id)
        {
            try
            {
                var item = FindSavedStoreItem(kind, id);
                if (item == null) return;
                var path = Path.Combine(GetSavedStoreDir(kind), item.storedFile ?? "");
                if (!File.Exists(path)) return;
                using(SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.FileName = string.IsNullOrWhiteSpace(item.fileName) ? item.storedFile : item.fileName;
                    string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    if (Directory.Exists(downloads)) sfd.InitialDirectory = downloads;
                    sfd.Filter = "File JSON (*.json)|*.json|Semua File (*.*)|*.*";
                    if (sfd.ShowDialog(this) == DialogResult.OK)
                    {
                        File.Copy(path, sfd.FileName, true);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// A missing key and a null value both give the fallback. Any other value becomes text
        /// through ToString, so numbers come back in their default format.
        /// </summary>
        private string StrProp(Dictionary<string, object> d, string key, string fallback = "")
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return fallback;
            return d[key].ToString();
        }
    
        private async Task<bool> IngestRawJsonAsync(string rawJson, string suggestedFileName, string preferredKind, string appTitle, string appUrl, string sessionId, bool autoOpenDrawer)
        {
            // Null JSON is passed on as an empty string. Everything else goes unchanged to
            // SaveFlowJsonFromBridgeAsync, whose result says whether the JSON was saved.
            return await SaveFlowJsonFromBridgeAsync(rawJson ?? "", suggestedFileName, preferredKind, appTitle, appUrl, sessionId, autoOpenDrawer);
        }
    
    
    
        /// <summary>
        /// Keeps data:image URLs as they are and refuses http(s) links. A string over 80 characters
        /// with no spaces and no leading &lt; is treated as bare base64 PNG. Anything else gives an
        /// empty string.
        /// </summary>
        private string NormalizeImgDataUrl(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = raw.Trim();
            if (s.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return s;
            // Base64 tanpa prefix juga kita dukung untuk gambar preview/style reference.
            if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "";
            if (s.Length > 80 && !s.Contains(" ") && !s.StartsWith("<")) return "data:image/png;base64," + s;
            return "";
        }
    
        /// <summary>
        /// The steps run in order. Script, style and svg blocks go first so their text never shows.
        /// Then line breaks and closing block tags become newlines, cell ends become ' | ', tags
        /// are stripped, entities are decoded, spaces before a newline are removed, and three or
        /// more newlines collapse to one blank line. For example,
        /// &lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt; gives a, a newline, then b.
        /// </summary>
        private string HtmlToReadableText(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            string s = html;
            s = Regex.Replace(s, "<(script|style|svg)[^>]*>[\\s\\S]*?</\\1>", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<br\\s*/?>|</(p|div|li|tr|h[1-6])>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "</(td|th)>", " | ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<textarea[^>]*>([\\s\\S]*?)</textarea>", "\n$1\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]+>", "");
            s = WebUtility.HtmlDecode(s);
            s = Regex.Replace(s, "[ \\t]+\\r?\\n", "\n");
            s = Regex.Replace(s, "(\\r?\\n){3,}", "\n\n");
            return s.Trim();
        }
    
        /// <summary>
        /// Recursively copies a parsed JSON value, replacing heavy or markup strings. A
        /// dictionary's key is passed down as the hint and stays the same for every item of an
        /// array under it. A string becomes [IMAGE_ASSET_TERLAMPIR] when it is a data:image URL, or
        /// when its key mentions base64, imagePreview, styleReferenceImage or storyboardGrids and
        /// it is longer than 120 characters. Strings containing &lt;div or &lt;p go through
        /// HtmlToReadableText, and an empty result becomes [OUTPUT_KOSONG]. Other types pass
        /// through unchanged.
        /// </summary>
        private object BuildCleanPromptJsonNode(object node, string keyHint = "")
        {
            if (node == null) return null;
            if (node is string)
            {
                string s = (string)node;
                // Data gambar/base64/style reference tidak boleh ikut masuk ke JSON salin dari template.
                if (s.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                    return "[IMAGE_ASSET_TERLAMPIR]";
                bool looksHeavyImageKey = keyHint.IndexOf("base64", StringComparison.OrdinalIgnoreCase) >= 0
                    || keyHint.IndexOf("imagePreview", StringComparison.OrdinalIgnoreCase) >= 0
                    || keyHint.IndexOf("styleReferenceImage", StringComparison.OrdinalIgnoreCase) >= 0
                    || keyHint.IndexOf("storyboardGrids", StringComparison.OrdinalIgnoreCase) >= 0;
                if (looksHeavyImageKey && s.Length > 120)
                    return "[IMAGE_ASSET_TERLAMPIR]";
                // Markup/HTML mentah tidak boleh masuk ke salinan prompt. Paksa jadi teks biasa sesuai logic declutter native.
                if (s.IndexOf("<div", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("<p", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string readable = HtmlToReadableText(s);
                    return string.IsNullOrEmpty(readable) ? "[OUTPUT_KOSONG]" : readable;
                }
                return s;
            }
            if (node is Dictionary<string, object>)
            {
                var src = (Dictionary<string, object>)node;
                var dst = new Dictionary<string, object>();
                foreach (var kv in src)
                {
                    dst[kv.Key] = BuildCleanPromptJsonNode(kv.Value, kv.Key);
                }
                return dst;
            }
            if (node is ArrayList)
            {
                var src = (ArrayList)node;
                var dst = new ArrayList();
                foreach (var item in src) dst.Add(BuildCleanPromptJsonNode(item, keyHint));
                return dst;
            }
            return node;
        }
    
        private async Task PushProjectDetailToDrawerAsync(string id)
        {
            await LoadProjectIntoDrawerPreview(id);
        }
    
        /// <summary>
        /// Copies the stored project file's text as it is on disk. An unknown id, a missing file or
        /// an empty file leaves the clipboard unchanged.
        /// </summary>
        private void CopyProjectRawJsonToClipboard(string id)
        {
            try
            {
                var item = FindSavedStoreItem("project", id);
                if (item == null) return;
                var path = Path.Combine(GetSavedStoreDir("project"), item.storedFile ?? "");
                if (!File.Exists(path)) return;
                string rawJson = File.ReadAllText(path, Encoding.UTF8);
                if (!string.IsNullOrEmpty(rawJson)) Clipboard.SetText(rawJson);
            }
            catch {}
        }
    
        /// <summary>
        /// Accepts a data URL or bare base64: for a data: value with a comma, everything after the
        /// first comma is decoded. Invalid base64 throws instead of returning false, so every
        /// caller wraps this call. In the name, each invalid file-name character becomes an
        /// underscore, and .png is added when there is no dot, so a/b becomes a_b.png.
        /// </summary>
        private static bool TryDecodeProjectAssetBytes(string dataUrl, string fileName, out byte[] bytes, out string safeName)
        {
            bytes = null; safeName = "jarvis_asset.png";
            if (string.IsNullOrWhiteSpace(dataUrl)) return false;
    
            string raw = dataUrl.Trim();
            int ci = raw.IndexOf(',');
            if (raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && ci >= 0)
            {
                raw = raw.Substring(ci + 1);
            }
    
            bytes = Convert.FromBase64String(raw);
            safeName = string.IsNullOrWhiteSpace(fileName) ? "jarvis_asset.png" : fileName.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
            if (!safeName.Contains(".")) safeName += ".png";
            return bytes != null && bytes.Length > 0;
        }
    
        private void CopyProjectAssetImageToClipboard(string dataUrl, string fileName)
        {
            try
            {
                byte[] bytes; string safeName;
                if (!TryDecodeProjectAssetBytes(dataUrl, fileName, out bytes, out safeName)) return;
                // Files go to a JarvisClipboardAssets folder under the temp path, and a file with
                // the same name there is overwritten.
                string tmpDir = Path.Combine(Path.GetTempPath(), "JarvisClipboardAssets");
                Directory.CreateDirectory(tmpDir);
                // File fisik ikut dimasukkan sebagai file drop. Nama tetap dipertahankan agar cocok untuk style preview/style reference Whisk.
                string tmpPath = Path.Combine(tmpDir, safeName);
                File.WriteAllBytes(tmpPath, bytes);
                var dataObject = new DataObject();
                // Both an image and a file drop list go on the clipboard, and copy set to true
                // keeps the data available after the application exits. Bytes that are not an
                // image throw at FromStream, so nothing reaches the clipboard, although the temp
                // file has already been written.
                using(MemoryStream ms = new MemoryStream(bytes))
                using(Image img = Image.FromStream(ms))
                using(Bitmap bmp = new Bitmap(img))
                {
                    dataObject.SetImage(bmp); // image untuk aplikasi biasa
                    var drop = new StringCollection(); drop.Add(tmpPath);
                    dataObject.SetFileDropList(drop); // physical file untuk Whisk/file input
                    Clipboard.SetDataObject(dataObject, true);
                }
            }
            catch {}
        }
    
        /// <summary>
        /// Saves every item that has a decodable dataUrl into one chosen folder. Items that are not
        /// dictionaries or that fail to decode are skipped one at a time without stopping the rest.
        /// </summary>
        private void SaveProjectAssetBatchDialog(ArrayList items)
        {
            if (items == null || items.Count == 0) return;
            try
            {
                using(FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    if (Directory.Exists(downloads)) fbd.SelectedPath = downloads;
                    fbd.Description = "Pilih folder untuk menyimpan " + items.Count + " aset";
                    if (fbd.ShowDialog(this) != DialogResult.OK) return;
                    foreach (object o in items)
                    {
                        var d = o as Dictionary<string, object>;
                        byte[] bytes; string safeName;
                        try
                        {
                            if (d == null || !TryDecodeProjectAssetBytes(StrProp(d, "dataUrl"), StrProp(d, "fileName"), out bytes, out safeName)) continue;
                        }
                        catch { continue; }
                        // A name already in the folder gets a number, so one batch never overwrites itself.
                        string target = Path.Combine(fbd.SelectedPath, safeName);
                        // For example, with x.png and x (2).png already present, the next x.png is
                        // written as x (3).png.
                        for (int n = 2; File.Exists(target); n++)
                            target = Path.Combine(fbd.SelectedPath, Path.GetFileNameWithoutExtension(safeName) + " (" + n + ")" + Path.GetExtension(safeName));
                        File.WriteAllBytes(target, bytes);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Writes the decoded bytes unchanged, whatever name or filter the user picks, so choosing
        /// .jpg for PNG data still saves PNG bytes. The dialog starts in Downloads when that folder
        /// exists.
        /// </summary>
        private void SaveProjectAssetFileDialog(string dataUrl, string fileName)
        {
            try
            {
                byte[] bytes; string safeName;
                if (!TryDecodeProjectAssetBytes(dataUrl, fileName, out bytes, out safeName)) return;
                using(SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.FileName = safeName;
                    string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    if (Directory.Exists(downloads)) sfd.InitialDirectory = downloads;
                    sfd.Filter = "Gambar PNG (*.png)|*.png|Gambar JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|Semua File (*.*)|*.*";
                    if (sfd.ShowDialog(this) == DialogResult.OK)
                    {
                        File.WriteAllBytes(sfd.FileName, bytes);
                    }
                }
            }
            catch {}
        }
    }
}
