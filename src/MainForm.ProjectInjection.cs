/*
 * Delivers a project JSON text into an App+ module page hosted in a WebView2 control.
 * TryLoadSavedStoreItemToActiveFormAsync reads a saved project, copies it to the clipboard and
 * injects it at once when the open module already shows a fitting app type and mode. Otherwise
 * ResolveAndLaunchAppModuleAsync picks a module URL, stores the JSON in the pending fields and
 * opens the module. A WinForms timer then calls FlushPendingProjectInjectionAsync, which uses
 * TryInjectProjectIntoWebViewAsync, until an injection succeeds or the attempt limit is reached. A
 * non-empty _pendingProjectJson means an injection is still owed, and clearing it ends the
 * retries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs one async script in the main document and, if no target is confirmed there, in each
        /// cached frame of the same CoreWebView2, returning true at the first document that holds
        /// an import target. The script prefers the page's project bridge. Otherwise it fills the
        /// import file input with a File built from the text and fires its change event, so the
        /// page's own handler reads the file.
        /// </summary>
        public async Task<bool> TryInjectProjectIntoWebViewAsync(WebView2 wv, string rawJson, string fileName)
        {
            // Empty JSON is refused here, so callers can use an empty string to mean nothing is
            // pending.
            if (wv == null || wv.CoreWebView2 == null || string.IsNullOrEmpty(rawJson)) return false;
            // The length limit is raised so that large project texts can be serialized without
            // hitting the serializer's default cap.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // Serializing the string yields a quoted, escaped JavaScript string literal, so quotes
            // and line breaks inside the JSON cannot break the script it is joined into.
            string rawJs = serializer.Serialize(rawJson);
            string fnJs = serializer.Serialize(fileName ?? "project.json");

            // Urutan: bridge resmi -> fallback file-bridge
            string script =
                "(async function(raw,fn){" +
                "if(window.__jarvisProjectBridge && window.__jarvisProjectBridge.importJsonText){" +
                "try{ await window.__jarvisProjectBridge.importJsonText(raw); return true; }catch(e){}" +
                "}" +
                "var inp=document.getElementById('import-project-file')||document.getElementById('project-import-input');" +
                "if(!inp)return false;" +
                "try{var dt=new DataTransfer();dt.items.add(new File([raw],fn||'project.json',{type:'application/json'}));" +
                "inp.value='';inp.files=dt.files;" +
                "inp.dispatchEvent(new Event('change',{bubbles:true}));return true;}catch(e){return false;}" +
                "})(" + rawJs + "," + fnJs + ");";
            // True when the document holds the project bridge or an import input.
            const string targetCheck = "!!(window.__jarvisProjectBridge || document.getElementById('import-project-file') || document.getElementById('project-import-input'))";

            try
            {
                string r = await wv.CoreWebView2.ExecuteScriptAsync(script);
                string res = r == null ? "" : r.Trim('"');
                // ExecuteScriptAsync returns the script's result as JSON. An async function
                // returns a Promise, which comes back as "{}" before the import has finished, so
                // neither "{}" nor "true" is taken alone. The follow-up check only confirms that a
                // bridge or an import input exists in the main document.
                if (res == "true" || res == "{}") {
                    try {
                        string chk = await wv.CoreWebView2.ExecuteScriptAsync(targetCheck);
                        string c = chk == null ? "" : chk.Trim('"');
                        if (c == "true") return true;
                    } catch { }
                }
            }
            catch { }

            // _webViewFrames maps a CoreWebView2 to its known frames. When there is no entry, the
            // frame pass is skipped and the method returns false.
            List<CoreWebView2Frame> frames = null;
            if (_webViewFrames.TryGetValue(wv.CoreWebView2, out List<CoreWebView2Frame> cached))
            {
                // The list is copied under its own lock, so the loop below walks a snapshot rather
                // than the shared list while its awaits run.
                lock (cached) frames = new List<CoreWebView2Frame>(cached);
            }
            if (frames != null)
            {
                // Frames are tried in cached order, and a frame whose script throws is skipped.
                foreach (var frame in frames)
                {
                    try
                    {
                        string fr = await frame.ExecuteScriptAsync(script);
                        string rr = fr == null ? "" : fr.Trim('"');
                        // As in the main document, "{}" is the async script's Promise, so success
                        // then needs an import target in this frame.
                        if (rr == "{}")
                            rr = ((await frame.ExecuteScriptAsync(targetCheck)) ?? "").Trim('"');
                        if (rr == "true") return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses the module URL in a fixed order: explicit appUrl, then a bundled HTML file named
        /// from the mode, then the first App+ tool whose text matches the mode, then the first App+
        /// tool with a URL. It then queues injectJson for the retry timer and opens the module. Any
        /// exception is swallowed, so a failure shows no message.
        /// </summary>
        public async Task ResolveAndLaunchAppModuleAsync(string mode, string appUrl, string appTitle, string sessionId, string injectJson, string fileName)
        {
            // Kalau template punya appUrl/appTitle sendiri (string), itu PRIORITAS mutlak.
            // JANGAN diganti tombol App+ pertama / cocokin mode — itu bikin salah modul.
            try
            {
                string explicitUrl = appUrl ?? "";
                string explicitTitle = appTitle ?? "";

                // Example: mode "animasi_fakta_unik" selects animasi_fakta_unik.html. Any other
                // animasi mode, or a JSON carrying the JARVIS_ANIMASI_STUDIO marker, falls to
                // animasi_detailing.html. An unknown non-animasi mode falls to
                // affiliate_detailing.html.
                if (string.IsNullOrEmpty(explicitUrl))
                {
                    // fallback hanya kalau TIDAK ada appUrl di JSON
                    string html = (mode ?? "").StartsWith("animasi_", StringComparison.OrdinalIgnoreCase) || (injectJson ?? "").Contains("JARVIS_ANIMASI_STUDIO")
                        ? (mode == "animasi_storyboard" ? "animasi_storyboard.html" : mode == "animasi_object_talk" ? "animasi_object_talk.html" : mode == "animasi_fakta_unik" ? "animasi_fakta_unik.html" : "animasi_detailing.html")
                        : (mode == "review_model" ? "affiliate_review_model.html" : mode == "tanpa_wajah" ? "affiliate_tanpa_wajah.html" : mode == "fashion_model" ? "affiliate_fashion_model.html" : mode == "suasana_lokasi" ? "affiliate_suasana_lokasi.html" : mode == "foto_to_flow" ? "affiliate_foto_to_flow.html" : mode == "instant" ? "affiliate_instant.html" : mode == "live_host" ? "affiliate_live_host.html" : mode == "pov" ? "affiliate_pov.html" : "affiliate_detailing.html");
                    string localModule = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, html);
                    // The bundled file is used only when it exists next to the executable.
                    // Otherwise the URL stays empty and the App+ list is searched.
                    if (File.Exists(localModule))
                    {
                        explicitUrl = localModule;
                        // The title comes from the file name, so "affiliate_pov.html" becomes
                        // "AFFILIATE POV".
                        if (string.IsNullOrEmpty(explicitTitle)) explicitTitle = Path.GetFileNameWithoutExtension(html).Replace('_', ' ').ToUpperInvariant();
                    }
                }

                // cocokin dari App+ HANYA kalau appUrl kosong
                if (string.IsNullOrEmpty(explicitUrl) && _cfg != null && _cfg.AppPlusTools != null)
                {
                    string want = (mode ?? "").ToLowerInvariant();
                    foreach (var item in _cfg.AppPlusTools)
                    {
                        if (item == null || string.IsNullOrWhiteSpace(item.Url)) continue;
                        // hay joins the title, headline, category and URL in lower case, so a mode
                        // or keyword found in any of them counts.
                        string hay = ((item.Title ?? "") + " " + (item.Headline ?? "") + " " + (item.Category ?? "") + " " + (item.Url ?? "")).ToLowerInvariant();
                        // The first clause matches the raw mode text anywhere in hay, and "all" or
                        // empty modes skip it. The other clauses add keywords for modes whose
                        // labels differ from their id; for example, mode "fashion_model" also
                        // matches a tool whose text contains "baju". The first matching tool in
                        // list order wins.
                        bool match =
                            (!string.IsNullOrEmpty(want) && want != "all" && hay.Contains(want)) ||
                            (want == "animasi_storyboard" && hay.Contains("storyboard")) ||
                            (want == "animasi_object_talk" && (hay.Contains("object talk") || hay.Contains("objek bicara"))) ||
                            (want == "animasi_fakta_unik" && hay.Contains("fakta unik")) ||
                            (want == "animasi_detailing" && hay.Contains("animasi") && hay.Contains("detail")) ||
                            (want == "review_model" && (hay.Contains("review") || hay.Contains("model lengkap"))) ||
                            (want == "tanpa_wajah" && hay.Contains("tanpa wajah")) ||
                            (want == "fashion_model" && (hay.Contains("fashion") || hay.Contains("baju"))) ||
                            (want == "suasana_lokasi" && (hay.Contains("suasana") || hay.Contains("estetik"))) ||
                            (want == "foto_to_flow" && (hay.Contains("foto jadi video") || hay.Contains("foto to flow")));
                        if (match)
                        {
                            explicitUrl = item.Url;
                            explicitTitle = item.Title;
                            break;
                        }
                    }
                    // As a last resort, the first tool with a non-blank URL is taken whatever its
                    // text, so any configured tool prevents the message box.
                    if (string.IsNullOrEmpty(explicitUrl) && _cfg.AppPlusTools.Count > 0)
                    {
                        foreach (var item in _cfg.AppPlusTools)
                        {
                            if (item != null && !string.IsNullOrWhiteSpace(item.Url)) { explicitUrl = item.Url; explicitTitle = item.Title; break; }
                        }
                    }
                }

                // Reached only when no bundled file and no usable App+ tool exist. Nothing is
                // queued or opened.
                if (string.IsNullOrEmpty(explicitUrl))
                {
                    MessageBox.Show("JSON sudah disalin ke Clipboard.\nBuka modul di App+ lalu klik Import JSON / Template -> Paste Clipboard atau Muat dari Teks.",
                        "Jarvis AI Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // A repeat call replaces any earlier pending JSON and restarts the attempt count,
                // so the timer retries while the new module page is still loading.
                _pendingProjectJson = injectJson ?? "";
                _pendingProjectFileName = fileName ?? "project.json";
                _projectInjectAttempts = 0;
                // The timer and its Tick handler are created once and reused by later calls, so
                // the handler is attached only once.
                if (_projectInjectTimer == null)
                {
                    _projectInjectTimer = new System.Windows.Forms.Timer { Interval = 650 };
                    _projectInjectTimer.Tick += async (ts, te) =>
                    {
                        _projectInjectAttempts++;
                        // Attempts 1 to 20 each run a flush, and the 21st tick stops the timer and
                        // drops the JSON. Retries therefore span at least 20 × 650 ms = 13 s, plus
                        // the flush times.
                        if (string.IsNullOrEmpty(_pendingProjectJson) || _projectInjectAttempts > 20)
                        {
                            _projectInjectTimer.Stop();
                            _pendingProjectJson = "";
                            return;
                        }
                        // The timer waits while a flush runs, so flushes never overlap.
                        _projectInjectTimer.Stop();
                        await FlushPendingProjectInjectionAsync();
                        if (!string.IsNullOrEmpty(_pendingProjectJson)) _projectInjectTimer.Start();
                    };
                }
                // Start is called before the module opens, so ticks run on the UI thread while the
                // launch below is awaited.
                _projectInjectTimer.Start();

                // An empty sessionId falls back to the active flow session.
                string flowSessionId = !string.IsNullOrEmpty(sessionId) ? sessionId : GetActiveFlowSessionId();
                await LaunchCanvasHereAsync("app", !string.IsNullOrEmpty(explicitTitle) ? explicitTitle : "App+ Studio", explicitUrl, flowSessionId);
            }
            catch { }
        }

        /// <summary>
        /// Tries one injection of the pending JSON into the module webview, falling back to the
        /// current webview. On failure the pending state is kept, so the next timer tick retries.
        /// </summary>
        public async Task FlushPendingProjectInjectionAsync()
        {
            if (string.IsNullOrEmpty(_pendingProjectJson)) return;
            var wv = await FindTargetModuleWebViewAsync();
            if (wv == null) wv = GetCurrentWebView();
            if (wv == null || wv.CoreWebView2 == null) return;
            bool ok = await TryInjectProjectIntoWebViewAsync(wv, _pendingProjectJson, _pendingProjectFileName);
            if (ok)
            {
                // Clearing the JSON also makes any later tick stop the timer itself. The toast
                // shows only when the drawer page is ready.
                _pendingProjectJson = "";
                _pendingProjectFileName = "";
                if (_projectInjectTimer != null) _projectInjectTimer.Stop();
                if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
                {
                    try { await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.showToast){window.showToast('Project berhasil dimuat ke modul App+!');}"); } catch { }
                }
            }
        }

        /// <summary>
        /// Loads a saved project by id into the open App+ module when that module's type and
        /// sub-mode fit the project. Otherwise it hands the project to
        /// ResolveAndLaunchAppModuleAsync to open a fitting module. A missing item or file ends the
        /// method silently, and exceptions are swallowed.
        /// </summary>
        private async Task TryLoadSavedStoreItemToActiveFormAsync(string id)
        {
            try
            {
                var item = FindSavedStoreItem("project", id);
                if (item == null) return;
                string dir = GetSavedStoreDir("project");
                string path = Path.Combine(dir, item.storedFile ?? "");
                if (!File.Exists(path)) return;
                string json = File.ReadAllText(path, Encoding.UTF8);
                // The JSON goes to the clipboard first, so it stays available for pasting by hand
                // even if injection and the launch both fail.
                try { Clipboard.SetText(json); } catch { }

                // JANGAN muat diam-diam ke canvas/workspace. Template App+ -> paksa masuk modul App+ (app), bukan webview lain.
                WebView2 wv = await FindTargetModuleWebViewAsync();
                if (wv != null && wv.CoreWebView2 != null)
                {
                    // The result is a JSON string with surrounding quotes, such as
                    // "animasi:storyboard", or an empty quoted string when the page has no bridge.
                    // In that case neither type flag is set and the project goes to the launch
                    // path.
                    string curMode = await wv.CoreWebView2.ExecuteScriptAsync("(window.__jarvisProjectBridge ? (window.__jarvisProjectBridge.appType + ':' + window.__jarvisProjectBridge.getMode()) : '')");
                    bool isAnimasiTarget = (item.mode ?? "").StartsWith("animasi_", StringComparison.OrdinalIgnoreCase) || json.Contains("JARVIS_ANIMASI_STUDIO");
                    bool targetIsAnimasi = curMode != null && curMode.Contains("animasi:");
                    bool targetIsAff = curMode != null && curMode.Contains("affiliate:");
                    // Example: mode "animasi_storyboard" gives wantSub "storyboard", and a page
                    // mode "animasi:storyboard" gives curSub "storyboard", so subMatch is true. An
                    // empty or "all" project mode, or an empty page mode, always counts as a
                    // match.
                    string wantSub = (item.mode ?? "").Replace("animasi_", "").ToLowerInvariant();
                    string curSub = "";
                    if (curMode != null)
                    {
                        string m = curMode.Trim('"');
                        int cidx = m.IndexOf(':');
                        if (cidx >= 0) curSub = m.Substring(cidx + 1).ToLowerInvariant();
                    }
                    bool subMatch = string.IsNullOrEmpty(wantSub) || wantSub == "all" || string.IsNullOrEmpty(curSub) || wantSub == curSub;
                    // An animasi project is injected only into an animasi module, and any other
                    // project only into an affiliate module. A mismatch or a failed injection
                    // falls through to the launch path.
                    if (((isAnimasiTarget && targetIsAnimasi) || (!isAnimasiTarget && targetIsAff)) && subMatch)
                    {
                        bool injected = await TryInjectProjectIntoWebViewAsync(wv, json, item.fileName);
                        if (injected)
                        {
                            if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
                            {
                                await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.showToast){window.showToast('Project dimuat ke form!');}");
                            }
                            return;
                        }
                    }
                }

                // Tidak di modul app: JANGAN inject ke canvas/halaman lain. Paksa buka modul App+ dan muat project di sana.
                _pendingTemplateJson = json;
                // The saved appUrl, appTitle and session are passed on, so a URL stored with the
                // template wins over mode matching, and the same JSON is queued for the timer.
                await ResolveAndLaunchAppModuleAsync(item.mode, item.appUrl, item.appTitle, item.sessionId, json, item.fileName);
            }
            catch { }
        }
    }
}
