/*
 * Hosts one shared internal WebView2 page, plus the popup windows around it, and keeps that page
 * in step with the saved configuration. EnsureInternalWebViewAsync builds the view once and wires
 * three handlers to it: new-window requests, page messages and finished navigations. The Open
 * methods then point the view at a page address built from _cfg and query parameters, and after
 * every navigation the Push methods call functions the page may define, through
 * ExecuteScriptAsync. Messages from the page carry an "action" key. Some update _cfg (prompts,
 * resellers, payouts) and save it; others drive projects in a profile's view through a delayed
 * queue. _activeProfileId, _showingInternalPage, _pendingPromptId and _cfg are shared by all these
 * paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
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
        /// <summary>
        /// Opens the active workspace in the system's default browser. The live address of the
        /// active profile's view is preferred. The profile's custom URL, and after it the site URL,
        /// take over when there is no live address or the view sits on the traffic-error page. Any
        /// exception is swallowed, so a failure does nothing.
        /// </summary>
        private void OpenActiveWorkspaceInExternalBrowser()
        {
            try
            {
                string currentUrl = "";
                WebView2 activeWv;
                // While the internal page covers the viewport, the profile's own view is hidden,
                // so its address does not stand for what is on screen and is not used.
                if (!_showingInternalPage && !string.IsNullOrEmpty(_activeProfileId) &&
                    _webViews.TryGetValue(_activeProfileId, out activeWv) && activeWv != null && activeWv.CoreWebView2 != null)
                {
                    currentUrl = activeWv.CoreWebView2.Source ?? "";
                }
                WorkspaceSite site = GetActiveSite();
                ProfileItem profile = !string.IsNullOrEmpty(_activeProfileId) ? FindProfileById(_activeProfileId) : null;
                // For example, a view whose address contains "/verify/traffic/error" is replaced
                // by profile.CustomUrl when that is set, otherwise by site.Url, otherwise by "".
                // With "", the scheme check below fails and nothing opens.
                if (string.IsNullOrEmpty(currentUrl) || currentUrl.IndexOf("/verify/traffic/error", StringComparison.OrdinalIgnoreCase) >= 0)
                    currentUrl = (profile != null && !string.IsNullOrEmpty(profile.CustomUrl)) ? profile.CustomUrl : (site != null ? site.Url : "");
                // Only http and https addresses reach Process.Start, which hands a URL to the
                // shell's default browser. Any other scheme, or an empty string, is dropped
                // without a message.
                if (currentUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || currentUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    Process.Start(currentUrl);
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive substring test against three fixed markers. Null or empty input gives
        /// false. The marker can sit anywhere in the string, including the path or the query.
        /// </summary>
        private static bool IsSecretCanvasShareUri(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return false;
            string u = uri.ToLowerInvariant();
            return u.Contains("share.gemini.google") ||
                   u.Contains("gemini.google.com/share") ||
                   u.Contains("gemini.google.com/canvas");
        }

        /// <summary>
        /// Subscribes a handler that strips link, source, inspect and share entries from every
        /// context menu of this core. Each call adds another handler, so it is meant to run once
        /// per core. A failing subscription, or a failure inside the handler, leaves the menu as it
        /// was.
        /// </summary>
        private void AttachCanvasContextMenuGuard(CoreWebView2 core)
        {
            if (core == null) return;
            try
            {
                core.ContextMenuRequested += delegate(object s, CoreWebView2ContextMenuRequestedEventArgs args)
                {
                    try
                    {
                        IList<CoreWebView2ContextMenuItem> items = args.MenuItems;
                        // The loop runs backwards so that RemoveAt does not shift the next
                        // unchecked item into the index that was just checked.
                        for (int i = items.Count - 1; i >= 0; i--)
                        {
                            // A null Name becomes "", and lower-casing makes the match
                            // case-insensitive. Entries with other names are kept.
                            string n = (items[i].Name ?? "").ToLowerInvariant();
                            if (n == "inspectelement" || n == "viewsource" || n == "copylinklocation" ||
                                n == "openlinkinnewwindow" || n == "openlinkinnewtab" || n == "savelinkas" ||
                                n == "share")
                                items.RemoveAt(i);
                        }
                    }
                    catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// Handles a new-window request from a profile view. Avatar-asset addresses and the
        /// canvas-share addresses are swallowed: Handled is set and no window opens. Any other
        /// request gets its own owned form with a WebView2 on the opener's environment. The
        /// opener's navigation stays pending until that view is ready.
        /// </summary>
        private void HandleWebViewPopup(string profileName, CoreWebView2Environment env, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Setting Handled without assigning NewWindow cancels the window entirely.
            if (!string.IsNullOrEmpty(args.Uri) && args.Uri.IndexOf("_avatar_assets", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                args.Handled = true;
                return;
            }
            if (IsSecretCanvasShareUri(args.Uri))
            {
                args.Handled = true;
                return;
            }
            // The deferral keeps the request open across the await in the Load handler. WebView2
            // only uses args.NewWindow once the deferral is completed.
            var deferral = args.GetDeferral();
            var popup = new Form
            {
                Text = "Autentikasi / Jendela Baru - " + profileName + " (Jarvis AI Studio)",
                Size = new Size(560, 700),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = UiTheme.BgWindow
            };
            // Reading popup.Handle creates the native window before Show, so the dark title bar is
            // applied before the form is first drawn.
            UiTheme.EnableDarkTitleBar(popup.Handle);
            var popWv = new WebView2 { Dock = DockStyle.Fill };
            popup.Controls.Add(popWv);

            // Show(this) below raises Load. The core must exist and be assigned to args.NewWindow
            // before deferral.Complete, or the popup would not receive the requested page.
            popup.Load += async delegate
            {
                await popWv.EnsureCoreWebView2Async(env);
                args.NewWindow = popWv.CoreWebView2;
                deferral.Complete();
            };
            // Non-modal and owned by the main form, so the popup stays above it and closes with
            // it.
            popup.Show(this);
        }

        /// <summary>
        /// Paints the top navigation buttons. All five are reset to the neutral colours first, and
        /// then only the button for viewKey is coloured. Keys with no button, such as "workspace"
        /// or "home", leave every button neutral. The workspace notice bar is hidden for every key
        /// except "home".
        /// </summary>
        private void SetActiveTopView(string viewKey)
        {
            if (viewKey != "home")
                HideWorkspaceNoticeBar();
            // Normal state = dark (neutral)
            Color normalBg = Color.FromArgb(20, 24, 34);
            Color normalHover = UiTheme.BgCardHover;
            Color normalBorder = Color.FromArgb(42, 48, 66);

            // Buttons that have not been created yet are null and are skipped, so this can run
            // before the chrome is built.
            var all = new[] { _btnTopPrompt, _btnTopAppPlus, _btnTopKelas, _btnTopShop, _btnTopReseller };
            foreach (var btn in all)
            {
                if (btn == null) continue;
                btn.FillColor = normalBg;
                btn.HoverColor = normalHover;
                btn.BorderColor = normalBorder;
                btn.Invalidate();
            }

            // Active color states
            if (viewKey == "prompt" && _btnTopPrompt != null)
            {
                // Each known key has its own fill, hover and border triple, with the hover and
                // border lighter than the fill. Invalidate forces a repaint because changing the
                // colour properties alone does not.
                _btnTopPrompt.FillColor = Color.FromArgb(217, 119, 6);
                _btnTopPrompt.HoverColor = Color.FromArgb(245, 158, 11);
                _btnTopPrompt.BorderColor = Color.FromArgb(251, 191, 36);
                _btnTopPrompt.Invalidate();
            }
            else if (viewKey == "app" && _btnTopAppPlus != null)
            {
                _btnTopAppPlus.FillColor = Color.FromArgb(8, 145, 178);
                _btnTopAppPlus.HoverColor = Color.FromArgb(6, 182, 212);
                _btnTopAppPlus.BorderColor = Color.FromArgb(34, 211, 238);
                _btnTopAppPlus.Invalidate();
            }
            else if (viewKey == "kelas" && _btnTopKelas != null)
            {
                _btnTopKelas.FillColor = Color.FromArgb(124, 58, 237);
                _btnTopKelas.HoverColor = Color.FromArgb(139, 92, 246);
                _btnTopKelas.BorderColor = Color.FromArgb(192, 132, 252);
                _btnTopKelas.Invalidate();
            }
            else if (viewKey == "shop" && _btnTopShop != null)
            {
                _btnTopShop.FillColor = Color.FromArgb(37, 99, 235);
                _btnTopShop.HoverColor = Color.FromArgb(59, 130, 246);
                _btnTopShop.BorderColor = Color.FromArgb(96, 165, 250);
                _btnTopShop.Invalidate();
            }
            else if (viewKey == "reseller" && _btnTopReseller != null)
            {
                _btnTopReseller.FillColor = Color.FromArgb(5, 150, 105);
                _btnTopReseller.HoverColor = Color.FromArgb(16, 185, 129);
                _btnTopReseller.BorderColor = Color.FromArgb(52, 211, 153);
                _btnTopReseller.Invalidate();
            }

            // Relays the chrome after the colours change so the top bar layout matches the current
            // view.
            ApplyResponsiveChromeLayout();
        }

        /// <summary>
        /// Creates the single shared internal view on first call and wires its handlers. Because
        /// _internalWebView is assigned before initialisation, any later call returns at once, even
        /// if initialisation failed. Callers therefore check CoreWebView2 for null after awaiting.
        /// </summary>
        private async Task EnsureInternalWebViewAsync()
        {
            if (_internalWebView != null) return;
            _internalWebView = new WebView2();
            _internalWebView.Dock = DockStyle.Fill;
            // Stays hidden until one of the Open methods navigates it and brings it to the front.
            _internalWebView.Visible = false;
            _viewportHost.Controls.Add(_internalWebView);

            try
            {
                // The user data folder is chosen once, from the profile active at first creation,
                // or "prompt_workspace" when none is active. Later profile switches keep using
                // this same environment.
                string profileId = !string.IsNullOrEmpty(_activeProfileId) ? _activeProfileId : "prompt_workspace";
                CoreWebView2Environment env = await GetOrCreateProfileEnvAsync(profileId);
                // A null environment means creation failed for that folder, and the view falls
                // back to WebView2's default environment.
                if (env != null)
                    await _internalWebView.EnsureCoreWebView2Async(env);
                else
                    await _internalWebView.EnsureCoreWebView2Async();

                if (_internalWebView.CoreWebView2 != null)
                {
                    _internalWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                    _internalWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    _internalWebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    // Addresses that look like sign-in or captcha pages, and empty addresses, open
                    // in a real popup through HandleWebViewPopup. Any other new window is
                    // cancelled and loaded in the internal view itself. For example, an address
                    // containing "login" becomes a popup, while a plain product page replaces the
                    // internal page.
                    _internalWebView.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs args)
                    {
                        string targetUrl = args != null ? args.Uri : "";

                        // 1. Jika pop-up kecil Google OAuth / Autentikasi, biarkan muncul di jendela pop-up terpisah
                        if (string.IsNullOrEmpty(targetUrl) ||
                            targetUrl.IndexOf("accounts.google.com", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            targetUrl.IndexOf("signin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            targetUrl.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            targetUrl.IndexOf("google.com/recaptcha", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            targetUrl.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            targetUrl.IndexOf("_avatar_assets", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            HandleWebViewPopup("Internal", _internalWebView.CoreWebView2.Environment, args);
                            return;
                        }

                        // Handled stops WebView2 from opening its own window. The address is then
                        // reused for in-place navigation.
                        args.Handled = true;
                        // 2. Arahkan tab target_blank ("_blank") ke navigasi internal agar tetap di Jarvis Studio
                        _showingInternalPage = true;
                        _internalWebView.CoreWebView2.Navigate(targetUrl);
                        _internalWebView.Visible = true;
                        _internalWebView.BringToFront();
                        UpdateActiveWorkspaceHeader("HalamanProduk");
                        SetActiveTopView("workspace");
                    };

                    // Receives JSON messages from the internal page. After a source check, the
                    // message is read as a dictionary and dispatched on its "action" value.
                    // Unknown actions are ignored. Any exception is written to the console, and
                    // the message is dropped.
                    _internalWebView.CoreWebView2.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs args)
                    {
                        try
                        {
                            // Messages from any origin outside IsStudioMessageSource are ignored
                            // before parsing.
                            if (args == null || !IsStudioMessageSource(args.Source)) return;
                            string json = args.WebMessageAsJson;
                            if (string.IsNullOrEmpty(json)) return;
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            // Only a posted JSON object yields a dictionary here. Other values end
                            // in the catch below or give null.
                            var msg = serializer.Deserialize<Dictionary<string, object>>(json);

                            if (msg == null) return;

                            // Trimmed, but matched case-sensitively against the names below.
                            string action = (msg.ContainsKey("action") && msg["action"] != null) ? msg["action"].ToString().Trim() : "";

                            // "save" edits the prompt whose Id equals "id" (case-insensitive), or
                            // creates a new one at the front of the list. It then writes the
                            // config and re-sends the whole prompt list to the page.
                            if (action == "save")
                            {
                                if (_cfg == null) _cfg = ConfigStore.Load();
                                if (_cfg.Prompts == null) _cfg.Prompts = new List<PromptItem>();

                                PromptItem target = null;
                                string editId = (msg.ContainsKey("id") && msg["id"] != null) ? msg["id"].ToString().Trim() : "";
                                if (!string.IsNullOrEmpty(editId))
                                {
                                    foreach (PromptItem p in _cfg.Prompts)
                                    {
                                        if (p != null && string.Equals(p.Id, editId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            target = p;
                                            break;
                                        }
                                    }
                                }
                                if (target == null)
                                {
                                    target = new PromptItem();
                                    // A new id is "prm_" followed by a 14-digit local timestamp,
                                    // "_", and a number from 1000 to 9998, because Random.Next
                                    // excludes its upper bound. The random part keeps two saves in
                                    // the same second apart.
                                    target.Id = "prm_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + new Random().Next(1000, 9999).ToString();
                                    _cfg.Prompts.Insert(0, target);
                                }

                                // Every field is overwritten, and absent keys become "", so a
                                // message that omits a field clears it on an existing prompt.
                                target.Title = (msg.ContainsKey("title") && msg["title"] != null) ? msg["title"].ToString().Trim() : "";
                                target.Description = (msg.ContainsKey("description") && msg["description"] != null) ? msg["description"].ToString().Trim() : "";
                                target.TextPrompt = (msg.ContainsKey("textPrompt") && msg["textPrompt"] != null) ? msg["textPrompt"].ToString().Trim() : "";
                                target.JsonText = (msg.ContainsKey("jsonText") && msg["jsonText"] != null) ? msg["jsonText"].ToString().Trim() : "";
                                target.FolderName = (msg.ContainsKey("folderName") && msg["folderName"] != null) ? msg["folderName"].ToString().Trim() : "";
                                // "saveSend" counts as true for "true" in any case, for "1", or
                                // for a JSON boolean. A deserialized true is a bool whose ToString
                                // is "True", so the first test already catches it.
                                target.SaveAndSend = msg.ContainsKey("saveSend") && msg["saveSend"] != null &&
                                    (string.Equals(msg["saveSend"].ToString(), "true", StringComparison.OrdinalIgnoreCase) ||
                                     msg["saveSend"].ToString() == "1" ||
                                     (msg["saveSend"] is bool && (bool)msg["saveSend"]));
                                // An existing project name is kept. Only a blank one is set to the
                                // default.
                                if (string.IsNullOrWhiteSpace(target.ProjectName)) target.ProjectName = "CANVAS 1";

                                // The save happens before the push, so the list the page receives
                                // is the same one that is on disk.
                                ConfigStore.Save(_cfg);
                                PushPromptsToInternalWeb();
                            }
                            else if (action == "register_reseller")
                            {
                                HandleRegisterResellerMessage(msg);
                            }
                            else if (action == "request_reseller_payout")
                            {
                                HandleRequestResellerPayoutMessage(msg);
                            }
                            else if (action == "copy_only")
                            {
                                // "copy_only" copies the text and then, after 1.5 seconds, records
                                // the clicked id as pending so that the next push highlights its
                                // row.
                                string copyText = (msg.ContainsKey("copyText") && msg["copyText"] != null) ? msg["copyText"].ToString().Trim() : "";
                                string promptId = (msg.ContainsKey("id") && msg["id"] != null) ? msg["id"].ToString().Trim() : "";
                                if (!string.IsNullOrEmpty(copyText))
                                {
                                    // Clipboard.SetText throws on an empty string or a busy
                                    // clipboard. Empty text is skipped above, and a busy clipboard
                                    // is ignored here.
                                    try { Clipboard.SetText(copyText); } catch { }
                                }
                                // Tunggu 1.5s agar clipboard OS stabil, baru simpan ID agar PushPromptsToInternalWeb
                                // nanti memicu highlight baris (teal) dan active project (hijau) di app plus.
                                Task.Delay(1500).ContinueWith(delegate(Task t)
                                {
                                    try
                                    {
                                        // A pending id that is already waiting wins. A second
                                        // click within that time is not recorded.
                                        if (!string.IsNullOrEmpty(promptId) && string.IsNullOrEmpty(_pendingPromptId))
                                        {
                                            _pendingPromptId = promptId;
                                            MethodInvoker inv = delegate
                                            {
                                                PushPromptsToInternalWeb();
                                            };
                                            // The continuation runs on a pool thread, so the push
                                            // is marshalled to the UI thread, where the WebView2
                                            // calls must run.
                                            if (this.InvokeRequired) this.BeginInvoke(inv); else inv();
                                        }
                                    }
                                    catch { }
                                });
                            }
                            else if (action == "copy_and_auto_send")
                            {
                                // "copy_and_auto_send" copies the text and then takes one of two
                                // branches. Prompts from a canvas source open a canvas view; all
                                // others are queued to be typed into a profile view.
                                string copyText = (msg.ContainsKey("copyText") && msg["copyText"] != null) ? msg["copyText"].ToString().Trim() : "";
                                if (!string.IsNullOrEmpty(copyText))
                                {
                                    try { Clipboard.SetText(copyText); } catch { }
                                }

                                string promptId = (msg.ContainsKey("id") && msg["id"] != null) ? msg["id"].ToString().Trim() : "";
                                // "flow_1" is the profile used when none is active.
                                string profileId = !string.IsNullOrEmpty(_activeProfileId) ? _activeProfileId : "flow_1";

                                // Jika klik berasal dari Prompt Library (kelas.html, canvas, app+, dll),
                                // bukan dari Prompts-JSON-Optimasi.html — tengarai lewat key seperti
                                // "canvas_generate" atau referer URL yang berisi "gemini.google.com/...".
                                bool isCanvasSource = false;
                                try
                                {
                                    // The message source is unescaped before matching, so an
                                    // encoded marker in the page address is also found.
                                    string refererUrl = (args != null && args.Source != null) ? Uri.UnescapeDataString(args.Source) : "";
                                    string refKeyLower = (refererUrl ?? "").ToLowerInvariant();
                                    // Any one of these makes a canvas source: the page address
                                    // contains the Gemini host or "canvas_generate", or the
                                    // message's "source" value contains "canvas".
                                    if (refKeyLower.Contains("gemini.google.com") ||
                                        refKeyLower.Contains("canvas_generate") ||
                                        (msg.ContainsKey("source") && msg["source"] != null && (msg["source"].ToString() ?? "").ToLowerInvariant().Contains("canvas")))
                                    {
                                        isCanvasSource = true;
                                    }
                                }
                                catch { }

                                // The canvas branch opens a canvas view with the prompt placed in
                                // its query. The title shown is the clicked title, falling back to
                                // the prompt text and then to "Canvas".
                                if (isCanvasSource)
                                {
                                    // Sumber: Prompt Library (kelas/canvas/app+) → buka Canvas Gemini dengan XHmWWd.
                                    // Title diambil dari message agar popup menampilkan judul prompt yang diklik,
                                    // bukan nama profil aktif yang bisa tertinggal dari dashboard.
                                    string prompt = !string.IsNullOrEmpty(copyText) ? copyText.Trim() : "";
                                    string clickTitle = (msg.ContainsKey("title") && msg["title"] != null) ? msg["title"].ToString().Trim() : "";
                                    string zipName = (msg.ContainsKey("zipName") && msg["zipName"] != null) ? msg["zipName"].ToString().Trim() : "";
                                    if (string.IsNullOrEmpty(clickTitle) && !string.IsNullOrEmpty(prompt)) clickTitle = prompt;
                                    if (string.IsNullOrEmpty(clickTitle)) clickTitle = "Canvas";

                                    string sourceKey = clickTitle;
                                    // With prompt text present, the key becomes "canvas|" + id +
                                    // "|" + prompt, so the same prompt clicked twice gives the
                                    // same key. Without prompt text, the title alone is the key.
                                    if (!string.IsNullOrEmpty(prompt)) sourceKey = "canvas|" + promptId + "|" + prompt;
                                    LaunchCanvasHereAsync(sourceKey, clickTitle, "https://gemini.google.com/app?XHmWWd=" + Uri.EscapeDataString(prompt), profileId);

                                    // Highlight baris saja (tanpa teal/biru pulsa) - beri tanda bahwa tadi klik prompt ini
                                    _pendingPromptId = promptId;
                                    PushPromptsToInternalWeb();
                                    SetActiveTopView("app");
                                }
                                else
                                {
                                    // The queued branch reads the active project of the chosen
                                    // profile. Its folder name is the project id, trimmed of a
                                    // trailing separator so that GetFileName does not return "".
                                    string activePromptProjectId = "";
                                    try
                                    {
                                        string profileFolder = Path.Combine(ConfigStore.ProfilesRootDir, profileId);
                                        string activeProjectPath = SharedProjectState.ResolveActiveProjectPath(profileFolder);
                                        if (!string.IsNullOrWhiteSpace(activeProjectPath) && Directory.Exists(activeProjectPath))
                                            activePromptProjectId = Path.GetFileName(activeProjectPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                                    }
                                    catch { }

                                    // For example, a folder named "local_abc" is local, so no
                                    // start state is written. A folder "p42" gives
                                    // writeActiveStateOnce true. No active folder gives false.
                                    bool activeProjectIsLocal = !string.IsNullOrWhiteSpace(activePromptProjectId) && activePromptProjectId.StartsWith("local_", StringComparison.OrdinalIgnoreCase);
                                    bool writeActiveStateOnce = !activeProjectIsLocal && !string.IsNullOrWhiteSpace(activePromptProjectId);
                                    string activeProjectTitle = "";
                                    // The project's prompts file supplies the title shown for the
                                    // start state. A missing or unreadable file leaves it "".
                                    try
                                    {
                                        string profileFolder = Path.Combine(ConfigStore.ProfilesRootDir, profileId);
                                        string activeProjectPath = SharedProjectState.ResolveActiveProjectPath(profileFolder);
                                        if (!string.IsNullOrEmpty(activeProjectPath) && Directory.Exists(activeProjectPath))
                                        {
                                            string promptJsonPath = Path.Combine(activeProjectPath, SharedProjectState.PromptsFileName);
                                            if (File.Exists(promptJsonPath))
                                            {
                                                string promptJsonText = File.ReadAllText(promptJsonPath);
                                                var ser = new JavaScriptSerializer();
                                                var current = ser.Deserialize<Dictionary<string, object>>(promptJsonText);
                                                if (current != null && current.ContainsKey("title")) activeProjectTitle = current["title"].ToString();
                                            }
                                        }
                                    }
                                    catch { }

                                    string cleanTitle = (msg.ContainsKey("cleanTitle") && msg["cleanTitle"] != null) ? msg["cleanTitle"].ToString().Trim() : "";
                                    // "cleanTitle" is preferred over "title". "Auto Send" is used
                                    // only when "title" is absent or null; a present but empty
                                    // title stays "".
                                    string pTitle = !string.IsNullOrEmpty(cleanTitle) ? cleanTitle :
                                        ((msg.ContainsKey("title") && msg["title"] != null) ? msg["title"].ToString().Trim() : "Auto Send");

                                    string jsonText = (msg.ContainsKey("jsonText") && msg["jsonText"] != null) ? msg["jsonText"].ToString().Trim() : "";
                                    string textOnlyPrompt = (msg.ContainsKey("textOnlyPrompt") && msg["textOnlyPrompt"] != null) ? msg["textOnlyPrompt"].ToString().Trim() : "";
                                    string zipName = (msg.ContainsKey("zipName") && msg["zipName"] != null) ? msg["zipName"].ToString().Trim() : "";
                                    string pDesc = (msg.ContainsKey("description") && msg["description"] != null) ? msg["description"].ToString().Trim() : "";

                                    ProfileItem defaultProfile = FindProfileById(profileId);
                                    // A profile missing from the config is stood in by a new
                                    // ProfileItem named "Profil " plus the upper-cased id. It is
                                    // only attached to the queue entry and is never added to the
                                    // config.
                                    if (defaultProfile == null) defaultProfile = new ProfileItem { Id = profileId, Name = "Profil " + profileId.ToUpper() };

                                    PromptFifoItem fifo = new PromptFifoItem
                                    {
                                        Id = "fifo_" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                                        Timestamp = DateTime.Now,
                                        PromptClickId = promptId,
                                        ProfileId = profileId,
                                        DefaultProfile = defaultProfile,
                                        Title = pTitle,
                                        Description = pDesc,
                                        JsonText = jsonText,
                                        TextOnlyPrompt = textOnlyPrompt,
                                        ZipName = zipName,
                                        FolderName = "",
                                        InitialActiveProjectTitle = activeProjectTitle
                                    };

                                    if (_activePromptFifo == null)
                                        _activePromptFifo = new List<PromptFifoItem>();

                                    _activePromptFifo.Add(fifo);

                                    // Started without awaiting. It resumes on the UI thread after
                                    // its delay, so the message handler returns at once.
                                    _ = TriggerPromptDelayedAsync(fifo, promptId, writeActiveStateOnce, pTitle, pDesc, jsonText, textOnlyPrompt, zipName);
                                }
                            }
                            else if (action == "project_started")
                            {
                                // "project_started" first restores the real project title through
                                // the title agent, unless the value is empty or starts with
                                // "__dupe__". It then marks the project as running on the page.
                                string projTitle = (msg.ContainsKey("title") && msg["title"] != null) ? msg["title"].ToString().Trim() : "";
                                string projId = (msg.ContainsKey("id") && msg["id"] != null) ? msg["id"].ToString().Trim() : "";
                                string restoreOriginal = (msg.ContainsKey("restoreOriginal") && msg["restoreOriginal"] != null)
                                    ? msg["restoreOriginal"].ToString().Trim() : "";
                                Console.WriteLine("[Jarvis] project_started title='" + projTitle + "' id='" + projId + "' restore='" + restoreOriginal + "'");

                                // project_started berarti Flow berhasil mengarahkan URL ke
                                // project baru → restore judul asli sekarang (rename tertunda dari fase generate,
                                // sehingga popup Cocok memakai judul benar dan title-matching Flow tidak gagal).
                                if (!string.IsNullOrEmpty(restoreOriginal) && !restoreOriginal.StartsWith("__dupe__", StringComparison.OrdinalIgnoreCase))
                                {
                                    try
                                    {
                                        string activePid = !string.IsNullOrEmpty(_activeProfileId) ? _activeProfileId : "flow_1";
                                        string folder = Path.Combine(ConfigStore.ProfilesRootDir, activePid);
                                        // Here the plain title string is passed as the title
                                        // argument with a null id. The completed and error
                                        // branches pass script expressions instead.
                                        ProfileAgentRunner.RunProjectTitleAgent(folder,
                                            _cfg != null ? _cfg.MultiLoginBrowser : null,
                                            GetActiveSite(),
                                            _cfg != null ? _cfg.AccessProfile : null,
                                            _cfg,
                                            activePid,
                                            restoreOriginal, null, false);
                                        Console.WriteLine("[Jarvis] project_started: restore judul asli → " + restoreOriginal);
                                    }
                                    catch { }
                                }

                                // Without a title no state entry is made, even when an id is
                                // present.
                                if (!string.IsNullOrEmpty(projTitle))
                                    SetActiveProjectsTriggerState("start", projTitle, null, projId);
                            }
                            else if (action == "project_completed")
                            {
                                // "project_completed" sets the status, drops the row highlight,
                                // marks the project stopped, and then re-runs the title agent for
                                // the project's folder.
                                string projTitle = (msg.ContainsKey("title") && msg["title"] != null) ? msg["title"].ToString().Trim() : "";
                                string projId = (msg.ContainsKey("id") && msg["id"] != null) ? msg["id"].ToString().Trim() : "";
                                Console.WriteLine("[Jarvis] project_completed title='" + projTitle + "' id='" + projId + "'");
                                // Status is set before the stop. "stop" leaves status untouched,
                                // so "completed" survives, while a later "start" would overwrite
                                // it with "running".
                                UpdateProjectStatusById(projId, "completed");
                                ClearHighlightById(projId);
                                if (!string.IsNullOrEmpty(projTitle))
                                    SetActiveProjectsTriggerState("stop", projTitle, null, projId);

                                // Progress 100% berarti generate selesai → rename project
                                // ke judul asli sekarang (menyusul rename duplikat __dupe__ di phase generate).
                                try
                                {
                                    string folder = "";
                                    // The folder is looked up by id first and by title second.
                                    // Both searches scan every profile's project folders.
                                    if (!string.IsNullOrEmpty(projId))
                                        folder = LocateProjectFolderById(projId);
                                    if (string.IsNullOrEmpty(folder))
                                        folder = LocateProjectFolderByTitle(projTitle);

                                    if (!string.IsNullOrEmpty(folder))
                                    {
                                        string jsonPath = Path.Combine(folder, SharedProjectState.PromptsFileName);
                                        // titleExpr and pidExpr are script expressions, not plain
                                        // values. By default the agent gets "document.title" and
                                        // "null". A saved title such as Cat Video is passed as the
                                        // quoted literal "Cat Video" produced by Serialize.
                                        string titleExpr = "document.title";
                                        string pidExpr = "null";
                                        if (File.Exists(jsonPath))
                                        {
                                            string jsonText = File.ReadAllText(jsonPath);
                                            var ser = new JavaScriptSerializer();
                                            var doc = ser.Deserialize<Dictionary<string, object>>(jsonText);
                                            if (doc != null)
                                            {
                                                string savedTitle = (doc.ContainsKey("title") && doc["title"] != null)
                                                    ? doc["title"].ToString().Trim() : "";
                                                // The message id wins over the id stored in the
                                                // file.
                                                string projKey = !string.IsNullOrEmpty(projId) ? projId
                                                    : (doc.ContainsKey("id") && doc["id"] != null)
                                                        ? doc["id"].ToString().Trim() : "";
                                                // A saved title still carrying the "__dupe__" prefix
                                                // is not used, so the agent falls back to the page's
                                                // current title.
                                                if (!string.IsNullOrEmpty(savedTitle) &&
                                                    !savedTitle.StartsWith("__dupe__", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    titleExpr = ser.Serialize(savedTitle);
                                                }
                                                if (!string.IsNullOrEmpty(projKey))
                                                    pidExpr = ser.Serialize(projKey);
                                            }
                                        }
                                        string activePid = !string.IsNullOrEmpty(_activeProfileId) ? _activeProfileId : "flow_1";
                                        string agentFolder = Path.Combine(ConfigStore.ProfilesRootDir, activePid);
                                        ProfileAgentRunner.RunProjectTitleAgent(agentFolder,
                                            _cfg != null ? _cfg.MultiLoginBrowser : null,
                                            GetActiveSite(),
                                            _cfg != null ? _cfg.AccessProfile : null,
                                            _cfg,
                                            activePid,
                                            titleExpr,
                                            pidExpr,
                                            false);
                                        Console.WriteLine("[Jarvis] project_completed: restore judul asli untuk folder " + folder);
                                    }
                                }
                                catch { }
                            }
                            else if (action == "project_error")
                            {
                                // "project_error" does the same work as "project_completed", with
                                // status "error".
                                string projTitle = (msg.ContainsKey("title") && msg["title"] != null) ? msg["title"].ToString().Trim() : "";
                                string projId = (msg.ContainsKey("id") && msg["id"] != null) ? msg["id"].ToString().Trim() : "";
                                Console.WriteLine("[Jarvis] project_error title='" + projTitle + "' id='" + projId + "'");
                                UpdateProjectStatusById(projId, "error");
                                ClearHighlightById(projId);
                                if (!string.IsNullOrEmpty(projTitle))
                                    SetActiveProjectsTriggerState("stop", projTitle, null, projId);

                                // project_error (sama persis dgn stop) → trigger restore judul asli
                                // dari flow_prompts.json (rename tertunda) agar title workspace tidak nyangkut duplikat.
                                try
                                {
                                    string folder = "";
                                    // Same lookup order as the completed branch: id, then title.
                                    if (!string.IsNullOrEmpty(projId))
                                        folder = LocateProjectFolderById(projId);
                                    if (string.IsNullOrEmpty(folder))
                                        folder = LocateProjectFolderByTitle(projTitle);

                                    if (!string.IsNullOrEmpty(folder))
                                    {
                                        string jsonPath = Path.Combine(folder, SharedProjectState.PromptsFileName);
                                        string titleExpr = "document.title";
                                        string pidExpr = "null";
                                        if (File.Exists(jsonPath))
                                        {
                                            string jsonText = File.ReadAllText(jsonPath);
                                            var ser = new JavaScriptSerializer();
                                            var doc = ser.Deserialize<Dictionary<string, object>>(jsonText);
                                            if (doc != null)
                                            {
                                                string savedTitle = (doc.ContainsKey("title") && doc["title"] != null)
                                                    ? doc["title"].ToString().Trim() : "";
                                                string projKey = !string.IsNullOrEmpty(projId) ? projId
                                                    : (doc.ContainsKey("id") && doc["id"] != null)
                                                        ? doc["id"].ToString().Trim() : "";
                                                if (!string.IsNullOrEmpty(savedTitle) &&
                                                    !savedTitle.StartsWith("__dupe__", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    titleExpr = ser.Serialize(savedTitle);
                                                }
                                                if (!string.IsNullOrEmpty(projKey))
                                                    pidExpr = ser.Serialize(projKey);
                                            }
                                        }
                                        string activePid = !string.IsNullOrEmpty(_activeProfileId) ? _activeProfileId : "flow_1";
                                        string agentFolder = Path.Combine(ConfigStore.ProfilesRootDir, activePid);
                                        ProfileAgentRunner.RunProjectTitleAgent(agentFolder,
                                            _cfg != null ? _cfg.MultiLoginBrowser : null,
                                            GetActiveSite(),
                                            _cfg != null ? _cfg.AccessProfile : null,
                                            _cfg,
                                            activePid,
                                            titleExpr,
                                            pidExpr,
                                            false);
                                        Console.WriteLine("[Jarvis] project_error: restore judul asli untuk folder " + folder);
                                    }
                                }
                                catch { }
                            }
                            else if (action == "toggle_mute")
                            {
                                // Flips one of two in-memory flags. They are not saved, so both
                                // start false again on the next run. Unknown targets are ignored.
                                string target = (msg.ContainsKey("target") && msg["target"] != null) ? msg["target"].ToString().Trim() : "";
                                if (target == "prompts-json-optimasi")
                                {
                                    SilentTrimMode = !SilentTrimMode;
                                    Console.WriteLine("[Jarvis] SilentTrimMode toggled: " + SilentTrimMode);
                                }
                                else if (target == "prompt-clean-title")
                                {
                                    SilentCleanTitleMode = !SilentCleanTitleMode;
                                    Console.WriteLine("[Jarvis] SilentCleanTitleMode toggled: " + SilentCleanTitleMode);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("[Jarvis] Web message error: " + ex.Message);
                        }
                    };
                    
                    // Runs after every navigation of the internal view, failed ones included. For
                    // the prompt workspace with a remote desktop address configured, it first
                    // rewrites that page's query string. It then pushes all host data again,
                    // because a newly loaded page starts empty.
                    _internalWebView.CoreWebView2.NavigationCompleted += async delegate
                    {
                        if (_cfg != null && !string.IsNullOrEmpty(_cfg.RemoteDesktopUrl) && _activeProfileId == "prompt_workspace")
                        {
                            try
                            {
                                string remoteUrl = _cfg.RemoteDesktopUrl.Trim();
                                string apiUrl = ApiClient.GetActiveApiUrl(_cfg);
                                string userName = !string.IsNullOrWhiteSpace(_cfg.UserName) ? _cfg.UserName.Trim() : "Admin Jarvis";
                                string token = _cfg.SessionToken ?? "";
                                string email = _cfg.UserEmail ?? "";
                                string vipPlan = _cfg != null && !string.IsNullOrWhiteSpace(_cfg.PlanLabel) ? _cfg.PlanLabel.Trim() : "";
                                // The script runs only on a remote-desktop page. It keeps each
                                // query value already present and fills the missing ones from
                                // config. role defaults to 'admin' and unlocked to '1', while base
                                // and license are only kept. For example, a query holding only
                                // role=user keeps that role and gains email, name, token, api,
                                // plan and unlocked. replaceState changes the address without
                                // reloading, and then the page's render functions run if defined.
                                string fixJs = "if (location.href.indexOf('remote-desktop') >= 0 && !location.href.startsWith('data:')) { " +
                                               "try { var p = new URLSearchParams(location.search); " +
                                               "var r = p.get('role'); " +
                                               "var m = p.get('email'); " +
                                               "var n = p.get('name'); " +
                                               "var tok = p.get('token'); " +
                                               "var api = p.get('api'); " +
                                               "var b = p.get('base'); " +
                                               "var plan = p.get('plan'); " +
                                               "var unlocked = p.get('unlocked'); " +
                                               "var lic = p.get('license'); " +
                                               "let np = new URLSearchParams(); " +
                                               "if(r) np.set('role', r); else np.set('role', 'admin'); " +
                                               "if(m) np.set('email', m); else np.set('email', '" + JsSafe(email) + "'); " +
                                               "if(n) np.set('name', n); else np.set('name', '" + JsSafe(userName) + "'); " +
                                               "if(tok) np.set('token', tok); else np.set('token', '" + JsSafe(token) + "'); " +
                                               "if(api) np.set('api', api); else np.set('api', '" + JsSafe(apiUrl) + "'); " +
                                               "if(b) np.set('base', b); " +
                                               "if(plan) np.set('plan', plan); else np.set('plan', '" + JsSafe(vipPlan) + "'); " +
                                               "if(unlocked) np.set('unlocked', unlocked); else np.set('unlocked', '1'); " +
                                               "if(lic) np.set('license', lic); " +
                                               "history.replaceState(null, null, '?' + np.toString()); " +
                                               "if (typeof syncRoleState === 'function') { syncRoleState(); } " +
                                               "if (typeof renderPermissionPanel === 'function') { renderPermissionPanel(); } " +
                                               "if (typeof renderDashboard === 'function') { renderDashboard(); } " +
                                               "} catch(e){ console.error('Fix Remote Desktop URL params failed:', e); } " +
                                               "}";
                                await _internalWebView.CoreWebView2.ExecuteScriptAsync(fixJs);
                            }
                            catch { }
                        }
                        // Each push calls a page function only if the page defines it, so one full
                        // set serves every internal page. The remote desktop sync is not awaited.
                        PushPromptsToInternalWeb();
                        _ = SyncRemoteDesktopConfigAsync();
                        PushAccessPermissionPreviewToInternalWeb();
                        PushResellerDataToInternalWeb();
                        PushAppPlusToolsToInternalWeb();
                        PushTutorialsToInternalWeb();
                        PushShopModulesToInternalWeb();
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// Decides which page origins may send messages. File pages must sit directly in the
        /// program's directory, not in a subfolder. Over http or https, localhost on any port is
        /// accepted. Over https, two fixed studio hosts and the Gemini host are accepted. Any
        /// origin matching the configured remote desktop address's scheme, host and port is
        /// accepted.
        /// </summary>
        private bool IsStudioMessageSource(string source)
        {
            Uri u;
            if (string.IsNullOrEmpty(source) || !Uri.TryCreate(source, UriKind.Absolute, out u)) return false;
            // The studio's own pages (prompt-library.html, kelas.html, …) are files beside the exe.
            if (u.IsFile) return string.Equals(Path.GetDirectoryName(u.LocalPath), AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            bool web = u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp;
            if (!web) return false;
            string host = u.Host ?? "";
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.Scheme == Uri.UriSchemeHttps &&
                (string.Equals(host, "studio.portal.example", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(host, "portal.example", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(host, "gemini.google.com", StringComparison.OrdinalIgnoreCase)))
                return true;
            Uri remote;
            if (_cfg != null && !string.IsNullOrWhiteSpace(_cfg.RemoteDesktopUrl) &&
                Uri.TryCreate(_cfg.RemoteDesktopUrl.Trim(), UriKind.Absolute, out remote) &&
                string.Equals(remote.Scheme, u.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(remote.Host, host, StringComparison.OrdinalIgnoreCase) && remote.Port == u.Port)
                return true;
            return false;
        }

        /// <summary>
        /// Creates a new environment object on every call, using ProfilesRootDir\profileId as the
        /// user data folder, so views of one profile share cookies and storage. Any failure gives
        /// null, and callers then use the default environment.
        /// </summary>
        private async Task<CoreWebView2Environment> GetOrCreateProfileEnvAsync(string profileId)
        {
            string folder = Path.Combine(ConfigStore.ProfilesRootDir, profileId);
            try
            {
                return await CoreWebView2Environment.CreateAsync(null, folder, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the query tail appended after a "?v=…" part, so it starts with "&amp;". Each
        /// value is percent-escaped; for example, the name "A B" becomes "A%20B". role and unlocked
        /// are fixed values.
        /// </summary>
        private string BuildApiQueryParams()
        {
            string userName = _cfg != null && !string.IsNullOrWhiteSpace(_cfg.UserName) ? _cfg.UserName.Trim() : "";
            string vipPlan = _cfg != null && !string.IsNullOrWhiteSpace(_cfg.PlanLabel) ? _cfg.PlanLabel.Trim() : "";
            return "&api=" + Uri.EscapeDataString(ApiClient.GetActiveApiUrl(_cfg)) +
                   "&token=" + Uri.EscapeDataString(_cfg.SessionToken ?? "") +
                   "&email=" + Uri.EscapeDataString(_cfg.UserEmail ?? "") +
                   "&name=" + Uri.EscapeDataString(userName) +
                   "&role=vip" +
                   "&plan=" + Uri.EscapeDataString(vipPlan) +
                   "&unlocked=1" +
                   "&license=" + Uri.EscapeDataString(_cfg.LicenseCode ?? "");
        }

        /// <summary>
        /// Sends the remote desktop settings to the page's configureRemoteDesktop. It starts from
        /// config values and then takes name, email, license and role from the whoami reply when
        /// that succeeds. A failed call keeps the config values.
        /// </summary>
        private async Task SyncRemoteDesktopConfigAsync()
        {
            if (_cfg == null || _internalWebView == null || _internalWebView.CoreWebView2 == null) return;

            string remoteUrl = NormalizeUrlFromInput(_cfg.RemoteDesktopUrl, "https://portal.example/remote-desktop");
            string userName = !string.IsNullOrWhiteSpace(_cfg.UserName) ? _cfg.UserName.Trim() : "Demo Member";
            string apiUrl = ApiClient.GetActiveApiUrl(_cfg);
            string token = _cfg.SessionToken != null ? _cfg.SessionToken.Trim() : "";
            string email = _cfg.UserEmail != null ? _cfg.UserEmail.Trim() : "";
            string license = ConfigStore.GenerateVerificationCode(_cfg.ActivePlanId, email);
            string vipPlan = !string.IsNullOrWhiteSpace(_cfg.PlanLabel) ? _cfg.PlanLabel.Trim() : "";
            string role = "vip";

            try
            {
                ApiEnvironmentConfig env = ApiClient.GetActiveEnvironment(_cfg);
                ApiWhoAmIResult who = await ApiClient.WhoAmIAsync(env, token);
                if (who != null && who.Ok)
                {
                    if (who.User != null)
                    {
                        if (!string.IsNullOrWhiteSpace(who.User.Name)) userName = who.User.Name.Trim();
                        if (!string.IsNullOrWhiteSpace(who.User.Email)) email = who.User.Email.Trim();
                        if (!string.IsNullOrWhiteSpace(who.User.LicenseCode)) license = who.User.LicenseCode.Trim();
                    }
                    string upperPlan = (who.PlanCode ?? "").ToUpperInvariant();
                    // PRO_MAX is tested before PRO because "PRO_MAX" contains "PRO". For example,
                    // "PRO_YEAR" gives "pro", "STANDARD_X" gives "standard_x", and any code
                    // matching nothing gives "vip".
                    if (upperPlan.Contains("PRO_MAX")) role = "pro_max";
                    else if (upperPlan.Contains("PRO")) role = "pro";
                    else if (upperPlan.Contains("STANDARD") || upperPlan.Contains("BASIC") || upperPlan.Contains("FREE")) role = upperPlan.ToLowerInvariant();
                    else if (upperPlan.Contains("TOKEN") || upperPlan.Contains("ADMIN") || upperPlan.Contains("VIP")) role = "vip";
                    else if (who.User != null && who.User.IsPro) role = "vip";
                    else role = "vip";
                    // The plan name from the reply is used only when the config has no plan label.
                    if (who.Plan != null && string.IsNullOrWhiteSpace(vipPlan))
                        vipPlan = who.Plan.Name ?? who.PlanCode ?? "";
                }
            }
            catch { }

            // Each value passes through JsSafe before it is placed inside single quotes. The call
            // is skipped when the page does not define the function.
            string js = "if (typeof configureRemoteDesktop === 'function') { configureRemoteDesktop({" +
                        "remoteUrl: '" + JsSafe(remoteUrl) + "'," +
                        "userName: '" + JsSafe(userName) + "'," +
                        "apiUrl: '" + JsSafe(apiUrl) + "'," +
                        "token: '" + JsSafe(token) + "'," +
                        "email: '" + JsSafe(email) + "'," +
                        "license: '" + JsSafe(license) + "'," +
                        "role: '" + JsSafe(role) + "'," +
                        "plan: '" + JsSafe(vipPlan) + "'" +
                        "}); }";
            try { await _internalWebView.CoreWebView2.ExecuteScriptAsync(js); } catch { }
        }

        /// <summary>
        /// Pulls the public plan catalog and, with a session token, the workspace extras, and
        /// merges both into _cfg. It saves and re-pushes page data only when something changed.
        /// Without the config switch it does nothing. Any exception ends the whole sync, so a
        /// failed catalog call also skips the extras.
        /// </summary>
        private async Task SyncCloudflareCatalogAsync(bool silent)
        {
            if (_cfg == null) return;
            if (!ApiClient.IsCloudflareControlEnabled(_cfg)) return;

            try
            {
                ApiEnvironmentConfig env = ApiClient.GetActiveEnvironment(_cfg);
                string token = _cfg.SessionToken != null ? _cfg.SessionToken.Trim() : "";

                ApiProductsResult plansRes = await ApiClient.GetPublicProductsAsync(env);
                if (plansRes != null && plansRes.Ok)
                {
                    CatalogSyncResult syncRes = ConfigStore.MergeCatalogPlansIntoConfig(_cfg, plansRes.Plans);
                    // Only added or updated plans trigger a save. Changed sites rebuild the
                    // sidebar and account strip. The update bar is offered on every successful
                    // catalog result.
                    if (syncRes != null && (syncRes.Added > 0 || syncRes.Updated > 0))
                    {
                        ConfigStore.Save(_cfg);
                        PushRecentOrdersOverridesToInternalWeb();
                    }
                    if (syncRes != null && syncRes.SitesChanged)
                    {
                        RebuildSidebarList();
                        RebuildAccountStrip();
                    }
                    if (syncRes != null) ShowUpdateNotificationBar(syncRes.LatestDesktopVersion, syncRes.DownloadFileUrl, syncRes.UpdateNotes);
                }

                if (!string.IsNullOrEmpty(token))
                {
                    ApiExtrasResult extrasRes = await ApiClient.GetWorkspaceExtrasAsync(env, token);
                    if (extrasRes != null && extrasRes.Ok)
                    {
                        bool changed = CloudflareClientState.ApplyCanvasAppPlusFromBackend(_cfg, extrasRes.ReferralLinkOverrides);

                        // ── Resync tiap-tiap toko jika sign-in terjadi tertinggal ──
                        ProfileItem pTok = FindProfileById(_activeProfileId ?? _cfg.ActiveProfileId);
                        if (pTok != null && extrasRes.StoreTokens != null && extrasRes.StoreTokens.Count > 0)
                        {
                            // A successful token apply saves at once. Saving again below when
                            // "changed" is also true rewrites the same config.
                            if (CloudflareClientState.TryApplyOpenAiStoreTokens(pTok, extrasRes.StoreTokens))
                            {
                                ConfigStore.Save(_cfg);
                            }
                        }

                        if (changed)
                        {
                            ConfigStore.Save(_cfg);
                            PushRecentOrdersOverridesToInternalWeb();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the active profile id when it belongs to the first "flow" site that has
        /// profiles, otherwise that site's first profile. "flow_1" is returned when no such site
        /// exists.
        /// </summary>
        private string GetActiveFlowSessionId()
        {
            if (_cfg != null && _cfg.Sites != null)
            {
                foreach (var site in _cfg.Sites)
                {
                    if (site.Id == "flow" && site.Profiles != null && site.Profiles.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(_activeProfileId))
                        {
                            foreach (var p in site.Profiles)
                            {
                                if (p.Id == _activeProfileId) return p.Id;
                            }
                        }
                        return site.Profiles[0].Id;
                    }
                }
            }
            return "flow_1";
        }

        /// <summary>
        /// Opens an app page inside the internal view. If the app page is already showing, it only
        /// brings it forward. Otherwise it sets the internal profile, ensures the view exists, maps
        /// the url marker to a page address, and navigates.
        /// </summary>
        private async Task OpenAppPlusHereAsync(string title, string url, string sessionId)
        {
            if (_showingInternalPage && url == "JARVIS_STUDIO_APP_PLUS" && _activeProfileId == "studio_app_plus")
            {
                if (_internalWebView != null) { _internalWebView.Visible = true; _internalWebView.BringToFront(); }
                SetActiveTopView("app");
                UpdateActiveWorkspaceHeader(title);
                return;
            }

            // This assignment also changes the profile read by the fallback branch below, which
            // therefore resolves projects under the "studio_app_plus" folder.
            _activeProfileId = "studio_app_plus";
            _showingInternalPage = true;

            await EnsureInternalWebViewAsync();
            if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
            {
                string apiParams = BuildApiQueryParams();
                string appUrl;
                if (url == "JARVIS_LINK_GENERATOR")
                {
                    appUrl = "https://studio.portal.example/link_generator.html?v=3.4.30";
                    // The role comes from the plan label: "pro max", "promax" or "pkoro" give
                    // "vip"; any other label containing "pro" gives "plus"; anything else gives
                    // "user". The max test runs first because "pro max" contains "pro".
                    string plan = _cfg != null ? (_cfg.PlanLabel ?? "").ToLowerInvariant() : "";
                    string role = "user";
                    if (plan.IndexOf("pro max") >= 0 || plan.IndexOf("promax") >= 0 || plan.IndexOf("pkoro") >= 0)
                        role = "vip";
                    else if (plan.IndexOf("pro") >= 0)
                        role = "plus";

                    // DateTime.Now.Ticks is added as a second "v" so each open gets a new address
                    // and the page is not served from cache.
                    appUrl += "&role=" + role + "&v=" + DateTime.Now.Ticks.ToString();
                }
                else if (url == "JARVIS_STUDIO_KELAS") appUrl = "https://studio.portal.example/tools/studio-kelas.html?v=5.14.82" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                                else if (url == "JARVIS_STUDIO_REMOTE_DESKTOP") appUrl = "https://portal.example/remote-desktop?v=" + DateTime.Now.Ticks.ToString();
                else if (url == "JARVIS_STUDIO_AVATAR")
                {
                    string userEmail = _cfg != null ? _cfg.UserEmail ?? "" : "";
                    string licCode = _cfg != null ? _cfg.LicenseCode ?? "" : "";
                    appUrl = "http://localhost/avatar_system/studio_avatar_v3.php?v=3.4.30&token=" + Uri.EscapeDataString(_cfg != null ? _cfg.SessionToken ?? "" : "") + "&license=" + Uri.EscapeDataString(licCode);
                }
                else if (url.IndexOf("JARVIS_SYNC|", StringComparison.OrdinalIgnoreCase) >= 0) {
                    // The session id is the text after the first '|'. For example, "…SYNC|abc"
                    // gives session_id=abc. The marker test is case-insensitive and may match
                    // anywhere in the string.
                    int pipeIdx = url.IndexOf('|');
                    string sessId = pipeIdx >= 0 ? url.Substring(pipeIdx + 1) : "";
                    appUrl = "https://studio.portal.example/app_plus_sync.html?session_id=" + Uri.EscapeDataString(sessId) + "&local_api=" + Uri.EscapeDataString("http://localhost/avatar_system") + "&v=5120&v=" + DateTime.Now.Ticks.ToString();
                }
                                else if (url == "JARVIS_STUDIO_APP_PLUS") appUrl = "https://studio.portal.example/app_plus.html?v=3.4.30" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                // A page address (a popup caught by OnNewWindowRequested) opens as it is.
                else if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) appUrl = url;
                else
                {
                    // With an active project folder, the sync page is opened for that project,
                    // embedded. Otherwise the plain app page is used.
                    string profileId = !string.IsNullOrEmpty(_activeProfileId) ? _activeProfileId : "flow_1";
                    string profileFolder = Path.Combine(ConfigStore.ProfilesRootDir, profileId);
                    string activeProjectPath = SharedProjectState.ResolveActiveProjectPath(profileFolder);
                    if (!string.IsNullOrEmpty(activeProjectPath) && Directory.Exists(activeProjectPath))
                    {
                        string projectId = Path.GetFileName(activeProjectPath);
                        appUrl = "https://studio.portal.example/app_plus_sync.html?session_id=" +
                                 Uri.EscapeDataString(projectId) + "&local_api=" +
                                 Uri.EscapeDataString("http://localhost/avatar_system") + "&embedded=1&v=5120" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                    }
                    else
                    {
                        appUrl = "https://studio.portal.example/app_plus.html?v=3.4.30" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                    }
                }

                // A failed Navigate is ignored and the view is still shown.
                try { _internalWebView.CoreWebView2.Navigate(appUrl); } catch { }
                _internalWebView.Visible = true;
                _internalWebView.BringToFront();
            }

            // Header and top view change even when the core failed to start, so the chrome still
            // reflects the choice.
            UpdateActiveWorkspaceHeader(title);
            SetActiveTopView("app");
        }

        /// <summary>
        /// Opens an app page in its own window with its own WebView2, on the environment of the
        /// sessionId profile folder. The url marker mapping matches OpenAppPlusHereAsync, except
        /// that plain http addresses are not passed through and fall to the project branch. Any
        /// failure shows a message box.
        /// </summary>
        private async Task OpenAppPlusPopupAsync(string title, string url, string sessionId)
        {
            try
            {
                Form popup = new Form();
                popup.Text = "App+ Generator - " + title + " (Jarvis AI Studio)";
                popup.Size = new Size(610, 760);
                popup.StartPosition = FormStartPosition.CenterScreen;
                popup.BackColor = UiTheme.BgWindow;
                popup.Icon = this.Icon;
                // The handle is created early so the dark title bar applies before the window
                // appears.
                UiTheme.EnableDarkTitleBar(popup.Handle);

                WebView2 wv = new WebView2();
                wv.Dock = DockStyle.Fill;
                popup.Controls.Add(wv);

                CoreWebView2Environment env = await GetOrCreateProfileEnvAsync(sessionId);
                if (env != null)
                    await wv.EnsureCoreWebView2Async(env);
                else
                    await wv.EnsureCoreWebView2Async();

                string apiParams = BuildApiQueryParams();
                string appUrl;
                if (url == "JARVIS_LINK_GENERATOR")
                {
                    appUrl = "https://studio.portal.example/link_generator.html?v=3.4.30";
                    string plan = _cfg != null ? (_cfg.PlanLabel ?? "").ToLowerInvariant() : "";
                    string role = "user";
                    if (plan.IndexOf("pro max") >= 0 || plan.IndexOf("promax") >= 0 || plan.IndexOf("pkoro") >= 0)
                        role = "vip";
                    else if (plan.IndexOf("pro") >= 0)
                        role = "plus";

                    appUrl += "&role=" + role + "&v=" + DateTime.Now.Ticks.ToString();
                }
                else if (url == "JARVIS_STUDIO_KELAS") appUrl = "https://studio.portal.example/tools/studio-kelas.html?v=5.14.84" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                                else if (url == "JARVIS_STUDIO_REMOTE_DESKTOP") appUrl = "https://portal.example/remote-desktop?v=" + DateTime.Now.Ticks.ToString();
                else if (url == "JARVIS_STUDIO_AVATAR")
                {
                    string userEmail = _cfg != null ? _cfg.UserEmail ?? "" : "";
                    string licCode = _cfg != null ? _cfg.LicenseCode ?? "" : "";
                    appUrl = "http://localhost/avatar_system/studio_avatar_v3.php?v=3.4.30&token=" + Uri.EscapeDataString(_cfg != null ? _cfg.SessionToken ?? "" : "") + "&license=" + Uri.EscapeDataString(licCode);
                }
                else if (url.IndexOf("JARVIS_SYNC|", StringComparison.OrdinalIgnoreCase) >= 0) {
                    int pipeIdx = url.IndexOf('|');
                    string sessId = pipeIdx >= 0 ? url.Substring(pipeIdx + 1) : "";
                    appUrl = "https://studio.portal.example/app_plus_sync.html?session_id=" + Uri.EscapeDataString(sessId) + "&local_api=" + Uri.EscapeDataString("http://localhost/avatar_system") + "&v=5120&v=" + DateTime.Now.Ticks.ToString();
                }
                                else if (url == "JARVIS_STUDIO_APP_PLUS") appUrl = "https://studio.portal.example/app_plus.html?v=3.4.30" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                else
                {
                    string profileId = !string.IsNullOrEmpty(_activeProfileId) ? _activeProfileId : "flow_1";
                    string profileFolder = Path.Combine(ConfigStore.ProfilesRootDir, profileId);
                    string activeProjectPath = SharedProjectState.ResolveActiveProjectPath(profileFolder);

                    if (!string.IsNullOrEmpty(activeProjectPath) && Directory.Exists(activeProjectPath))
                    {
                        string projectId = Path.GetFileName(activeProjectPath);
                        appUrl = "https://studio.portal.example/app_plus_sync.html?session_id=" +
                                 Uri.EscapeDataString(projectId) + "&local_api=" +
                                 Uri.EscapeDataString("http://localhost/avatar_system") + "&embedded=1&v=5120" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                    }
                    else
                    {
                        appUrl = "https://studio.portal.example/app_plus.html?v=3.4.30" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                    }
                }
                
                // Setting Source navigates the already initialised core. The window is shown only
                // after the page has started loading.
                wv.Source = new Uri(appUrl);
                popup.Show(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gagal membuka App+ WebView: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the prompt archive in the internal view. The target id is stored first; the push
        /// after navigation hands it to the page and clears it, so the row is highlighted once.
        /// </summary>
        private async Task OpenPromptLibraryAsync(string targetPromptId = "")
        {
            _pendingPromptId = targetPromptId ?? "";

            try
            {
                _activeProfileId = "prompt_workspace";
                _showingInternalPage = true;

                // Header and top view change before the await, so the chrome switches before the
                // page loads. "workspace" leaves all top buttons neutral.
                UpdateActiveWorkspaceHeader("HalamanProduk");
                SetActiveTopView("workspace");

                await EnsureInternalWebViewAsync();
                if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    string apiParams = BuildApiQueryParams();
                    string promptUrl = "https://studio.portal.example/tools/Prompts-JSON-Optimasi.html?v=3.4.30" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                    _internalWebView.CoreWebView2.Navigate(promptUrl);
                    _internalWebView.Visible = true;
                    _internalWebView.BringToFront();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gagal membuka Arsip Prompt Studio: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the reseller page in the internal view and marks the reseller button as active.
        /// </summary>
        private async Task OpenResellerPanelAsync()
        {
            try
            {
                _activeProfileId = "studio_reseller";
                _showingInternalPage = true;

                UpdateActiveWorkspaceHeader("Sistem Reseller & Marketer");
                SetActiveTopView("reseller");

                await EnsureInternalWebViewAsync();
                if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    string apiParams = BuildApiQueryParams();
                    string pageUrl = "https://studio.portal.example/tools/studio-reseller.html?v=3.4.30" + apiParams + "&v=" + DateTime.Now.Ticks.ToString();
                    _internalWebView.CoreWebView2.Navigate(pageUrl);
                    _internalWebView.Visible = true;
                    _internalWebView.BringToFront();
                    // This push runs against the page that is still loaded. The push on
                    // NavigationCompleted repeats it once the new page is ready.
                    PushResellerDataToInternalWeb();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gagal membuka Sistem Reseller: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Matches the config's user email against each reseller's email, trimmed and
        /// case-insensitive. A blank user email always gives null. The first match wins.
        /// </summary>
        private ResellerMemberItem FindResellerForActiveMember()
        {
            if (_cfg == null || _cfg.Resellers == null) return null;
            string email = (_cfg.UserEmail ?? "").Trim();
            foreach (ResellerMemberItem r in _cfg.Resellers)
            {
                if (r == null) continue;
                if (!string.IsNullOrEmpty(email) && string.Equals((r.Email ?? "").Trim(), email, StringComparison.OrdinalIgnoreCase))
                    return r;
            }
            return null;
        }

        /// <summary>
        /// A sale belongs to the member when its code equals the reseller's referral code or its
        /// email equals the member's email. Blank codes and emails never match.
        /// </summary>
        private bool SaleBelongsToMember(ResellerSaleItem sale, ResellerMemberItem reseller, string memberEmail)
        {
            if (sale == null) return false;
            if (reseller != null && !string.IsNullOrEmpty(reseller.ReferralCode) && string.Equals((sale.ResellerCode ?? "").Trim(), reseller.ReferralCode.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(memberEmail) && string.Equals((sale.ResellerEmail ?? "").Trim(), memberEmail.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// The same two-way match as for sales, applied to payouts.
        /// </summary>
        private bool PayoutBelongsToMember(ResellerPayoutItem payout, ResellerMemberItem reseller, string memberEmail)
        {
            if (payout == null) return false;
            if (reseller != null && !string.IsNullOrEmpty(reseller.ReferralCode) && string.Equals((payout.ResellerCode ?? "").Trim(), reseller.ReferralCode.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(memberEmail) && string.Equals((payout.ResellerEmail ?? "").Trim(), memberEmail.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Builds the reseller dashboard data and passes it to the page's updateResellerFromHost.
        /// Non-positive config values fall back to 500000 normal price, 250000 promo, 20 percent or
        /// 50000 fixed commission, and 50000 minimum withdrawal, so zero cannot be configured.
        /// </summary>
        private void PushResellerDataToInternalWeb()
        {
            try
            {
                if (_internalWebView == null || _internalWebView.CoreWebView2 == null || _cfg == null) return;
                // The serializer's default MaxJsonLength is 2,097,152 characters. Raising it to 10
                // MB keeps long sale and payout lists from failing to serialize.
                JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = 10 * 1024 * 1024 };

                string memberEmail = (_cfg.UserEmail ?? "").Trim();
                string memberName = !string.IsNullOrWhiteSpace(_cfg.UserName) ? _cfg.UserName.Trim() : "Demo Member";
                string baseUrl = !string.IsNullOrWhiteSpace(_cfg.ResellerBaseUrl) ? _cfg.ResellerBaseUrl.Trim() : "https://portal.example/beli";
                double normalPrice = _cfg.ResellerNormalPrice > 0 ? _cfg.ResellerNormalPrice : 500000;
                bool promoEnabled = _cfg.ResellerPromoEnabled;
                double promoPrice = _cfg.ResellerPromoPrice > 0 ? _cfg.ResellerPromoPrice : 250000;
                string promoCode = (_cfg.ResellerPromoCode ?? "").Trim().ToUpperInvariant();
                string promoLabel = (_cfg.ResellerPromoLabel ?? "").Trim();
                double effectivePrice = ConfigStore.GetEffectiveResellerPrice(_cfg);
                string commissionType = !string.IsNullOrWhiteSpace(_cfg.ResellerCommissionType) ? _cfg.ResellerCommissionType.Trim().ToLowerInvariant() : "percent";
                double commissionPercent = _cfg.ResellerCommissionPercent > 0 ? _cfg.ResellerCommissionPercent : 20.0;
                double commissionFixed = _cfg.ResellerCommissionFixed > 0 ? _cfg.ResellerCommissionFixed : 50000;
                double estimatedCommission = ConfigStore.ComputeCommissionPerSale(_cfg, 0);
                int minWithdraw = _cfg.ResellerMinWithdraw > 0 ? _cfg.ResellerMinWithdraw : 50000;
                // The campaign code goes into referral links only while the promo is on.
                string activeCampaignCode = promoEnabled ? promoCode : "";
                ResellerMemberItem reseller = FindResellerForActiveMember();
                string suggestedCode = (reseller != null && !string.IsNullOrWhiteSpace(reseller.ReferralCode))
                    ? reseller.ReferralCode
                    : ConfigStore.GenerateReferralCodeFromName(memberName, memberEmail, _cfg.Resellers);
                string suggestedLink = ConfigStore.BuildReferralUrl(baseUrl, suggestedCode, activeCampaignCode);
                // The stored reseller's link is refreshed in memory here but not saved.
                if (reseller != null)
                    reseller.ReferralLink = ConfigStore.BuildReferralUrl(baseUrl, reseller.ReferralCode, activeCampaignCode);

                List<ResellerSaleItem> sales = new List<ResellerSaleItem>();
                if (_cfg.ResellerSales != null)
                {
                    foreach (ResellerSaleItem s in _cfg.ResellerSales)
                    {
                        if (SaleBelongsToMember(s, reseller, memberEmail)) sales.Add(s);
                    }
                }

                List<ResellerPayoutItem> payouts = new List<ResellerPayoutItem>();
                if (_cfg.ResellerPayouts != null)
                {
                    foreach (ResellerPayoutItem p in _cfg.ResellerPayouts)
                    {
                        if (PayoutBelongsToMember(p, reseller, memberEmail)) payouts.Add(p);
                    }
                }

                Dictionary<string, object> dto = new Dictionary<string, object>();
                dto["memberName"] = memberName;
                dto["memberEmail"] = memberEmail;
                dto["baseUrl"] = baseUrl;
                dto["normalPrice"] = normalPrice;
                dto["promoEnabled"] = promoEnabled;
                dto["promoPrice"] = promoPrice;
                dto["promoCode"] = promoCode;
                dto["promoLabel"] = promoLabel;
                dto["effectivePrice"] = effectivePrice;
                dto["commissionType"] = commissionType;
                dto["commissionPercent"] = commissionPercent;
                dto["commissionFixed"] = commissionFixed;
                dto["estimatedCommission"] = estimatedCommission;
                dto["minWithdraw"] = minWithdraw;
                dto["registered"] = reseller != null;
                dto["reseller"] = reseller;
                dto["suggestedCode"] = suggestedCode;
                dto["suggestedLink"] = suggestedLink;
                dto["sales"] = sales;
                dto["payouts"] = payouts;

                string js = "if (typeof updateResellerFromHost === 'function') { updateResellerFromHost(" + ser.Serialize(dto) + "); }";
                _ = _internalWebView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        }

        /// <summary>
        /// Registers or updates the member as a reseller, matched by lower-cased email. An existing
        /// reseller keeps its referral code, and only a blank code is replaced. A new one goes to
        /// the front of the list. The config's user name and referral code follow the result, and
        /// the config is saved and pushed.
        /// </summary>
        private void HandleRegisterResellerMessage(Dictionary<string, object> msg)
        {
            if (_cfg == null) _cfg = ConfigStore.Load();
            if (_cfg.Resellers == null) _cfg.Resellers = new List<ResellerMemberItem>();

            string name = (msg.ContainsKey("name") && msg["name"] != null) ? msg["name"].ToString().Trim() : "";
            string email = (msg.ContainsKey("email") && msg["email"] != null) ? msg["email"].ToString().Trim().ToLowerInvariant() : "";
            string payout = (msg.ContainsKey("payout") && msg["payout"] != null) ? msg["payout"].ToString().Trim() : "";

            // Blank name and email fall back to config values, so the form can be sent empty.
            if (string.IsNullOrEmpty(name)) name = !string.IsNullOrWhiteSpace(_cfg.UserName) ? _cfg.UserName.Trim() : "Demo Member";
            if (string.IsNullOrEmpty(email)) email = (_cfg.UserEmail ?? "member@mail.example").Trim().ToLowerInvariant();

            // A fresh code is generated even for an existing reseller. It is discarded there when
            // that reseller already has a code.
            string code = ConfigStore.GenerateReferralCodeFromName(name, email, _cfg.Resellers);
            string baseUrl = !string.IsNullOrWhiteSpace(_cfg.ResellerBaseUrl) ? _cfg.ResellerBaseUrl.Trim() : "https://portal.example/beli";
            string campaignCode = _cfg.ResellerPromoEnabled ? (_cfg.ResellerPromoCode ?? "") : "";
            string link = ConfigStore.BuildReferralUrl(baseUrl, code, campaignCode);

            ResellerMemberItem existing = null;
            foreach (ResellerMemberItem r in _cfg.Resellers)
            {
                if (r != null && string.Equals((r.Email ?? "").Trim(), email, StringComparison.OrdinalIgnoreCase))
                {
                    existing = r;
                    break;
                }
            }

            if (existing != null)
            {
                existing.Name = name;
                existing.Email = email;
                if (string.IsNullOrWhiteSpace(existing.ReferralCode)) existing.ReferralCode = code;
                else code = existing.ReferralCode;
                existing.ReferralLink = ConfigStore.BuildReferralUrl(baseUrl, code, campaignCode);
                if (!string.IsNullOrWhiteSpace(payout)) existing.PayoutAccount = payout;
                // The status is set only when blank, so an existing status such as a suspension is
                // kept.
                if (string.IsNullOrWhiteSpace(existing.Status)) existing.Status = "Aktif";
            }
            else
            {
                ResellerMemberItem reg = new ResellerMemberItem
                {
                    Id = "res_" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                    Name = name,
                    Email = email,
                    ReferralCode = code,
                    ReferralLink = link,
                    PayoutAccount = payout,
                    Status = "Aktif",
                    RegisteredAt = DateTime.Now.ToString("yyyy-MM-dd")
                };
                _cfg.Resellers.Insert(0, reg);
            }

            _cfg.UserName = name;
            _cfg.ReferralCode = code;
            ConfigStore.Save(_cfg);
            PushResellerDataToInternalWeb();
        }

        /// <summary>
        /// Checks a withdrawal request in order: the member is registered, the amount reaches the
        /// minimum, method and account are given, and the balance covers it. Each failure posts its
        /// own message and stops. A passing request is stored as pending.
        /// </summary>
        private void HandleRequestResellerPayoutMessage(Dictionary<string, object> msg)
        {
            if (_cfg == null) _cfg = ConfigStore.Load();
            if (_cfg.ResellerPayouts == null) _cfg.ResellerPayouts = new List<ResellerPayoutItem>();

            ResellerMemberItem reseller = FindResellerForActiveMember();
            if (reseller == null)
            {
                PostResellerActionResult("reseller_payout_result", false, "Aktifkan profil Reseller Anda terlebih dahulu.");
                return;
            }

            double amount = 0;
            if (msg.ContainsKey("amount") && msg["amount"] != null)
            {
                // The amount is parsed with the current culture. Text that does not parse leaves
                // 0, which then fails the minimum check.
                double.TryParse(msg["amount"].ToString(), out amount);
            }

            string method = (msg.ContainsKey("method") && msg["method"] != null) ? msg["method"].ToString().Trim() : "";
            string accountNumber = (msg.ContainsKey("account_number") && msg["account_number"] != null) ? msg["account_number"].ToString().Trim() : "";
            // The reseller's name is used only when the key is absent or null. An empty string is
            // kept.
            string accountName = (msg.ContainsKey("account_name") && msg["account_name"] != null) ? msg["account_name"].ToString().Trim() : reseller.Name;

            int minWithdraw = _cfg.ResellerMinWithdraw > 0 ? _cfg.ResellerMinWithdraw : 50000;
            // For example, with the default minimum, 49999 is refused and 50000 passes this check.
            if (amount < minWithdraw)
            {
                PostResellerActionResult("reseller_payout_result", false, "Minimal pencairan adalah Rp " + minWithdraw.ToString("N0"));
                return;
            }
            if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(accountNumber))
            {
                PostResellerActionResult("reseller_payout_result", false, "Metode (Bank / E-Wallet) dan nomor tujuan wajib diisi.");
                return;
            }

            double totalEarned = 0;
            string memberEmail = (_cfg.UserEmail ?? "").Trim();
            if (_cfg.ResellerSales != null)
            {
                foreach (ResellerSaleItem s in _cfg.ResellerSales)
                {
                    if (SaleBelongsToMember(s, reseller, memberEmail) && !string.Equals((s.Status ?? "").Trim(), "Dibatalkan", StringComparison.OrdinalIgnoreCase))
                    {
                        totalEarned += s.CommissionAmount;
                    }
                }
            }

            double totalWithdrawn = 0;
            foreach (ResellerPayoutItem p in _cfg.ResellerPayouts)
            {
                if (PayoutBelongsToMember(p, reseller, memberEmail) && !string.Equals((p.Status ?? "").Trim(), "Ditolak", StringComparison.OrdinalIgnoreCase))
                {
                    totalWithdrawn += p.Amount;
                }
            }

            // Balance equals commissions from non-cancelled sales minus all payouts not rejected;
            // pending ones count as withdrawn. For example, sales of 60000 and 40000 with a
            // pending payout of 30000 leave 70000. A request of 80000 is refused, and 70000
            // passes.
            double balance = totalEarned - totalWithdrawn;
            if (amount > balance)
            {
                PostResellerActionResult("reseller_payout_result", false, "Saldo komisi Anda tidak mencukupi.");
                return;
            }

            _cfg.ResellerPayouts.Insert(0, new ResellerPayoutItem
            {
                Id = "pay_" + DateTime.Now.ToString("yyyyMMddHHmmss"),
                Date = DateTime.Now.ToString("yyyy-MM-dd"),
                ResellerCode = reseller.ReferralCode,
                ResellerEmail = reseller.Email,
                Amount = amount,
                Method = method,
                AccountNumber = accountNumber,
                AccountName = accountName,
                Status = "Menunggu"
            });

            ConfigStore.Save(_cfg);
            PushResellerDataToInternalWeb();
            PostResellerActionResult("reseller_payout_result", true, "Pengajuan pencairan komisi berhasil dikirim!");
        }

        /// <summary>
        /// Sends a JSON object to the page as a web message, for its message listener to read.
        /// Nothing is sent when the core is missing.
        /// </summary>
        private void PostResellerActionResult(string actionName, bool success, string message)
        {
            try
            {
                if (_internalWebView == null || _internalWebView.CoreWebView2 == null) return;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["action"] = actionName;
                data["success"] = success;
                data["message"] = message;
                _internalWebView.CoreWebView2.PostWebMessageAsJson(ser.Serialize(data));
            }
            catch { }
        }

        /// <summary>
        /// Sends the full prompt list and the pending id to the page's updatePromptsFromHost. The
        /// pending id is cleared before the script runs, so it is delivered at most once, even if
        /// the page lacks the function.
        /// </summary>
        private void PushPromptsToInternalWeb()
        {
            try
            {
                if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = 10 * 1024 * 1024 };
                    string json = ser.Serialize(_cfg.Prompts ?? new List<PromptItem>());
                    string pendingJson = ser.Serialize(_pendingPromptId ?? "");

                    string js = "if (typeof updatePromptsFromHost === 'function') { updatePromptsFromHost(" + json + ", " + pendingJson + "); }";
                    _pendingPromptId = "";
                    _ = _internalWebView.CoreWebView2.ExecuteScriptAsync(js);
                }
            }
            catch { }
        }

        /// <summary>A prompt queued by "copy_and_auto_send" until it is sent to Flow.</summary>
        private sealed class PromptFifoItem
        {
            /// <summary>
            /// The id uses one-second resolution and is not unique. Removal relies on reference
            /// equality of the instance.
            /// </summary>
            public string Id { get; set; }
            public DateTime Timestamp { get; set; }
            public string PromptClickId { get; set; }
            public string ProfileId { get; set; }
            public ProfileItem DefaultProfile { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string JsonText { get; set; }
            public string TextOnlyPrompt { get; set; }
            public string ZipName { get; set; }
            public string FolderName { get; set; }
            /// <summary>
            /// The active project's title when the prompt was queued. TriggerPromptDelayedAsync
            /// shows it as the start title in place of the clicked title.
            /// </summary>
            public string InitialActiveProjectTitle { get; set; }
        }

        /// <summary>
        /// Created on first use by "copy_and_auto_send". Entries leave the list once
        /// TriggerPromptDelayedAsync has run for them.
        /// </summary>
        private List<PromptFifoItem> _activePromptFifo;

        // Toggled by the internal pages' mute buttons ("toggle_mute").
        private bool SilentTrimMode { get; set; }
        private bool SilentCleanTitleMode { get; set; }

        // Projects the internal pages started, by id (or title): title, state and status.
        private readonly Dictionary<string, Dictionary<string, object>> _projectTriggerStates = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>
        /// Sends a queued prompt to its Flow account: after the clipboard settles the account's
        /// view is shown and the prompt is typed into its editor and sent. The queue entry is then
        /// done and the prompt row is highlighted.
        /// </summary>
        private async Task TriggerPromptDelayedAsync(PromptFifoItem fifo, string promptId, bool writeActiveStateOnce, string title, string description, string jsonText, string textOnlyPrompt, string zipName)
        {
            // The wait gives the clipboard time to settle before the editor is used.
            await Task.Delay(1500);
            if (writeActiveStateOnce) SetActiveProjectsTriggerState("start", !string.IsNullOrEmpty(fifo.InitialActiveProjectTitle) ? fifo.InitialActiveProjectTitle : title, null, promptId);

            string profileId = fifo.ProfileId;
            // If the queued profile has no open view, the first flow profile with an open view is
            // used. If there is none, no text is typed, but the entry is still removed and the
            // highlight pushed.
            if (!_webViews.ContainsKey(profileId ?? ""))
            {
                WorkspaceSite flow = AppPlusToolInjector.FindFlowSite(_cfg);
                ProfileItem open = flow != null ? flow.Profiles.Find(p => _webViews.ContainsKey(p.Id)) : null;
                profileId = open != null ? open.Id : null;
            }
            if (profileId != null)
            {
                _activeProfileId = profileId;
                ShowActiveOrHome();
                // Text-only prompt text is preferred; the JSON text is used only when that is
                // empty.
                PutTextInEditor(!string.IsNullOrEmpty(textOnlyPrompt) ? textOnlyPrompt : jsonText, true);
            }
            if (_activePromptFifo != null) _activePromptFifo.Remove(fifo);
            _pendingPromptId = promptId ?? "";
            PushPromptsToInternalWeb();
        }

        /// <summary>
        /// Returns the state entry for a project, creating it when missing. The key is the id, or
        /// the title when the id is empty. For example, title "Cat" with no id keys "Cat", and a
        /// later call with id "p1" makes a second entry. Nothing here removes entries.
        /// </summary>
        private Dictionary<string, object> GetProjectTriggerState(string id, string title)
        {
            string key = !string.IsNullOrEmpty(id) ? id : (title ?? "");
            Dictionary<string, object> st;
            if (!_projectTriggerStates.TryGetValue(key, out st))
            {
                st = new Dictionary<string, object> { { "id", id ?? "" }, { "title", title ?? "" }, { "state", "" }, { "status", "" } };
                _projectTriggerStates[key] = st;
            }
            return st;
        }

        /// <summary>Marks a project started ("start") or stopped ("stop") and shows it on the page.</summary>
        private void SetActiveProjectsTriggerState(string state, string title, string folder, string id)
        {
            Dictionary<string, object> st = GetProjectTriggerState(id, title);
            if (!string.IsNullOrEmpty(title)) st["title"] = title;
            st["state"] = state;
            if (state == "start") st["status"] = "running";
            PushProjectStatesToInternalWeb();
        }

        /// <summary>
        /// An empty id is ignored. An unknown id gets a new entry with an empty title.
        /// </summary>
        private void UpdateProjectStatusById(string id, string status)
        {
            if (string.IsNullOrEmpty(id)) return;
            GetProjectTriggerState(id, "")["status"] = status;
            PushProjectStatesToInternalWeb();
        }

        /// <summary>Drops the row highlight that a prompt click left for this id.</summary>
        private void ClearHighlightById(string id)
        {
            // The highlight is cleared only when it belongs to this id. Another prompt's pending
            // highlight is kept.
            if (!string.IsNullOrEmpty(id) && _pendingPromptId == id) _pendingPromptId = "";
        }

        /// <summary>
        /// Sends every state entry as one list to the page's updateProjectStatesFromHost.
        /// </summary>
        private void PushProjectStatesToInternalWeb()
        {
            if (_internalWebView == null || _internalWebView.CoreWebView2 == null) return;
            try
            {
                string json = new JavaScriptSerializer().Serialize(new List<Dictionary<string, object>>(_projectTriggerStates.Values));
                _ = _internalWebView.CoreWebView2.ExecuteScriptAsync("if (typeof updateProjectStatesFromHost === 'function') { updateProjectStatesFromHost(" + json + "); }");
            }
            catch { }
        }

        /// <summary>The project folder (under any profile) named by id or whose flow_prompts.json has that id.</summary>
        private string LocateProjectFolderById(string id)
        {
            return LocateProjectFolder((dir, doc) => string.Equals(Path.GetFileName(dir), id, StringComparison.OrdinalIgnoreCase)
                || (doc != null && doc.ContainsKey("id") && doc["id"] != null && doc["id"].ToString().Trim() == id));
        }

        /// <summary>
        /// Exact, case-sensitive title match after trimming the stored title. An empty title
        /// returns "" without scanning.
        /// </summary>
        private string LocateProjectFolderByTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            return LocateProjectFolder((dir, doc) => doc != null && doc.ContainsKey("title") && doc["title"] != null && doc["title"].ToString().Trim() == title);
        }

        /// <summary>
        /// Scans two levels, profile folders and then their project folders, and returns the first
        /// folder whose prompts file passes the match. Enumeration order decides between
        /// duplicates. An unreadable or invalid file passes a null document, so a match on the
        /// folder name still works. A missing root folder throws to the caller.
        /// </summary>
        private string LocateProjectFolder(Func<string, Dictionary<string, object>, bool> match)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            foreach (string profileDir in Directory.GetDirectories(ConfigStore.ProfilesRootDir))
            {
                foreach (string dir in Directory.GetDirectories(profileDir))
                {
                    string file = Path.Combine(dir, SharedProjectState.PromptsFileName);
                    if (!File.Exists(file)) continue;
                    Dictionary<string, object> doc = null;
                    try { doc = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); } catch { }
                    if (match(dir, doc)) return dir;
                }
            }
            return "";
        }

        /// <summary>A typed address as an absolute URL (https:// added), or the fallback when blank.</summary>
        private static string NormalizeUrlFromInput(string input, string fallback)
        {
            string u = (input ?? "").Trim();
            if (u.Length == 0) return fallback;
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) u = "https://" + u;
            return u;
        }

        /// <summary>Shows the member's access (plan, expiry, days left) on the internal page.</summary>
        private void PushAccessPermissionPreviewToInternalWeb()
        {
            if (_internalWebView == null || _internalWebView.CoreWebView2 == null || _cfg == null) return;
            try
            {
                AccessCheckResult access = ConfigStore.EvaluateLocalMemberAccess(_cfg, _cfg.UserEmail, "", DateTime.UtcNow);
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "email", _cfg.UserEmail ?? "" }, { "verified", access.Verified }, { "reason", access.Reason ?? "" },
                    { "plan", access.PlanName ?? "" }, { "expiry", access.ExpiryDisplay ?? "" }, { "daysLeft", access.DaysLeft }
                });
                _ = _internalWebView.CoreWebView2.ExecuteScriptAsync("if (typeof updateAccessFromHost === 'function') { updateAccessFromHost(" + json + "); }");
            }
            catch { }
        }

        /// <summary>Re-pushes everything the open internal page shows after the backend changed the config.</summary>
        private void PushRecentOrdersOverridesToInternalWeb()
        {
            if (!_showingInternalPage || _internalWebView == null || _internalWebView.CoreWebView2 == null) return;
            PushAppPlusToolsToInternalWeb();
            PushPromptsToInternalWeb();
            PushTutorialsToInternalWeb();
            PushShopModulesToInternalWeb();
            PushResellerDataToInternalWeb();
        }
    }
}
