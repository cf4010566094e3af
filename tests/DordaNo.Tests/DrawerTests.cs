/*
 * Tests the right drawer's message handling and also supplies helpers the bridge tests share.
 * OpenStudio wipes the saved stores and opens the main form, OpenDrawer clicks a tab and returns
 * the drawer view once _drawerReady is set, and Post sends a JSON action as the drawer page would.
 * Index and StoredText read back what the form wrote under the profiles root. Each test posts
 * actions, then checks the scripts sent back to the drawer, the index.json files, the clipboard
 * and the files on disk. The JSON constants are a menu-based project, an items-based project and a
 * scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace DordaNo.Tests
{
    public class DrawerTests
    {
        /// <summary>
        /// A menu-based project: its topicDetail becomes the saved title, and its first generated
        /// scene is what the prompt-edit test rewrites.
        /// </summary>
        public const string ProjectJson = "{\"kind\":\"jarvis_project\",\"app\":\"JARVIS_ANIMASI_STUDIO\",\"appMenu\":\"detailing\",\"scope\":\"menu\",\"menus\":{\"detailing\":{\"topicDetail\":\"Sepatu lari ringan\",\"generatedScenes\":[{\"title\":\"Scene #1\",\"prompt\":\"lama\"}]}}}";
        /// <summary>
        /// An items-based project. Its product-info-input field becomes the title Tas kulit, and
        /// its first production item holds the prompt the edit test changes.
        /// </summary>
        public const string ItemsProjectJson = "{\"kind\":\"jarvis_project\",\"mode\":\"pov\",\"includeOutput\":true,\"fields\":{\"product-info-input\":\"Tas kulit\"},\"productionItems\":[{\"videoPrompt\":\"lama\"}]}";
        /// <summary>
        /// A scene file with two scenes, so its saved entry reports sceneCount 2, and its title
        /// comes from project.title.
        /// </summary>
        public const string SceneJson = "{\"format\":\"jarvis_scene\",\"project\":{\"title\":\"Scene Pantai\",\"ratio\":\"16:9\"},\"source\":{\"mode\":\"pov\"},\"scenes\":[{\"n\":1},{\"n\":2}]}";

        public static WebView2 OpenDrawer(MainForm form, string tab = "_tabProject")
        {
            Ui.Click(Ui.Get<VerticalTabButton>(form, tab));
            // _drawerReady must be true before the view is used, so scripts the tab sends are not
            // lost.
            Assert.True(Ui.Pump(() => Ui.Get<bool>(form, "_drawerReady")));
            Ui.PumpFor(50);
            return Ui.Get<WebView2>(form, "_drawerWebView");
        }

        public static void Post(WebView2 drawer, object payload, int pumpMs = 150)
        {
            drawer.CoreWebView2.SimulateWebMessage(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(payload));
            Ui.PumpFor(pumpMs);
        }

        public static List<SavedStoreItem> Index(string kind)
        {
            // Scene items live under _saved_scenes and every other kind under _saved_projects. A
            // missing index gives an empty list, so counts can be checked before the first save.
            string path = Path.Combine(ConfigStore.ProfilesRootDir, kind == "scene" ? "_saved_scenes" : "_saved_projects", "index.json");
            return File.Exists(path) ? new JavaScriptSerializer().Deserialize<List<SavedStoreItem>>(File.ReadAllText(path)) : new List<SavedStoreItem>();
        }

        public static string StoredText(string kind, SavedStoreItem item)
        {
            // storedFile is relative to the same kind folder that Index reads.
            return File.ReadAllText(Path.Combine(ConfigStore.ProfilesRootDir, kind == "scene" ? "_saved_scenes" : "_saved_projects", item.storedFile));
        }

        public static void ClearStores()
        {
            // Runs before every studio opens, so file counts start at zero. The recursive delete
            // also removes nested folders such as drag_cache.
            foreach (string d in new[] { "_saved_scenes", "_saved_projects", "_avatar_assets" })
            {
                string dir = Path.Combine(ConfigStore.ProfilesRootDir, d);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        public static MainForm OpenStudio(Action<AppConfig> adjust = null)
        {
            ClearStores();
            // Callers may pass adjust to change the config before the form opens.
            return Studio.Open(adjust, show: true);
        }

        private static string Last(WebView2 drawer, string marker)
        {
            // Null when the drawer never received a script with the marker. Tests rely on this to
            // assert that a reply did or did not arrive.
            return drawer.CoreWebView2.ExecutedScripts.LastOrDefault(s => s.Contains(marker));
        }

        [Fact]
        public void TabsOpenAndCloseTheDrawerAndTheApiKeyCountFollowsThePool()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                Panel right = Ui.Get<Panel>(form, "_rightDrawer");
                WebView2 drawer = OpenDrawer(form, "_tabProject");
                Assert.True(right.Visible);
                // Without its HTML file the drawer shows a not-found page, yet the setTab and
                // receiveSavedStores scripts are still sent to it.
                Assert.Contains("right-drawer.html tidak ditemukan", drawer.CoreWebView2.NavigatedHtml);
                Assert.NotNull(Last(drawer, "setTab('PROJECT')"));
                Assert.NotNull(Last(drawer, "receiveSavedStores"));
                Assert.True(Ui.Get<VerticalTabButton>(form, "_tabProject").IsActive);

                // Clicking the active tab again hides the drawer, and so does the close button.
                // Choosing _tabAiStudio also leaves it hidden.
                Ui.Click(Ui.Get<VerticalTabButton>(form, "_tabProject"));
                Assert.False(right.Visible);
                Ui.Click(Ui.Get<VerticalTabButton>(form, "_tabAvatar"));
                Ui.PumpFor(50);
                Assert.True(right.Visible);
                Assert.NotNull(Last(drawer, "setTab('AVATAR')"));
                Ui.Click(Ui.Get<RoundedButton>(form, "_btnCloseDrawer"));
                Assert.False(right.Visible);
                Ui.Click(Ui.Get<VerticalTabButton>(form, "_tabTools"));
                Ui.PumpFor(50);
                Assert.NotNull(Last(drawer, "setTab('TOOLS')"));
                Ui.Click(Ui.Get<VerticalTabButton>(form, "_tabAiStudio"));
                Assert.False(right.Visible);

                // The config reload that the earlier saves started is done before the pool opens.
                Ui.PumpFor(400);
                // Counts the keys already present, skipping empty ones and the Auto-Link Flow
                // entry. After one key is added, the drawer must be told keys + 1.
                int keys = Studio.Cfg(form).ApiKeys.Count(k => !string.IsNullOrEmpty(k.Key) && k.Key != "Auto-Link Flow");
                // The three handlers cover, in order, the pool window (add, then close), the email
                // prompt and the key prompt.
                using (Ui.OnDialogs(
                    f => f.BeginInvoke(new Action(() =>
                    {
                        Ui.Click(Ui.All(f).OfType<Button>().First(b => b.Text == "+ Tambah API Key"));
                        Ui.Click(Ui.All(f).OfType<Button>().First(b => b.Text == "Tutup"));
                    })),
                    Ui.Fill("OK", "kunci@gmail.com"),
                    Ui.Fill("OK", "AIzaSyTESTKEY0000000000000000000000000")))
                {
                    Post(drawer, new { action = "open_api_key_pool" }, 400);
                    Assert.True(Ui.Pump(() => Last(drawer, "setApiKeyStatus(" + (keys + 1) + ")") != null));
                }
                // The new key must also reach the saved config on disk, not only the status shown
                // in the drawer.
                Assert.Contains(Studio.Saved().ApiKeys, k => k.Email == "kunci@gmail.com");
            });
        }

        /// <summary>Answers Mono's file dialog: types the path into its file name box and accepts.</summary>
        public static Action<Form> PickFile(string path)
        {
            return f =>
            {
                // The editable DropDown combo is the file name box. Button labels are matched with
                // & removed because mnemonic markers are part of Text.
                ComboBox name = Ui.All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = path;
                Ui.Click(Ui.All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save"));
            };
        }

        [Fact]
        public void SavedListsSceneDetailAndProjectPreviewReachTheDrawer()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                // Each import adds one index entry per kind, and the entries' ids feed the detail
                // requests below.
                Post(drawer, new { action = "import_json_text", json = ProjectJson, fileName = "sepatu.json", kind = "project" });
                Post(drawer, new { action = "import_json_text", json = SceneJson, fileName = "pantai.json", kind = "scene" });
                SavedStoreItem project = Index("project").Single();
                SavedStoreItem scene = Index("scene").Single();

                Post(drawer, new { action = "get_saved_stores" });
                string list = Last(drawer, "receiveSavedStores(");
                Assert.Contains("Sepatu lari ringan", list);
                Assert.Contains("Scene Pantai", list);

                Post(drawer, new { action = "get_scene_detail", id = scene.id });
                string detail = Last(drawer, "receiveSceneDetail(");
                // The detail reply carries the stored scene JSON, so its ratio and scenes array
                // appear verbatim.
                Assert.Contains("\"ratio\":\"16:9\"", detail);
                Assert.Contains("\"scenes\":[{\"n\":1},{\"n\":2}]", detail);

                Post(drawer, new { action = "get_project_detail", id = project.id });
                Assert.Contains("Sepatu lari ringan", Last(drawer, "receiveProjectDetail("));
            });
        }

        [Fact]
        public void ProjectAndSceneJsonIsStoredFromModulesTextFilesAndTabDropsAndOtherJsonIsRefused()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                WebView2 page = Studio.View(form, "flow_1");
                var ser = new JavaScriptSerializer();
                // Three native message types arrive from a page: a module's project send, a scene
                // send, and JSON meant for the merge drawer. The items project is stored as a
                // project too, and it comes first because the index lists newest first.
                page.CoreWebView2.SimulateWebMessageJson(ser.Serialize(new { type = "NATIVE_PROJECT_SEND", json = ProjectJson, name = "modul.json", appTitle = "Animasi", appUrl = "https://app.example/animasi", sessionId = "flow_1" }));
                page.CoreWebView2.SimulateWebMessageJson(ser.Serialize(new { type = "NATIVE_SCENE_SEND", text = SceneJson, autoOpenDrawer = false }));
                page.CoreWebView2.SimulateWebMessageJson(ser.Serialize(new { type = "NATIVE_JSON_TO_GABUNGKAN_DRAWER", json = ItemsProjectJson }));
                Ui.PumpFor(200);
                Assert.Equal(new[] { "Tas kulit", "Sepatu lari ringan" }, Index("project").Select(i => i.title));
                // The sending module's appUrl is kept on its entry.
                Assert.Equal("https://app.example/animasi", Index("project")[1].appUrl);
                Assert.Equal(2, Index("scene").Single().sceneCount);

                // Valid JSON that is neither a project nor a scene is refused, and so is broken
                // JSON, so the count stays at 2.
                Post(drawer, new { action = "import_json_text", json = "{\"hello\":\"dunia\"}", kind = "project" });
                Post(drawer, new { action = "import_json_text", json = "{bukan json", kind = "project" });
                Assert.Equal(2, Index("project").Count);

                string dir = TestEnv.TempDir();
                string good = Path.Combine(dir, "dari_file.json");
                string other = Path.Combine(dir, "lain.json");
                File.WriteAllText(good, SceneJson);
                File.WriteAllText(other, "{\"a\":1}");
                using (Ui.OnDialogs(PickFile(good)))
                {
                    Post(drawer, new { action = "import_json_dialog", kind = "scene" }, 300);
                }
                // A scene picked through the dialog is stored under the picked file name.
                Assert.Equal("dari_file.json", Index("scene")[0].fileName);
                using (DialogWatch watch = Ui.OnDialogs(PickFile(other), Ui.Answer(DialogResult.OK)))
                {
                    Post(drawer, new { action = "import_json_dialog", kind = "scene" }, 300);
                    // A file that is not a project or scene brings up a message box, and its text
                    // is the second one seen.
                    Assert.Contains("bukan format Project / Scene", watch.Texts[1]);
                }

                string dropped = Path.Combine(dir, "jatuh.json");
                File.WriteAllText(dropped, ProjectJson);
                VerticalTabButton tab = Ui.Get<VerticalTabButton>(form, "_tabProject");
                // A project file dropped on the project tab is imported and lands first in the
                // index, and the drawer gets a confirmation naming the title.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(tab, new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { dropped }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                Assert.True(Ui.Pump(() => Index("project").Count == 3));
                Assert.Equal("jatuh.json", Index("project")[0].fileName);
                Assert.NotNull(Last(drawer, "Tersimpan ke PROJECT: Sepatu lari ringan"));
            });
        }

        [Fact]
        public void RenameDeleteAndDownloadACopyOfASavedItem()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                Post(drawer, new { action = "import_json_text", json = ProjectJson, kind = "project" });
                Post(drawer, new { action = "import_json_text", json = SceneJson, kind = "scene" });
                SavedStoreItem project = Index("project").Single();
                SavedStoreItem scene = Index("scene").Single();

                // Surrounding spaces are trimmed on rename, and the drawer gets a refreshed list.
                Post(drawer, new { action = "rename_saved_item", kind = "project", id = project.id, title = "  Sepatu Edisi Baru " });
                Assert.Equal("Sepatu Edisi Baru", Index("project").Single().title);
                Assert.Contains("Sepatu Edisi Baru", Last(drawer, "receiveSavedStores("));

                string target = Path.Combine(TestEnv.TempDir(), "salinan.json");
                using (Ui.OnDialogs(PickFile(target)))
                {
                    Post(drawer, new { action = "download_json_copy", kind = "scene", id = scene.id }, 300);
                }
                // The copy written to the picked path is the stored text, unchanged.
                Assert.Equal(SceneJson, File.ReadAllText(target));

                string stored = Path.Combine(ConfigStore.ProfilesRootDir, "_saved_scenes", scene.storedFile);
                // Deleting removes the index entry and the stored file, and the drawer's refreshed
                // list drops the scene.
                Post(drawer, new { action = "delete_saved_item", kind = "scene", id = scene.id });
                Assert.Empty(Index("scene"));
                Assert.False(File.Exists(stored));
                Assert.DoesNotContain("Scene Pantai", Last(drawer, "receiveSavedStores("));
            });
        }

        [Fact]
        public void SceneVideoPromptEditsLandInTheStoredProjectForEachEditType()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                Post(drawer, new { action = "import_json_text", json = ProjectJson, kind = "project" });
                Post(drawer, new { action = "import_json_text", json = ItemsProjectJson, kind = "project" });
                SavedStoreItem animasi = Index("project").First(i => i.title == "Sepatu lari ringan");
                SavedStoreItem items = Index("project").First(i => i.title == "Tas kulit");

                // generatedScene rewrites prompt and sets editedVideoPrompt on the named menu's
                // scene. outputScene with an empty sceneKey stores itemIndex 2 under Scene #3, so
                // the label is one-based. productionItem sets videoPrompt and marks promptEdited.
                Post(drawer, new { action = "update_project_scene_prompt", id = animasi.id, editType = "generatedScene", menuKey = "detailing", itemIndex = 0, videoPrompt = "baru scene" });
                Post(drawer, new { action = "update_project_scene_prompt", id = animasi.id, editType = "outputScene", sceneKey = "", itemIndex = 2, videoPrompt = "output tiga" });
                Post(drawer, new { action = "update_project_scene_prompt", id = items.id, editType = "productionItem", itemIndex = 0, videoPrompt = "baru item" });

                var ser = new JavaScriptSerializer();
                var a = (Dictionary<string, object>)ser.DeserializeObject(StoredText("project", Index("project").First(i => i.id == animasi.id)));
                var scene = (Dictionary<string, object>)((object[])((Dictionary<string, object>)((Dictionary<string, object>)a["menus"])["detailing"])["generatedScenes"])[0];
                Assert.Equal("baru scene", scene["prompt"]);
                Assert.Equal("baru scene", scene["editedVideoPrompt"]);
                Assert.Equal("output tiga", ((Dictionary<string, object>)a["editedScenePrompts"])["Scene #3"]);
                var b = (Dictionary<string, object>)ser.DeserializeObject(StoredText("project", Index("project").First(i => i.id == items.id)));
                var item = (Dictionary<string, object>)((object[])b["productionItems"])[0];
                Assert.Equal("baru item", item["videoPrompt"]);
                Assert.Equal(true, item["promptEdited"]);
                Assert.NotNull(Last(drawer, "Editan Prompt Scene tersimpan ke Project!"));
            });
        }

        [Fact]
        public void DragOutsPrepareTheirFilesAndResetTheDrawersDraggingState()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                Post(drawer, new { action = "import_json_text", json = SceneJson, fileName = "pantai (1).json", kind = "scene" });
                Post(drawer, new { action = "start_stored_file_drag", kind = "scene", id = Index("scene").Single().id });
                // The cached name replaces the space and parentheses of pantai (1).json with
                // underscores, giving pantai__1_.json, and the content is the stored scene text.
                string cached = Path.Combine(ConfigStore.ProfilesRootDir, "_avatar_assets", "drag_cache", "pantai__1_.json");
                Assert.Equal(SceneJson, File.ReadAllText(cached));
                // Each drag-out ends with exactly one setDraggingOut(false) script, so the count
                // rises by one per drag, for stored files and plain text alike.
                int resets = drawer.CoreWebView2.ExecutedScripts.Count(js => js.Contains("setDraggingOut(false)"));
                Assert.Equal(1, resets);
                Post(drawer, new { action = "start_text_drag", text = "prompt teks" });
                Assert.Equal(2, drawer.CoreWebView2.ExecutedScripts.Count(js => js.Contains("setDraggingOut(false)")));
            });
        }

        /// <summary>
        /// Shared with the bridge tests. Files and captured scripts are compared against this data
        /// URL or against its bytes decoded after the 22-character prefix.
        /// </summary>
        public const string PngDataUrl = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

        [Fact]
        public void CopyAndSaveActionsFillTheClipboardAndWriteTheFiles()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                Post(drawer, new { action = "copy_text", text = "teks prompt" });
                Assert.Equal("teks prompt", Clipboard.GetText());

                Post(drawer, new { action = "import_json_text", json = ProjectJson, kind = "project" });
                Post(drawer, new { action = "copy_project_raw_json", id = Index("project").Single().id });
                Assert.Equal(ProjectJson, Clipboard.GetText());

                // The slash in the file name becomes an underscore, and .png is added, under the
                // JarvisClipboardAssets temp folder.
                Post(drawer, new { action = "copy_project_asset_image", dataUrl = PngDataUrl, fileName = "karakter/utama" });
                string copied = Path.Combine(Path.GetTempPath(), "JarvisClipboardAssets", "karakter_utama.png");
                Assert.Equal(Convert.FromBase64String(PngDataUrl.Substring(22)), File.ReadAllBytes(copied));

                string one = Path.Combine(TestEnv.TempDir(), "aset.png");
                using (Ui.OnDialogs(PickFile(one)))
                {
                    Post(drawer, new { action = "save_asset_file", dataUrl = PngDataUrl, fileName = "aset.png" }, 300);
                }
                Assert.True(File.Exists(one));

                // The batch saves into the user's Downloads folder. The grid.png written first
                // must stay untouched, so the new one arrives as grid (2).png, and the name
                // without an extension gets .png.
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(downloads);
                File.WriteAllBytes(Path.Combine(downloads, "grid.png"), new byte[] { 1 });
                // The one dialog the batch shows is confirmed with OK.
                using (Ui.OnDialogs(f => Ui.Click(Ui.All(f).OfType<Button>().First(b => b.Text.Replace("&", "") == "OK"))))
                {
                    Post(drawer, new { action = "save_asset_batch", items = new object[] { new { dataUrl = PngDataUrl, fileName = "grid.png" }, new { dataUrl = PngDataUrl, fileName = "lokasi" } } }, 300);
                }
                Assert.True(File.Exists(Path.Combine(downloads, "grid (2).png")));
                Assert.True(File.Exists(Path.Combine(downloads, "lokasi.png")));
                Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(downloads, "grid.png")));
            });
        }

        /// <summary>An App+ module page that has the project bridge, in the given mode.</summary>
        public static void PlayModule(WebView2 view, string mode)
        {
            // getMode() gets the mode as a JSON string. The bridge probes and importJsonText get
            // true, and every other script gets null.
            view.CoreWebView2.ScriptHandler = js =>
                js.Contains("getMode()") ? "\"" + mode + "\"" :
                js.Contains("importJsonText") || js.Contains("return !!(window.__jarvisProjectBridge") || js.StartsWith("!!(window.__jarvisProjectBridge") ? "true" : null;
        }

        public static WebView2 LaunchModule(MainForm form, string title, string url)
        {
            // LaunchCanvasHereAsync returns a Task, which must complete before the view of the
            // now-active profile, the new module's, is taken.
            System.Threading.Tasks.Task t = (System.Threading.Tasks.Task)Ui.Call(form, "LaunchCanvasHereAsync", "app", title, url, "flow_1");
            Assert.True(Ui.Pump(() => t.IsCompleted));
            return Studio.View(form, Ui.Get<string>(form, "_activeProfileId"));
        }

        [Fact]
        public void ModuleSaveAndClearReachTheOpenModuleOrSayNoneIsOpen()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                Studio.View(form, "flow_1");
                // With only a workspace open, save and clear both report that no App+ module is
                // open.
                Post(drawer, new { action = "trigger_module_save", scope = "menu" });
                Assert.NotNull(Last(drawer, "Buka dulu modul App+"));
                Post(drawer, new { action = "trigger_module_clear" });
                Assert.NotNull(Last(drawer, "Tidak ada modul App+ aktif"));

                WebView2 module = LaunchModule(form, "Animasi", "https://app.example/animasi");
                PlayModule(module, "animasi:detailing");
                // scope all passes includeOutput to saveAll, and scope menu leads to saveProject
                // on the bridge.
                Post(drawer, new { action = "trigger_module_save", scope = "all", includeOutput = false });
                Assert.Contains(module.CoreWebView2.ExecutedScripts, js => js.Contains("__jarvisProjectBridge.saveAll(false)"));
                Post(drawer, new { action = "trigger_module_save", scope = "menu", includeOutput = "false" });
                Assert.Contains(module.CoreWebView2.ExecutedScripts, js => js.Contains("__jarvisProjectBridge.saveProject(true)"));
                // Clearing calls clearForm on the module and confirms it in the drawer.
                Post(drawer, new { action = "trigger_module_clear" });
                Assert.Contains(module.CoreWebView2.ExecutedScripts, js => js.Contains("clearForm(true)"));
                Assert.NotNull(Last(drawer, "Form modul dibersihkan."));
            });
        }

        [Fact]
        public void SavedProjectOpensInTheMatchingModuleOrLaunchesItOrFallsBackToTheClipboard()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                Post(drawer, new { action = "import_json_text", json = ProjectJson, kind = "project" });
                string id = Index("project").Single().id;

                // With no matching tool configured, opening the project copies its JSON to the
                // clipboard and says so in a message box.
                using (DialogWatch watch = Ui.OnDialogs(Ui.Answer(DialogResult.OK)))
                {
                    Post(drawer, new { action = "open_saved_project", id = id }, 300);
                    Assert.Contains("JSON sudah disalin ke Clipboard", watch.SeenText);
                }
                Assert.Equal(ProjectJson, Clipboard.GetText());

                // Once this App+ tool exists, the same request launches it at its URL instead of
                // falling back to the clipboard.
                Studio.Cfg(form).AppPlusTools.Add(new AppPlusToolItem { Id = "t1", Title = "Animasi Detailing Produk", Url = "https://app.example/animasi-detailing" });
                Post(drawer, new { action = "open_saved_project", id = id }, 50);
                WebView2 launched = Studio.View(form, Ui.Get<string>(form, "_activeProfileId"));
                Assert.Equal("https://app.example/animasi-detailing", launched.CoreWebView2.Source);
                // The module's import input sits in a frame, whose async script answers "{}" (its
                // Promise): the frame is asked for the input, and the project goes in there once.
                Microsoft.Web.WebView2.Core.CoreWebView2Frame frame = launched.CoreWebView2.SimulateFrameCreated("modul");
                frame.ScriptHandler = js => js.Contains("importJsonText") ? "{}" : js.StartsWith("!!(window.__jarvisProjectBridge") ? "true" : null;
                Assert.True(Ui.Pump(() => Last(drawer, "Project berhasil dimuat ke modul App+!") != null));
                Assert.Contains(launched.CoreWebView2.ExecutedScripts, js => js.Contains("importJsonText") && js.Contains("Sepatu lari ringan"));
                // The extra wait leaves room for any further attempts, yet the frame must still
                // hold exactly one import.
                Ui.PumpFor(1400);
                Assert.Single(frame.ExecutedScripts, js => js.Contains("importJsonText") && js.Contains("Sepatu lari ringan"));
                PlayModule(launched, "animasi:detailing");
                // A template request from the loaded module is answered with the project that was
                // just loaded.
                launched.CoreWebView2.SimulateWebMessage("{\"action\":\"jarvis_get_template_json\",\"reqId\":\"t1\"}");
                Assert.True(Ui.Pump(() => launched.CoreWebView2.ExecutedScripts.Any(js => js.Contains("__jarvisBridgeTemplateJsonResult") && js.Contains("reqId:\"t1\"") && js.Contains("Sepatu lari ringan"))));

                // With the module already open, the project goes into its form directly.
                Post(drawer, new { action = "open_saved_project", id = id });
                Assert.NotNull(Last(drawer, "Project dimuat ke form!"));
            });
        }

        [Fact]
        public void LinksOpenInTheWorkspaceAndImagesComeIntoTheGallery()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                WebView2 view = Studio.View(form, "flow_1");
                // The URL is trimmed and given an https scheme before the flow_1 view navigates to
                // it.
                Post(drawer, new { action = "open_in_workspace", url = " labs.google/fx/tools " });
                Assert.Equal("https://labs.google/fx/tools", view.CoreWebView2.Source);

                using (ImageServer server = new ImageServer(Convert.FromBase64String(PngDataUrl.Substring(22))))
                {
                    // The #frag suffix does not stop the fetch, and the same script that delivers
                    // the image switches the drawer to AVATAR.
                    Post(drawer, new { action = "fetch_image_for_avatar", url = server.Url + "#frag" }, 50);
                    Assert.True(Ui.Pump(() => Last(drawer, "receiveCapturedImage(") != null));
                }
                string script = Last(drawer, "receiveCapturedImage(");
                Assert.Contains(PngDataUrl, script);
                Assert.Contains("setTab('AVATAR')", script);
            });
        }

        [Fact]
        public void DrawerIgnoresBadMessagesUnknownActionsAndMissingItems()
        {
            Ui.Run(() =>
            {
                MainForm form = OpenStudio();
                WebView2 drawer = OpenDrawer(form);
                Post(drawer, new { action = "import_json_text", json = ProjectJson, kind = "project" });
                SavedStoreItem project = Index("project").Single();
                // Counts the scripts first, so only replies to the bad messages below are checked.
                int scripts = drawer.CoreWebView2.ExecutedScripts.Count;

                // Malformed JSON, a message without an action, an unknown action, a project id
                // asked for as a scene, an unknown id, a blank title, a wrong kind and a missing
                // id must all produce no detail reply and leave the title unchanged.
                drawer.CoreWebView2.SimulateWebMessage("{tidak json");
                drawer.CoreWebView2.SimulateWebMessage("{\"tanpa\":\"action\"}");
                Post(drawer, new { action = "aksi_tak_dikenal", id = project.id });
                Post(drawer, new { action = "get_scene_detail", id = project.id });
                Post(drawer, new { action = "get_project_detail", id = "prj_tidak_ada" });
                Post(drawer, new { action = "rename_saved_item", kind = "project", id = project.id, title = "   " });
                Post(drawer, new { action = "rename_saved_item", kind = "scene", id = project.id, title = "Salah jenis" });
                Post(drawer, new { action = "delete_saved_item", kind = "project", id = "prj_tidak_ada" });
                Assert.DoesNotContain(drawer.CoreWebView2.ExecutedScripts.Skip(scripts), js => js.Contains("receiveSceneDetail") || js.Contains("receiveProjectDetail"));
                Assert.Equal(project.title, Index("project").Single().title);

                // A valid rename afterwards shows the handler still works after those messages.
                Post(drawer, new { action = "rename_saved_item", kind = "project", id = project.id, title = "Masih jalan" });
                Assert.Equal("Masih jalan", Index("project").Single().title);
            });
        }
    }
}
