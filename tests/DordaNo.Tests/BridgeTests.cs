/*
 * Drives the studio's web-page bridge end to end. Each test opens the main form and then acts as
 * the page or the drawer would: it posts JSON messages, simulates downloads, context menus, frames
 * and drag-drops, and checks three things afterwards: the scripts the form ran back into the page,
 * the drawer or its merge frame, and the files left under the profiles root. The helpers share one
 * pattern. Send serializes a message and pumps the UI, LastCaptured and LastStreamId read the
 * newest matching executed script, and MergeFrame registers the frame that takes video transfers.
 * Every test starts from DrawerTests.OpenStudio, which deletes the saved stores, so file counts
 * such as KeptAvatars start at zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace DordaNo.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// These are the PNG bytes behind DrawerTests.PngDataUrl. Substring(22) drops the
        /// 22-character "data:image/png;base64," prefix before decoding, so kept files can be
        /// compared byte for byte with the data URL the drawer receives.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String(DrawerTests.PngDataUrl.Substring(22));
        /// <summary>
        /// Tests look for Convert.ToBase64String(Video) in the merge frame's scripts, so these
        /// bytes only need to be recognisable there.
        /// </summary>
        private static readonly byte[] Video = System.Text.Encoding.ASCII.GetBytes("....ftypisom video bytes");

        /// <summary>
        /// Callers pass 0 for pumpMs when they send several messages back to back and check only
        /// after the last one, as the blob loop and the chunk pair do.
        /// </summary>
        private static void Send(WebView2 page, object message, int pumpMs = 100)
        {
            // MaxJsonLength is raised because the serializer's default limit throws on long
            // payloads such as base64 chunks.
            page.CoreWebView2.SimulateWebMessage(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(message));
            Ui.PumpFor(pumpMs);
        }

        /// <summary>
        /// Kept gallery images land here as avatar_* files. DrawerTests.ClearStores deletes this
        /// folder before each studio opens.
        /// </summary>
        private static string AvatarDir { get { return Path.Combine(ConfigStore.ProfilesRootDir, "_avatar_assets"); } }

        /// <summary>
        /// Returns an empty array rather than throwing when the folder does not exist yet, so the
        /// Single and Length checks work before the first image is kept.
        /// </summary>
        private static string[] KeptAvatars() { return Directory.Exists(AvatarDir) ? Directory.GetFiles(AvatarDir, "avatar_*") : new string[0]; }

        /// <summary>
        /// Null until the drawer has been handed an image. Every capture adds one script, so the
        /// last one reflects the newest image.
        /// </summary>
        private static string LastCaptured(WebView2 drawer) { return drawer.CoreWebView2.ExecutedScripts.LastOrDefault(js => js.Contains("receiveCapturedImage(")); }

        /// <summary>The drawer's Gabungkan Video iframe, which answers that it takes transfers.</summary>
        private static CoreWebView2Frame MergeFrame(WebView2 drawer)
        {
            CoreWebView2Frame frame = drawer.CoreWebView2.SimulateFrameCreated("gabungkan");
            // Only the probe that starts with "!!" and names __jarvisExternalVideoEnd gets "true".
            // Every other script gets null, so the frame claims to accept transfers while the
            // tests read what was sent to it.
            frame.ScriptHandler = js => js.Contains("__jarvisExternalVideoEnd") && js.StartsWith("!!") ? "true" : null;
            return frame;
        }

        /// <summary>The id of the last video the page was asked to stream back in chunks.</summary>
        private static string LastStreamId(WebView2 page)
        {
            // Stream ids look like vs_ followed by digits inside a var sid= assignment. Taking the
            // last match lets a test tell a new stream request from an earlier one, as the
            // fallback case does by waiting for the id to change.
            return page.CoreWebView2.ExecutedScripts.Select(js => Regex.Match(js, "var sid=\"(vs_\\d+)\"")).Where(m => m.Success).Select(m => m.Groups[1].Value).LastOrDefault();
        }

        private static void DropOn(Control tab, IDataObject data)
        {
            // OnDragDrop is protected, so reflection calls it directly with a Copy effect. This
            // runs the tab's drop handling without a real mouse drag.
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(tab, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
        }

        [Fact]
        public void EveryWorkspaceAndAppPlusViewGetsTheBridgeAndItsFrameList()
        {
            // Three kinds of host are covered: a workspace view, a launched App+ module, and the
            // split window that OpenAppPlusSplitWindow opens for a tool.
            Ui.Run(() =>
            {
                MainForm form = DrawerTests.OpenStudio();
                WebView2 page = Studio.View(form, "flow_1");
                WebView2 module = DrawerTests.LaunchModule(form, "Animasi", "https://app.example/animasi");
                Ui.Call(form, "OpenAppPlusSplitWindow", "Alat", "https://app.example/alat", "flow_1");
                Form split = null;
                // The split window is found by its title containing the tool name. Its single
                // WebView2 must have a core before its document-created scripts can be read.
                Assert.True(Ui.Pump(() => (split = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.Contains("Alat"))) != null
                    && Ui.All(split).OfType<WebView2>().Single().CoreWebView2 != null));
                WebView2 splitView = Ui.All(split).OfType<WebView2>().Single();
                foreach (WebView2 v in new[] { page, module, splitView })
                    Assert.Contains(v.CoreWebView2.DocumentCreatedScripts, js => js.Contains("__jarvisAvatarBridgeInstalled"));

                // _webViewFrames keeps the live frames per core. A created frame must appear in
                // the list, and a destroyed one must leave it.
                var frames = Ui.Get<Dictionary<CoreWebView2, List<CoreWebView2Frame>>>(form, "_webViewFrames");
                CoreWebView2Frame frame = page.CoreWebView2.SimulateFrameCreated("isi");
                Assert.Contains(frame, frames[page.CoreWebView2]);
                frame.SimulateDestroyed();
                Assert.DoesNotContain(frame, frames[page.CoreWebView2]);
            });
        }

        [Fact]
        public void PageMessagesKeepImagesAndVideosForDropsAndTemplateRequestsAreAnswered()
        {
            Ui.Run(() =>
            {
                MainForm form = DrawerTests.OpenStudio();
                WebView2 drawer = DrawerTests.OpenDrawer(form, "_tabAvatar");
                WebView2 page = Studio.View(form, "flow_1");
                using (ImageServer server = new ImageServer(Png))
                {
                    // Starting a drag of a page image stores it under a token. The single key of
                    // _draggedImgsByToken is that token, and dropping "JARVIS_IMG_DROP:" plus the
                    // token on the gallery tab makes the image reach the drawer.
                    Send(page, new { action = "jarvis_start_web_img_url_drag", url = server.Url, pageUrl = "https://flow.google.com/" });
                    string token = Ui.Get<System.Collections.IDictionary>(form, "_draggedImgsByToken").Keys.Cast<string>().Single();
                    DropOn(Ui.Get<VerticalTabButton>(form, "_tabAvatar"), new DataObject(DataFormats.UnicodeText, "JARVIS_IMG_DROP:" + token));
                    Assert.True(Ui.Pump(() => LastCaptured(drawer) != null));
                }
                // These checks run after the using block has disposed the server, so the image had
                // to be fetched and kept during the pump above.
                Assert.Contains(DrawerTests.PngDataUrl, LastCaptured(drawer));
                Assert.Single(KeptAvatars());

                // Twenty-seven different blob URLs are cached with no pause between them, yet only
                // one entry remains in _blobImageCache. The drop request that follows names the
                // last one, blob 26, and is still answered with the PNG.
                for (int i = 0; i < 27; i++) Send(page, new { action = "jarvis_cache_blob_img", src = "blob:https://flow.google.com/" + i, dataUrl = DrawerTests.PngDataUrl }, 0);
                Assert.Equal(1, Ui.Get<Dictionary<string, string>>(form, "_blobImageCache").Count);
                Send(page, new { action = "jarvis_drop_web_img_to_input", url = "blob:https://flow.google.com/26", dropId = "jdrop_1" }, 300);
                // The fill script carries the dropId jdrop_1 back together with the data URL of
                // the cached blob.
                string fill = page.CoreWebView2.ExecutedScripts.Last(js => js.Contains("data-jarvis-drop-id"));
                Assert.Contains("jdrop_1", fill);
                Assert.Contains(DrawerTests.PngDataUrl, fill);

                // The frame is created before the template request, and it must get the same
                // __jarvisBridgeTemplateJsonResult reply as the top page, with an empty
                // templateJson.
                CoreWebView2Frame frame = page.CoreWebView2.SimulateFrameCreated("modul");
                Send(page, new { action = "jarvis_get_template_json", reqId = "r7" }, 200);
                foreach (List<string> scripts in new[] { page.CoreWebView2.ExecutedScripts, frame.ExecutedScripts })
                    Assert.Contains(scripts, js => js.Contains("__jarvisBridgeTemplateJsonResult") && js.Contains("reqId:\"r7\",templateJson:\"\""));

                // A message without an action is ignored without throwing, and the caching
                // messages after it are still handled.
                Send(page, new { ping = "bukan pesan jarvis" });
                Send(page, new { action = "jarvis_cache_ctx_video", url = "https://cdn.example/v.mp4", title = "klip", pageUrl = "https://flow.google.com/" });
                var ctx = Ui.Get<System.Collections.IDictionary>(form, "_ctxVideoByCore");
                Assert.True(ctx.Contains(page.CoreWebView2));
                // An empty url removes this core's entry from _ctxVideoByCore, the reverse of the
                // caching message above.
                Send(page, new { action = "jarvis_cache_ctx_video", url = "" });
                Assert.False(ctx.Contains(page.CoreWebView2));
            });
        }

        [Fact]
        public void JsonImageAndVideoDownloadsLandInTheStoreTheGalleryAndTheMergeDrawer()
        {
            Ui.Run(() =>
            {
                MainForm form = DrawerTests.OpenStudio();
                WebView2 drawer = DrawerTests.OpenDrawer(form, "_tabTools");
                CoreWebView2Frame merge = MergeFrame(drawer);
                WebView2 page = Studio.View(form, "flow_1");

                // A JSON download is taken over: Handled is true and the file is redirected into
                // _saved_projects/_incoming under a dl_ name instead of the temp path the browser
                // chose.
                var json = page.CoreWebView2.SimulateDownloadStarting("https://app.example/proyek_saya.json", "application/json", Path.Combine(Path.GetTempPath(), "proyek_saya.json"));
                Assert.True(json.Handled);
                Assert.Contains(Path.Combine("_saved_projects", "_incoming", "dl_"), json.ResultFilePath);
                // Once the download completes, the scene JSON is filed as a scene under its
                // original file name, and the incoming copy is deleted.
                json.DownloadOperation.SimulateCompleted(System.Text.Encoding.UTF8.GetBytes(DrawerTests.SceneJson));
                Assert.True(Ui.Pump(() => DrawerTests.Index("scene").Count == 1));
                Assert.Equal("proyek_saya.json", DrawerTests.Index("scene")[0].fileName);
                Assert.False(File.Exists(json.ResultFilePath));

                // Image downloads are redirected straight into the avatar folder. The drawer gets
                // them as a data URL, together with the source label the assertion below expects.
                var image = page.CoreWebView2.SimulateDownloadStarting("https://cdn.example/foto.png", "image/png", Path.Combine(Path.GetTempPath(), "foto.png"));
                Assert.StartsWith(Path.Combine(AvatarDir, "avatar_"), image.ResultFilePath);
                image.DownloadOperation.SimulateCompleted(Png);
                Assert.True(Ui.Pump(() => LastCaptured(drawer) != null));
                Assert.Contains(DrawerTests.PngDataUrl, LastCaptured(drawer));
                Assert.Contains("\"Google (Flow)\"", LastCaptured(drawer));

                // Video downloads go to a _video_capture path. On completion their bytes reach the
                // merge frame as base64, and a call to __esaConsumeVideoTransfersNow follows.
                var video = page.CoreWebView2.SimulateDownloadStarting("https://cdn.example/klip.mp4", "video/mp4", Path.Combine(Path.GetTempPath(), "klip.mp4"));
                Assert.Contains("_video_capture", video.ResultFilePath);
                video.DownloadOperation.SimulateCompleted(Video);
                Assert.True(Ui.Pump(() => merge.ExecutedScripts.Any(js => js.Contains(Convert.ToBase64String(Video)))));
                Assert.Contains(merge.ExecutedScripts, js => js.Contains("__esaConsumeVideoTransfersNow"));

                // Downloads of any other type are left alone: Handled stays false and the
                // browser's path is unchanged.
                var other = page.CoreWebView2.SimulateDownloadStarting("https://cdn.example/berkas.zip", "application/zip", Path.Combine(Path.GetTempPath(), "berkas.zip"));
                Assert.False(other.Handled);
                Assert.Equal(Path.Combine(Path.GetTempPath(), "berkas.zip"), other.ResultFilePath);
            });
        }

        [Fact]
        public void ContextMenuItemsSaveTheImageToTheGalleryAndSendTheVideoToTheMergeDrawer()
        {
            Ui.Run(() =>
            {
                MainForm form = DrawerTests.OpenStudio();
                WebView2 drawer = DrawerTests.OpenDrawer(form, "_tabTools");
                CoreWebView2Frame merge = MergeFrame(drawer);
                WebView2 page = Studio.View(form, "flow_1");

                // The gallery item is inserted ahead of the page's own items, and Handled stays
                // false, so the native menu still appears with the extra entry on top.
                var imageMenu = page.CoreWebView2.SimulateContextMenuRequested(CoreWebView2ContextMenuTargetKind.Image, DrawerTests.PngDataUrl, null, null, new[] { "copy", "saveImageAs" });
                Assert.False(imageMenu.Handled);
                Assert.Equal(new[] { "Simpan Gambar ke GALERI", "copy", "saveImageAs" }, imageMenu.MenuItems.Select(i => i.Label));
                imageMenu.MenuItems[0].SimulateSelected();
                Assert.True(Ui.Pump(() => LastCaptured(drawer) != null));
                // Selecting the item keeps exactly one file, and its bytes equal the PNG decoded
                // from the data URL.
                Assert.Equal(Png, File.ReadAllBytes(KeptAvatars().Single()));

                using (ImageServer server = new ImageServer(Video))
                {
                    // Caching a context video makes the page menu offer a single send item.
                    // Selecting it asks the page to stream the video back under a new sid.
                    Send(page, new { action = "jarvis_cache_ctx_video", url = server.Url, title = "Klip Flow", pageUrl = "https://flow.google.com/" });
                    var videoMenu = page.CoreWebView2.SimulateContextMenuRequested(CoreWebView2ContextMenuTargetKind.Page);
                    Assert.Equal("Kirim Video ke Gabungkan Video", videoMenu.MenuItems.Single().Label);
                    videoMenu.MenuItems[0].SimulateSelected();
                    string sid = null;
                    Assert.True(Ui.Pump(() => (sid = LastStreamId(page)) != null));
                    // After the page reports an error for that sid, the video still reaches the
                    // merge frame while the local server is up. Its name is taken from the title
                    // with the space turned into an underscore, Klip_Flow_.
                    Send(page, new { action = "jarvis_vid_err", sid = sid, err = "diblokir halaman" });
                    Assert.True(Ui.Pump(() => merge.ExecutedScripts.Any(js => js.Contains(Convert.ToBase64String(Video)))));
                }
                Assert.Contains(merge.ExecutedScripts, js => js.Contains("Klip_Flow_"));
            });
        }

        [Fact]
        public void PopupsOfAnAppPlusToolOpenInAppPlusHere()
        {
            Ui.Run(() =>
            {
                MainForm form = DrawerTests.OpenStudio();
                WebView2 module = DrawerTests.LaunchModule(form, "Animasi", "https://app.example/animasi");
                // A popup from a module is handled in place rather than in a new window: the URL
                // opens in _internalWebView, which becomes visible, and _showingInternalPage is
                // set.
                var args = module.CoreWebView2.SimulateNewWindowRequested("https://help.example/panduan");
                Assert.True(args.Handled);
                WebView2 inner = null;
                Assert.True(Ui.Pump(() => (inner = Ui.Get<WebView2>(form, "_internalWebView")) != null && inner.CoreWebView2 != null && inner.CoreWebView2.Source == "https://help.example/panduan"));
                Assert.True(inner.Visible);
                Assert.True(Ui.Get<bool>(form, "_showingInternalPage"));
            });
        }

        [Fact]
        public void GalleryTakesDroppedFilesHtmlLinksAndBitmapsAndKeepsEachFile()
        {
            Ui.Run(() =>
            {
                MainForm form = DrawerTests.OpenStudio();
                WebView2 drawer = DrawerTests.OpenDrawer(form, "_tabAvatar");
                VerticalTabButton gallery = Ui.Get<VerticalTabButton>(form, "_tabAvatar");
                string file = Path.Combine(TestEnv.TempDir(), "wajah.png");
                File.WriteAllBytes(file, Png);

                // Four drop formats are tried in turn, and each must add exactly one avatar file:
                // a file path, HTML whose img has a data URL, a text URL served locally, and a
                // bitmap.
                DropOn(gallery, new DataObject(DataFormats.FileDrop, new[] { file }));
                Assert.True(Ui.Pump(() => KeptAvatars().Length == 1 && LastCaptured(drawer) != null));
                Assert.Contains("wajah.png", LastCaptured(drawer));

                DataObject html = new DataObject();
                // The image sits inside other markup with another attribute before src, so the src
                // has to be found within the HTML rather than read from a fixed position.
                html.SetData(DataFormats.Html, "<div><img alt='x' src=\"" + DrawerTests.PngDataUrl + "\"></div>");
                DropOn(gallery, html);
                Assert.True(Ui.Pump(() => KeptAvatars().Length == 2));

                using (ImageServer server = new ImageServer(Png))
                {
                    DropOn(gallery, new DataObject(DataFormats.UnicodeText, server.Url));
                    Assert.True(Ui.Pump(() => KeptAvatars().Length == 3));
                }

                using (Bitmap bmp = new Bitmap(3, 2))
                {
                    // The bitmap is disposed when this using block ends, so the kept copy must
                    // already hold its pixels.
                    DropOn(gallery, new DataObject(DataFormats.Bitmap, bmp));
                }
                Assert.True(Ui.Pump(() => KeptAvatars().Length == 4));
                // The last file by name is the bitmap's copy, and it keeps the 3x2 size.
                using (Image kept = Image.FromFile(KeptAvatars().OrderBy(f => f).Last())) Assert.Equal(new Size(3, 2), kept.Size);
                // All four drops reach the drawer as data URLs, so exactly four
                // receiveCapturedImage scripts start with data:image/.
                Assert.Equal(4, drawer.CoreWebView2.ExecutedScripts.Count(js => js.Contains("receiveCapturedImage(\"data:image/")));
            });
        }

        [Fact]
        public void VideosReachTheMergeFrameFromATabDropAndAFlowDragTokenAndFailWhenNoFrameAnswers()
        {
            Ui.Run(() =>
            {
                MainForm form = DrawerTests.OpenStudio();
                WebView2 drawer = DrawerTests.OpenDrawer(form, "_tabTools");
                CoreWebView2Frame merge = MergeFrame(drawer);
                WebView2 page = Studio.View(form, "flow_1");

                string file = Path.Combine(TestEnv.TempDir(), "rekaman.webm");
                File.WriteAllBytes(file, Video);
                // A video file dropped on the tools tab reaches the merge frame with its file name
                // and the video/webm type.
                DropOn(Ui.Get<VerticalTabButton>(form, "_tabTools"), new DataObject(DataFormats.FileDrop, new[] { file }));
                Assert.True(Ui.Pump(() => merge.ExecutedScripts.Any(js => js.Contains("rekaman.webm") && js.Contains("video/webm"))));

                page.CoreWebView2.CookieManager.AddOrUpdateCookie("SID", "abc", "flow.google.com", "/");
                Send(page, new { action = "jarvis_start_web_video_drag", url = "https://flow.google.com/video/1", title = "Hasil Flow", pageUrl = "https://flow.google.com/p" });
                // The drag leaves its token in _lastDraggedVideoToken. Resolving the drop with
                // that token and an empty url makes the page fetch the original URL and stream it
                // back.
                string token = Ui.Get<string>(form, "_lastDraggedVideoToken");
                DrawerTests.Post(drawer, new { action = "resolve_flow_video_drop", token = token, url = "" }, 50);
                string sid = null;
                Assert.True(Ui.Pump(() => (sid = LastStreamId(page)) != null));
                Assert.Contains(page.CoreWebView2.ExecutedScripts, js => js.Contains("fetch(\"https://flow.google.com/video/1\""));
                string b64 = Convert.ToBase64String(Video);
                // The chunks arrive out of order: idx 1 first, holding the base64 after character
                // 10, then idx 0 with the first 10 characters. The merge frame must still receive
                // the whole string, so the pieces are joined by idx rather than by arrival.
                Send(page, new { action = "jarvis_vid_chunk", sid = sid, idx = 1, total = 2, mime = "video/mp4", chunk = b64.Substring(10) }, 0);
                Send(page, new { action = "jarvis_vid_chunk", sid = sid, idx = 0, total = 2, mime = "video/mp4", chunk = b64.Substring(0, 10) });
                Assert.True(Ui.Pump(() => merge.ExecutedScripts.Any(js => js.Contains("Hasil_Flow_") && js.Contains(b64))));

                // With the merge frame destroyed, no frame answers the probe, and the next
                // transfer must end in the log line checked below.
                merge.SimulateDestroyed();
                string log = Path.Combine(ConfigStore.BaseDataDir, "studio.log");
                // The cookie is set for the local server's host, and the server must see exactly
                // SID=halaman on the fallback fetch, not the cookie of the other host.
                page.CoreWebView2.CookieManager.AddOrUpdateCookie("SID", "halaman", "127.0.0.1", "/");
                using (ImageServer server = new ImageServer(Video))
                {
                    DrawerTests.Post(drawer, new { action = "resolve_flow_video_drop", token = "", url = server.Url }, 50);
                    string first = sid;
                    // The stream id must differ from the first one before the error is reported
                    // for it.
                    Assert.True(Ui.Pump(() => (sid = LastStreamId(page)) != first));
                    Send(page, new { action = "jarvis_vid_err", sid = sid, err = "tanpa izin" });
                    Assert.True(Ui.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("[Flow Video Transfer] Kirim URL fallback: Iframe Gabungkan Video tidak ditemukan."), 15000));
                    Assert.Equal("SID=halaman", server.LastCookie);
                }
            });
        }

        [Fact]
        public void NativePickMessagesAnswerThePageAndSceneCreateStoresTheScene()
        {
            Ui.Run(() =>
            {
                MainForm form = DrawerTests.OpenStudio();
                WebView2 page = Studio.View(form, "flow_1");
                var ser = new JavaScriptSerializer();
                string dir = TestEnv.TempDir();
                string img = Path.Combine(dir, "pilih.png");
                string json = Path.Combine(dir, "pilih.json");
                File.WriteAllBytes(img, Png);
                File.WriteAllText(json, "{\"isi\":true}");

                // PickFile answers the open dialog with the given path while the pick message is
                // handled.
                using (Ui.OnDialogs(DrawerTests.PickFile(img)))
                {
                    page.CoreWebView2.SimulateWebMessageJson(ser.Serialize(new { type = "NATIVE_FILE_PICK", callbackId = "cb1" }));
                    Ui.PumpFor(200);
                }
                string reply = page.CoreWebView2.ExecutedScripts.Last(js => js.Contains("jarvisNativeReceive(\"filePick\""));
                Assert.Contains("cb1", reply);
                // Thirty base64 characters right after the data-URL prefix are compared, enough to
                // show that the file's bytes are in the reply to cb1.
                Assert.Contains(DrawerTests.PngDataUrl.Substring(22, 30), reply);

                using (Ui.OnDialogs(DrawerTests.PickFile(json)))
                {
                    page.CoreWebView2.SimulateWebMessageJson(ser.Serialize(new { type = "NATIVE_JSON_PICK", callbackId = "cb2" }));
                    Ui.PumpFor(200);
                }
                Assert.Contains(page.CoreWebView2.ExecutedScripts, js => js.Contains("jarvisNativeReceive(\"jsonPick\"") && js.Contains("cb2") && js.Contains("isi"));

                // autoOpenDrawer is false, so the scene is stored without opening the drawer. The
                // reply embeds its JSON as an escaped string, which is why the match looks for
                // \"ok\":true with escaped quotes.
                page.CoreWebView2.SimulateWebMessageJson(ser.Serialize(new { type = "NATIVE_SCENE_CREATE", json = DrawerTests.SceneJson, callbackId = "cb3", autoOpenDrawer = false }));
                Assert.True(Ui.Pump(() => DrawerTests.Index("scene").Count == 1));
                Assert.True(Ui.Pump(() => page.CoreWebView2.ExecutedScripts.Any(js => js.Contains("jarvisNativeReceive(\"sceneCreate\"") && js.Contains("cb3") && js.Contains("\\\"ok\\\":true"))));
            });
        }
    }
}
