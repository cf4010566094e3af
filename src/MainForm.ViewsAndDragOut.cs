/*
 * Connects the form's configuration to its embedded web pages, switches between the home and
 * profile views, and handles dragging content into and out of the window. Each Push method
 * serializes part of _cfg to JSON and queues a script that calls a page function only if the page
 * defines it. A file watcher restarts a 160 ms UI timer on every change, and the timer's tick
 * reloads the config, rebuilds the sidebar and account strip, and pushes all data again while the
 * internal page is showing. The drag-out helpers write content into a drag_cache folder and share
 * one native drag loop. That loop is guarded by _isAvatarFileDragging, and the JSON drop handler
 * on the right tabs checks the same flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Sends a copy of every tutorial with its PromptId filled in, plus _pendingTutorialId as
        /// the tutorial to open. Nothing is sent while the internal WebView2 or its CoreWebView2 is
        /// not ready, and in that case the pending id is kept for a later push. Exceptions are
        /// swallowed, so a failed push never reaches the caller.
        /// </summary>
        private void PushTutorialsToInternalWeb()
        {
            try
            {
                if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    // Raises the serializer's cap to 10,485,760 characters. A longer result makes
                    // Serialize throw, the catch swallows it, and nothing is pushed.
                    var ser = new JavaScriptSerializer(); ser.MaxJsonLength = 10 * 1024 * 1024;
                    // Null lists become empty ones, so the loop and the fallback search need no
                    // null checks, and an empty list pushes "[]".
                    var src = _cfg.Tutorials ?? new List<TutorialItem>();
                    var prompts = _cfg.Prompts ?? new List<PromptItem>();
                    var tutorials = new List<TutorialItem>();
                    foreach (var t in src)
                    {
                        string pid = t.PromptId;
                        // The reverse lookup runs only when the tutorial has no PromptId but does
                        // have an Id. The first matching prompt in list order wins, so duplicate
                        // links resolve to the earliest prompt.
                        if (string.IsNullOrEmpty(pid) && !string.IsNullOrEmpty(t.Id))
                        {
                            // Fallback: cari prompt yang TutorialId-nya menunjuk ke tutorial ini
                            foreach (var p in prompts)
                            {
                                // Ordinal comparison means ids must match exactly, including case.
                                if (string.Equals(p.TutorialId, t.Id, StringComparison.Ordinal))
                                {
                                    pid = p.Id; break;
                                }
                            }
                        }
                        // A new item is built instead of changing t, so the resolved PromptId is
                        // never written back into _cfg.Tutorials. A null result becomes "", so the
                        // page always receives a string.
                        tutorials.Add(new TutorialItem {
                            Id = t.Id, StepOrder = t.StepOrder, Title = t.Title, Kategori = t.Kategori,
                            DurationText = t.DurationText, DurationSeconds = t.DurationSeconds,
                            ThumbnailUrl = t.ThumbnailUrl, VideoUrl = t.VideoUrl, Summary = t.Summary,
                            ChecklistNotes = t.ChecklistNotes, AllowSkip = t.AllowSkip, PromptId = pid ?? "",
                            CreatedAt = t.CreatedAt
                        });
                    }
                    string jsonArr = ser.Serialize(tutorials);
                    // The id is serialized as a JavaScript string literal: abc arrives as "abc",
                    // and no pending id arrives as "".
                    string openIdArg = ser.Serialize(_pendingTutorialId ?? "");
                    string script = "if (typeof updateTutorialsFromHost === 'function') { updateTutorialsFromHost(" + jsonArr + ", " + openIdArg + "); }";
                    // The id is cleared before the script is queued. ExecuteScriptAsync is not
                    // awaited, so a later push will not reopen the same tutorial even if this
                    // script fails on the page.
                    _pendingTutorialId = ""; // Consume once
                    _internalWebView.CoreWebView2.ExecuteScriptAsync(script);
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks the modules in list order and returns the first one that matches either the id
        /// exactly or the canvas URL ignoring case. A module earlier in the list that matches only
        /// by URL therefore wins over a later one that matches by id. An empty id or url turns that
        /// test off, so passing both empty always returns null.
        /// </summary>
        private ShopModuleItem FindShopModule(string id, string url)
        {
            if (_cfg == null || _cfg.ShopModules == null) return null;
            foreach (var m in _cfg.ShopModules)
            {
                if (m == null) continue;
                if (!string.IsNullOrEmpty(id) && string.Equals(m.Id, id, StringComparison.Ordinal)) return m;
                if (!string.IsNullOrEmpty(url) && string.Equals(m.CanvasUrl, url, StringComparison.OrdinalIgnoreCase)) return m;
            }
            return null;
        }

        private static bool IsShopModuleUnlocked(ShopModuleItem mod, string userEmail)
        {
            if (mod == null) return false;
            if (!mod.RequirePurchase) return true;
            string em = (userEmail ?? "").Trim();
            if (string.IsNullOrEmpty(em) || mod.UnlockedEmails == null) return false;
            foreach (string u in mod.UnlockedEmails)
            {
                if (string.Equals((u ?? "").Trim(), em, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Push Tools ke halaman internal
        private void PushAppPlusToolsToInternalWeb()
        {
            try
            {
                if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    var ser = new JavaScriptSerializer(); ser.MaxJsonLength = 10 * 1024 * 1024;
                    // Sends the whole AppPlusTools list, or "[]" when it is null, using the same
                    // readiness check and swallowed errors as the tutorial push.
                    string toolsJson = ser.Serialize(_cfg.AppPlusTools ?? new List<AppPlusToolItem>());
                    string script = "if (typeof updateToolsFromHost === 'function') { updateToolsFromHost(" + toolsJson + "); }";
                    _internalWebView.CoreWebView2.ExecuteScriptAsync(script);
                }
            }
            catch { }
        }


        // Push Shop modules + email user ke halaman internal.
        private void PushShopModulesToInternalWeb()
        {
            try
            {
                if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    var ser = new JavaScriptSerializer(); ser.MaxJsonLength = 10 * 1024 * 1024;
                    // Modules are sent unfiltered, with every field the serializer writes,
                    // including RequirePurchase and UnlockedEmails. The user email goes as a
                    // second string argument, and a null email is sent as "".
                    string shopJson = ser.Serialize(_cfg.ShopModules ?? new List<ShopModuleItem>());
                    string userEmailJson = ser.Serialize(_cfg.UserEmail ?? "");
                    string script = "if (typeof updateShopModulesFromHost === 'function') { updateShopModulesFromHost(" + shopJson + ", " + userEmailJson + "); }";
                    _internalWebView.CoreWebView2.ExecuteScriptAsync(script);
                }
            }
            catch { }
        }

        /// <summary>
        /// The debounce timer is created before the watcher, so it already exists when the first
        /// change event arrives. The directory is created if it is missing, because the watcher
        /// needs an existing directory. Any failure here is swallowed and leaves config changes
        /// unwatched.
        /// </summary>
        private void SetupConfigWatcher()
        {
            try
            {
                // Debounce setelah Changed event (hindari read kosong di tengah write atomic)
                _cfgDebounceTimer = new System.Windows.Forms.Timer();
                // Every change event restarts the countdown, so a burst produces one reload 160 ms
                // after its last event. For example, events at 0, 50 and 120 ms give a single
                // reload at 280 ms.
                _cfgDebounceTimer.Interval = 160;
                // Stopping first makes each burst tick only once. A Windows Forms timer ticks on
                // the UI thread, where the reload code touches controls.
                _cfgDebounceTimer.Tick += (s, e) => { _cfgDebounceTimer.Stop(); ReloadConfigFromDisk(); };

                // Watch file config lokal
                string cfgFile = ConfigStore.AppLocalDataFile;
                string watchDir = Path.GetDirectoryName(cfgFile);
                if (!Directory.Exists(watchDir)) Directory.CreateDirectory(watchDir);
                _cfgWatcher = new FileSystemWatcher(watchDir, Path.GetFileName(cfgFile));
                _cfgWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                _cfgWatcher.Changed += (s, e) => OnConfigFileChanged();
                // Created is handled as well as Changed, so a config file that appears after
                // startup also triggers a reload.
                _cfgWatcher.Created += (s, e) => OnConfigFileChanged();
                _cfgWatcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        private void OnConfigFileChanged()
        {
            try
            {
                if (_cfgDebounceTimer == null) return;
                // Watcher events arrive off the UI thread, so the timer restart is marshalled with
                // BeginInvoke, which does not wait for it to run.
                if (InvokeRequired)
                    BeginInvoke(new Action(() => { _cfgDebounceTimer.Stop(); _cfgDebounceTimer.Start(); }));
                else
                { _cfgDebounceTimer.Stop(); _cfgDebounceTimer.Start(); }
            }
            catch { }
        }

        private void ReloadConfigFromDisk()
        {
            try
            {
                // The new config replaces _cfg before anything else, because every step below and
                // every Push method reads _cfg.
                _cfg = ConfigStore.Load();
                UpdateUserBadgeFromConfig();

                // Kalau akses sesi aktif sudah tidak valid, langsung cek live access.
                if (!ConfigStore.IsCurrentSessionAccessValid(_cfg, DateTime.UtcNow))
                {
                    CheckLiveAccessValidity();
                    return;
                }

                // The live state is taken from the current card, and only the online count comes
                // from the reloaded config.
                UpdateTikTokCardUi(_tikTokCard != null && _tikTokCard.IsLive, _cfg.OnlineCount);
                RebuildSidebarList();
                RebuildAccountStrip();

                // Kalau halaman internal sedang terbuka: refresh datanya
                if (_showingInternalPage && _internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    // The pages are refreshed only while the internal page is showing and its
                    // CoreWebView2 is ready. Each push re-reads the newly loaded _cfg.
                    PushAppPlusToolsToInternalWeb();
                    PushPromptsToInternalWeb();
                    PushTutorialsToInternalWeb();
                    PushShopModulesToInternalWeb();
                    PushResellerDataToInternalWeb();
                }
            }
            catch { }
        }

        // Helper: tampilkan home + webview profile aktif
        private void ShowActiveOrHome()
        {
            // Leaves the internal page: the runner bar is hidden, the sidebar is shown, and the
            // account strip appears only in the profile-bar layout.
            SetActiveTopView("home");

            _showingInternalPage = false;
            _appPlusRunnerBar.Visible = false;
            _accountStripBar.Visible = IsProfileBarLayout();
            _sidebarVisible = true;
            _sidebarContainer.Visible = true;
            // Hide all views, then show the active profile's view; views stay in memory.
            HideAllWebViews();
            // When there is no active profile, or it has no view, nothing is shown and the
            // viewport stays empty.
            if (!string.IsNullOrEmpty(_activeProfileId) && _webViews.TryGetValue(_activeProfileId, out var wv))
            {
                wv.Visible = true;
                wv.BringToFront();
            }
            RebuildSidebarList();
            RebuildAccountStrip();
        }

        // Helper: dispose webview & env saat profile di-hapus
        private void DisposeProfileWebView(string profileId)
        {
            // An empty id returns at once. The control is removed from the host before it is
            // disposed and then dropped from _webViews. The _envs entry is removed even when no
            // view existed.
            if (string.IsNullOrEmpty(profileId)) return;
            if (_webViews.TryGetValue(profileId, out var wv))
            {
                _viewportHost.Controls.Remove(wv);
                wv.Dispose();
                _webViews.Remove(profileId);
            }
            _envs.Remove(profileId);
        }

        // Helper: tampilkan pesan overlay di center saat site tanpa akun
        private void ShowEmptySiteOverlay(WorkspaceSite site)
        {
            // Hides the views first, so the label stands alone in the viewport. A null site or an
            // empty name falls back to the text "Workspace".
            HideAllWebViews();
            string siteName = (site != null && !string.IsNullOrEmpty(site.Name)) ? site.Name : "Workspace";
            _lblStatusOverlay.Text = "Belum ada akun di " + siteName + ".\r\nKlik '+ Akun' di atas untuk menambahkan akun, atau klik '⋮' di sidebar untuk menghapus site.";
            _lblStatusOverlay.Visible = true;
            _lblStatusOverlay.BringToFront();
        }
        // Pilih fallback site saat site live dihapus (preferensi: "flow", lalu Group=="WORKSPACE", lalu sites[0])
        private WorkspaceSite FindFallbackSite(WorkspaceSite excludeSite)
        {
            // Single pass over _cfg.Sites. For example, with [A excluded, B in OTHER, C in
            // WORKSPACE], B becomes pickAny, C becomes pickWs, and C is returned. It returns null
            // when the list is empty or holds only the excluded site.
            WorkspaceSite pickWs = null, pickAny = null;
            foreach (var s in _cfg.Sites)
            {
                if (object.ReferenceEquals(s, excludeSite)) continue;
                if (s.Id == "flow") return s; // Preferensi mutlak: site "flow" bawaan
                if (pickWs == null && s.Group == "WORKSPACE") pickWs = s;
                if (pickAny == null) pickAny = s;
            }
            return pickWs ?? pickAny;
        }

        private void HideAllWebViews()
        {
            // Hides every profile view and the internal view, but leaves the status overlay as it
            // is.
            foreach (var w in _webViews.Values) w.Visible = false;
            if (_internalWebView != null) _internalWebView.Visible = false;
        }

        // Helper: webview yang sedang tampil di viewport host.
        private WebView2 GetCurrentWebView()
        {
            // The internal page takes priority over the profile view. The method returns null when
            // there is no active profile or no view for it.
            if (_showingInternalPage)
                return _internalWebView;

            WebView2 w;
            if (!string.IsNullOrEmpty(_activeProfileId) && _webViews.TryGetValue(_activeProfileId, out w))
                return w;

            return null;
        }

        // Re-apply zoom dari config ke webview aktif.
        private void ApplyZoomToActiveWebView()
        {
            var wv = GetCurrentWebView();
            // Zoom is applied only once CoreWebView2 exists. A failure while setting it is
            // ignored, and the view keeps its current zoom.
            if (wv != null && wv.CoreWebView2 != null)
            {
                try { wv.ZoomFactor = _cfg.ZoomFactor; } catch { }
            }
        }

        // Hitung API key nyata di config (kecualikan entry ghost "Auto-Link Flow")
        private int CountRealApiKeys()
        {
            // Null entries and blank keys are skipped. The ghost name is compared after trimming
            // and ignoring case, so " auto-link flow " is excluded too. For example, keys ["abc",
            // " ", "Auto-Link Flow"] give 1.
            if (_cfg == null || _cfg.ApiKeys == null) return 0;
            int n = 0;
            foreach (var k in _cfg.ApiKeys)
            {
                if (k == null || string.IsNullOrWhiteSpace(k.Key)) continue;
                var v = k.Key.Trim();
                if (v.Equals("Auto-Link Flow", StringComparison.OrdinalIgnoreCase)) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Builds a 28-pixel-wide vertical tab. A click toggles the drawer section named by tabKey.
        /// A dropped .json file is read and passed to IngestRawJsonAsync under storeKind.
        /// </summary>
        private VerticalTabButton CreateRightJsonTab(string text, string tabKey, Color baseColor, Color hoverColor, int height, string storeKind)
        {
            var tab = new VerticalTabButton {
                Text = text,
                TabColor = baseColor,
                TabHoverColor = hoverColor,
                Size = new Size(28, height),
                AllowDrop = true
            };
            tab.Click += async (s, e) => await ToggleRightDrawerAsync(tabKey);

            tab.DragEnter += (s, e) => {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) {
                    e.Effect = DragDropEffects.None;
                    return;
                }
                object raw = e.Data.GetData(DataFormats.FileDrop);
                string[] files = raw as string[];
                // Some drag sources supply file names as an enumerable rather than a string array,
                // so the list is converted before it is checked.
                if ((files == null || files.Length == 0) && raw is IEnumerable<string>)
                    files = ((IEnumerable<string>)raw).ToArray();
                if (files == null || files.Length == 0 || string.IsNullOrEmpty(files[0])) {
                    e.Effect = DragDropEffects.None;
                    return;
                }
                // Only the first path is considered, and it must exist and end in .json. The tab
                // colour changes only for an accepted drag, and DragLeave or DragDrop restores it.
                if (!File.Exists(files[0]) || !files[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase)) {
                    e.Effect = DragDropEffects.None;
                    return;
                }
                e.Effect = DragDropEffects.Copy;
                tab.TabColor = Color.FromArgb(90, 110, 160);
                tab.Invalidate();
            };
            tab.DragLeave += (s, e) => {
                tab.TabColor = baseColor;
                tab.Invalidate();
            };
            tab.DragDrop += (s, e) => {
                tab.TabColor = baseColor;
                object raw = e.Data.GetData(DataFormats.FileDrop);
                string[] files = raw as string[];
                if ((files == null || files.Length == 0) && raw is IEnumerable<string>)
                    files = ((IEnumerable<string>)raw).ToArray();
                tab.Invalidate();
                if (files == null || files.Length == 0 || string.IsNullOrEmpty(files[0])) return;
                string path = files[0];
                if (!File.Exists(path) || !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return;
                // Shares the drag-out flag, so a drop is ignored while a drag from this window
                // runs or an earlier drop is still pending.
                if (_isAvatarFileDragging) return;
                _isAvatarFileDragging = true;
                // Deferring with Task.Delay lets the DragDrop handler return before the file is
                // read. The continuation runs on a pool thread, so the work is marshalled back to
                // the UI thread. The flag is cleared before the ingest starts, and the ingest is
                // not awaited.
                Task.Delay(1).ContinueWith(t => {
                    if (IsDisposed) return;
                    if (InvokeRequired)
                        BeginInvoke(new Action(() => {
                            _isAvatarFileDragging = false;
                            _ = IngestRawJsonAsync(File.ReadAllText(path), Path.GetFileName(path), storeKind, "", "", "", true);
                        }));
                    else
                    {
                        _isAvatarFileDragging = false;
                        _ = IngestRawJsonAsync(File.ReadAllText(path), Path.GetFileName(path), storeKind, "", "", "", true);
                    }
                });
            };
            return tab;
        }

        // Update visual state semua tab kanan: tab yang sedang aktif ditandai.
        private void UpdateRightTabVisuals()
        {
            // The close button follows the drawer's visibility. A tab counts as active only while
            // the drawer is visible and its key matches, so a hidden drawer clears every
            // highlight.
            _btnCloseDrawer.Visible = _rightDrawer.Visible;

            bool isAvatar = _rightDrawer.Visible && _activeDrawerTab == "AVATAR";
            bool isAi = _rightDrawer.Visible && _activeDrawerTab == "AISTUDIO";
            bool isTools = _rightDrawer.Visible && _activeDrawerTab == "TOOLS";
            bool isProject = _rightDrawer.Visible && _activeDrawerTab == "PROJECT";
            bool isScene = _rightDrawer.Visible && _activeDrawerTab == "SCENE";

            _tabAvatar.IsActive = isAvatar;
            _tabAiStudio.IsActive = isAi;
            _tabTools.IsActive = isTools;
            // The Project and Scene tabs may be null and are skipped in that case, while the other
            // three are used directly.
            if (_tabProject != null) _tabProject.IsActive = isProject;
            if (_tabScene != null) _tabScene.IsActive = isScene;

            // Force repaint
            _tabAvatar.Invalidate();
            _tabAiStudio.Invalidate();
            _tabTools.Invalidate();
            if (_tabProject != null) _tabProject.Invalidate();
            if (_tabScene != null) _tabScene.Invalidate();
        }

        // Tutup slide panel gabungan
        private void CloseRightDrawer()
        {
            _rightDrawer.Visible = false;
            // Clearing the key before the visual update leaves every tab inactive.
            _activeDrawerTab = "";
            UpdateRightTabVisuals();
        }

        private string GetAvatarAssetsDir()
        {
            // The folder under ProfilesRootDir is created on demand, and every call checks for it
            // again.
            string dir = Path.Combine(ConfigStore.ProfilesRootDir, "_avatar_assets");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }


        private bool IsImageExtensionOrMime(string filePath, string mimeType)
        {
            string mime = (mimeType ?? "").ToLowerInvariant();
            string ext = "";
            try { ext = Path.GetExtension(filePath ?? "").ToLowerInvariant(); } catch { }
            // Video wins over image: "image/png" with "x.mp4" gives false. Otherwise an image MIME
            // gives true, and failing that the extension list decides. A path that GetExtension
            // rejects counts as having no extension.
            if (mime.StartsWith("video/") || ext == ".mp4" || ext == ".mov" || ext == ".webm" || ext == ".mkv" || ext == ".avi") return false;
            if (mime.StartsWith("image/")) return true;
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".gif" || ext == ".bmp";
        }

        private string GuessImageExtension(string filePath, string mimeType)
        {
            string ext = "";
            try { ext = Path.GetExtension(filePath ?? "").ToLowerInvariant(); } catch { }
            // The file's own extension wins. Otherwise MIME substrings decide, and anything else
            // defaults to ".jpg", so "image/svg+xml" with no extension gives ".jpg".
            if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".gif" || ext == ".bmp") return ext;
            string mime = (mimeType ?? "").ToLowerInvariant();
            if (mime.Contains("png")) return ".png";
            if (mime.Contains("webp")) return ".webp";
            if (mime.Contains("gif")) return ".gif";
            return ".jpg";
        }

        private void RunNativeDragDrop(DataObject dragObj)
        {
            if (dragObj == null) return;
            if (_isAvatarFileDragging) return;
            // The high bit of GetAsyncKeyState is set only while the left button is down, so a
            // request that arrives after release starts no drag.
            if ((GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0) return;

            _isAvatarFileDragging = true;
            // The watch releases a button that the drag loop missed, and stops once the drag ends.
            AvatarDragWatch watch = new AvatarDragWatch { dragWatch = new System.Windows.Forms.Timer { Interval = 70 }, owner = this };
            watch.dragWatch.Tick += watch.OnDragWatchTick;
            watch.dragWatch.Start();
            try {
                ReleaseCapture();
                // DoDragDrop blocks in its modal loop until a drop or cancel. The finally block
                // then stops the watch and resets the flag and cursor, whether the drag succeeded,
                // failed or threw.
                DoDragDrop(dragObj, DragDropEffects.Copy);
            } catch { }
            finally {
                watch.dragWatch.Stop();
                watch.dragWatch.Dispose();
                _isAvatarFileDragging = false;
                Cursor.Current = Cursors.Default;
            }
        }

        private void StartTextDrag(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try {
                var data = new DataObject();
                // Setting both Unicode and plain text formats lets targets that accept either one
                // receive the string.
                data.SetData(DataFormats.UnicodeText, text);
                data.SetData(DataFormats.Text, text);
                RunNativeDragDrop(data);
            } catch { }
        }

        private void StartStoredFileDrag(string kind, string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            try {
                var item = FindSavedStoreItem(kind, id);
                if (item == null) return;
                // A null stored file name makes srcPath the folder itself, so File.Exists fails
                // and no drag starts.
                string srcPath = Path.Combine(GetSavedStoreDir(kind), item.storedFile ?? "");
                if (!File.Exists(srcPath)) return;
                string cacheDir = Path.Combine(GetAvatarAssetsDir(), "drag_cache");
                if (!Directory.Exists(cacheDir)) Directory.CreateDirectory(cacheDir);
                // The target receives a copy under a sanitized name that always ends in .json. For
                // example, "my file (1).json" becomes "my_file__1_.json" and "notes" becomes
                // "notes.json". A copy with the same name is overwritten.
                string safeName = Regex.Replace(Path.GetFileName(item.fileName ?? srcPath), "[^a-zA-Z0-9_\\-\\.]", "_");
                if (!safeName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    safeName += ".json";
                string cachePath = Path.Combine(cacheDir, safeName);
                File.Copy(srcPath, cachePath, true);
                RunNativeDragDrop(new DataObject(DataFormats.FileDrop, new string[] { cachePath }));
            } catch { }
        }

        private void StartAvatarFileDrag(string dataUrl, string itemName)
        {
            if (string.IsNullOrEmpty(dataUrl) || _isAvatarFileDragging) return;
            if ((GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0) return;
            try {
                string cacheDir = Path.Combine(GetAvatarAssetsDir(), "drag_cache");
                if (!Directory.Exists(cacheDir)) Directory.CreateDirectory(cacheDir);
                // Sanitizing keeps letters, digits, underscore and hyphen: "Ana's pic" becomes
                // "Ana_s_pic". Edge underscores are trimmed, the result is capped at 32
                // characters, and an empty result becomes "avatar".
                string safeBase = Regex.Replace(itemName ?? "avatar", "[^a-zA-Z0-9_\\-]", "_").Trim('_');
                if (string.IsNullOrEmpty(safeBase)) safeBase = "avatar";
                if (safeBase.Length > 32) safeBase = safeBase.Substring(0, 32);
                byte[] bytes = null;
                string ext = ".jpg";
                // Only data URLs of type image are decoded. Any other value, or one without a
                // comma after its header, leaves bytes null and returns without a drag.
                if (dataUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) {
                    int idx = dataUrl.IndexOf(',');
                    if (idx > 0) {
                        string hdr = dataUrl.Substring(0, idx).ToLowerInvariant();
                        // The extension comes from the header before the comma and defaults to
                        // ".jpg" when the header names neither png, webp nor gif.
                        if (hdr.Contains("png")) ext = ".png";
                        else if (hdr.Contains("webp")) ext = ".webp";
                        else if (hdr.Contains("gif")) ext = ".gif";
                        string b64 = dataUrl.Substring(idx + 1);
                        bytes = Convert.FromBase64String(b64);
                    }
                }
                if (bytes == null || bytes.Length == 0) return;
                // The local time to the millisecond makes names unique within a day, for example
                // "avatar_143005123.png".
                string outPath = Path.Combine(cacheDir, safeBase + "_" + DateTime.Now.ToString("HHmmssfff") + ext);
                File.WriteAllBytes(outPath, bytes);
                // Bersihkan cache lama kalau > 10 menit
                try {
                    foreach (var f in Directory.GetFiles(cacheDir))
                    {
                        if (f == outPath) continue;
                        // Other files older than ten minutes are deleted. Each failure is ignored,
                        // so a file still locked by a drop target stays for a later pass.
                        if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddMinutes(-10))
                        {
                            try { File.Delete(f); } catch { }
                        }
                    }
                } catch { }
                RunNativeDragDrop(new DataObject(DataFormats.FileDrop, new string[] { outPath }));
            }
            catch {
                _isAvatarFileDragging = false;
                Cursor.Current = Cursors.Default;
            }
        }

        private Tuple<string, string> GuessImageMimeAndExt(string contentType, byte[] bytes, string urlHint)
        {
            // Decides in three steps: byte signatures, then content-type substrings, then the URL
            // hint. When nothing matches, it falls back to JPEG.
            string ct = (contentType ?? "").ToLowerInvariant();
            // Cek signature byte dulu
            if (bytes != null && bytes.Length >= 12)
            {
                // "RIFF" .... "WEBP"
                if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
                    bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
                    return Tuple.Create("image/webp", ".webp");
                if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                    return Tuple.Create("image/png", ".png");
                if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38)
                    return Tuple.Create("image/gif", ".gif");
                if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                    return Tuple.Create("image/jpeg", ".jpg");
                // "ftypavi"
                if (bytes[4] == 0x66 && bytes[5] == 0x74 && bytes[6] == 0x79 && bytes[7] == 0x70 &&
                    bytes[8] == 0x61 && bytes[9] == 0x76 && bytes[10] == 0x69)
                    return Tuple.Create("image/avif", ".avif");
            }
            // Lalu content-type
            if (ct.Contains("webp")) return Tuple.Create("image/webp", ".webp");
            if (ct.Contains("png")) return Tuple.Create("image/png", ".png");
            if (ct.Contains("gif")) return Tuple.Create("image/gif", ".gif");
            if (ct.Contains("avif")) return Tuple.Create("image/avif", ".avif");
            if (ct.Contains("jpeg") || ct.Contains("jpg")) return Tuple.Create("image/jpeg", ".jpg");
            // Terakhir petunjuk dari URL
            string hint = (urlHint ?? "").ToLowerInvariant();
            // The hint is matched as a substring, so ".../a.png?x" with content type
            // "application/octet-stream" gives PNG.
            if (hint.Contains(".webp")) return Tuple.Create("image/webp", ".webp");
            if (hint.Contains(".png")) return Tuple.Create("image/png", ".png");
            if (hint.Contains(".gif")) return Tuple.Create("image/gif", ".gif");
            if (hint.Contains(".avif")) return Tuple.Create("image/avif", ".avif");
            return Tuple.Create("image/jpeg", ".jpg");
        }
    }
}
