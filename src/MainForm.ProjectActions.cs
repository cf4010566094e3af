/*
 * Lets the user edit prompts in saved project JSON files, send save or clear commands to an open
 * module page, and import project or scene JSON from a file dialog or a drop. A prompt edit reads
 * the stored file, changes one node of the parsed tree, writes the whole tree back, then updates
 * that project's size in the saved index. Export and clear both call FindTargetModuleWebViewAsync
 * to find a page exposing the project bridge, and show a toast in the drawer view when none is
 * found. Both import paths pass raw text to IngestRawJsonAsync and count the calls that return
 * true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// editType chooses the target node: "productionItem" sets videoPrompt and promptEdited on
        /// productionItems[itemIndex], and "generatedScene" sets editedVideoPrompt and prompt on
        /// menus[menuKey].generatedScenes[itemIndex]. Any other value stores the prompt in the
        /// editedScenePrompts map. Each branch test also checks the node's shape, so a
        /// "productionItem" edit on a file without a productionItems array falls through and lands
        /// in editedScenePrompts. An out-of-range index changes nothing, but the file is still
        /// rewritten.
        /// </summary>
        public async Task ApplyProjectEditorChangeAsync(string id, string editType, string menuKey, int itemIndex, string sceneKey, string videoPrompt)
        {
            try
            {
                // An unknown id or a missing file ends the method with no change and no toast.
                SavedStoreItem project = FindSavedStoreItem("project", id);
                if (project == null)
                {
                    return;
                }
                string root = GetSavedStoreDir("project");
                // A null storedFile combines to the store directory itself, so the File.Exists
                // check below returns false and the method stops.
                string path = Path.Combine(root, project.storedFile ?? "");
                if (!File.Exists(path))
                {
                    return;
                }
                string json = File.ReadAllText(path, Encoding.UTF8);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The default length limit would throw on large project files. The same serializer
                // writes the file back below, so the raised limit applies there too.
                serializer.MaxJsonLength = Int32.MaxValue;
                // JavaScriptSerializer turns JSON objects into Dictionary<string,object> and
                // arrays into ArrayList, which is why every branch tests for those two types.
                Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(json);
                if (data == null)
                {
                    return;
                }
                if (editType == "productionItem" && data.ContainsKey("productionItems") && data["productionItems"] is ArrayList)
                {
                    ArrayList items = (ArrayList)data["productionItems"];
                    if (itemIndex >= 0 && itemIndex < items.Count && items[itemIndex] is Dictionary<string,object>)
                    {
                        Dictionary<string,object> item = (Dictionary<string,object>)items[itemIndex];
                        item["videoPrompt"] = videoPrompt ?? "";
                        item["promptEdited"] = true;
                    }
                }
                else if (editType == "generatedScene" && data.ContainsKey("menus") && data["menus"] is Dictionary<string,object>)
                {
                    Dictionary<string,object> menus = (Dictionary<string,object>)data["menus"];
                    if (!string.IsNullOrEmpty(menuKey) && menus.ContainsKey(menuKey) && menus[menuKey] is Dictionary<string,object>)
                    {
                        Dictionary<string,object> menu = (Dictionary<string,object>)menus[menuKey];
                        ArrayList generated = menu.ContainsKey("generatedScenes") ? menu["generatedScenes"] as ArrayList : null;
                        if (generated != null && itemIndex >= 0 && itemIndex < generated.Count && generated[itemIndex] is Dictionary<string,object>)
                        {
                            Dictionary<string,object> scene = (Dictionary<string,object>)generated[itemIndex];
                            scene["editedVideoPrompt"] = videoPrompt ?? "";
                            scene["prompt"] = videoPrompt ?? "";
                        }
                    }
                }
                else
                {
                    Dictionary<string,object> edits = data.ContainsKey("editedScenePrompts") ? data["editedScenePrompts"] as Dictionary<string,object> : null;
                    if (edits == null)
                    {
                        edits = new Dictionary<string,object>();
                        data["editedScenePrompts"] = edits;
                    }
                    // With an empty sceneKey and itemIndex 2, the key becomes "Scene #3". An
                    // existing entry under the same key is overwritten.
                    string key = string.IsNullOrEmpty(sceneKey) ? ("Scene #" + (itemIndex + 1)) : sceneKey;
                    edits[key] = videoPrompt ?? "";
                }
                string updated = serializer.Serialize(data);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, updated, new UTF8Encoding(false));
                // The index is reloaded after the write, so sizeBytes reflects the new file
                // length. Only the first entry with a matching id is updated.
                List<SavedStoreItem> projects = LoadSavedStoreIndex("project");
                foreach (SavedStoreItem item in projects)
                {
                    if (item != null && item.id == id)
                    {
                        item.sizeBytes = new FileInfo(path).Length;
                        break;
                    }
                }
                SaveSavedStoreIndex("project", projects);
                if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
                {
                    await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.showToast){window.showToast('Editan Prompt Scene tersimpan ke Project!');}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Candidates are checked in order: the current view first, then popups from the last list
        /// index to the first. The first view whose page has the bridge object or one of the two
        /// import inputs is returned. Null means none matched.
        /// </summary>
        public async Task<WebView2> FindTargetModuleWebViewAsync()
        {
            List<WebView2> candidates = new List<WebView2>();
            WebView2 currentView = GetCurrentWebView();
            if (currentView != null) candidates.Add(currentView);
            // The lock is held only while the popup list is copied. The awaits below run after it
            // is released, because a lock cannot be held across an await.
            lock (_appPlusPopups)
            {
                for (int i = _appPlusPopups.Count - 1; i >= 0; i--)
                {
                    if (_appPlusPopups[i] != null && !_appPlusPopups[i].IsDisposed) candidates.Add(_appPlusPopups[i]);
                }
            }
            foreach (WebView2 view in candidates)
            {
                try
                {
                    // A WebView2 whose CoreWebView2 is not yet initialized cannot run script, so
                    // it is skipped.
                    if (view.CoreWebView2 == null) continue;
                    // ExecuteScriptAsync returns the result JSON-encoded, so a boolean true comes
                    // back as the string "true". A script failure on one view is caught, and the
                    // next candidate is tried.
                    string check = await view.CoreWebView2.ExecuteScriptAsync(
                        "(function(){ return !!(window.__jarvisProjectBridge || document.getElementById('import-project-file') || document.getElementById('project-import-input')); })();");
                    if (check == "true") return view;
                }
                catch { }
            }
            return null;
        }

        public async Task HandleAppPlusExportRequestAsync(string scope, bool includeOutput)
        {
            WebView2 target = await FindTargetModuleWebViewAsync();
            if (target == null || target.CoreWebView2 == null)
            {
                if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
                {
                    await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.showToast){window.showToast('Buka dulu modul App+ (Detailing/Instant/Live/POV/Animasi) sebelum menyimpan.');}");
                }
                return;
            }
            // Only "all" selects saveAll; any other scope selects saveProject. For example, scope
            // "all" with includeOutput true runs saveAll(true).
            string method = scope == "all" ? "saveAll" : "saveProject";
            string js = "(function(){ if(window.__jarvisProjectBridge && window.__jarvisProjectBridge." + method + "){ window.__jarvisProjectBridge." + method + "(" + (includeOutput ? "true" : "false") + "); return true; } return false; })();";
            try
            {
                // The script's true or false result is discarded, so the caller gets no signal
                // when the bridge lacks the method.
                await target.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        }

        public async Task HandleAppPlusClearRequestAsync()
        {
            WebView2 target = await FindTargetModuleWebViewAsync();
            if (target == null || target.CoreWebView2 == null)
            {
                if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
                {
                    await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.showToast){window.showToast('Tidak ada modul App+ aktif yang bisa dikosongkan.');}");
                }
                return;
            }
            string js = "(function(){ if(window.__jarvisProjectBridge && window.__jarvisProjectBridge.clearForm){ window.__jarvisProjectBridge.clearForm(true); return true; } return false; })();";
            try
            {
                // The "form cleared" toast below runs even when the page has no clearForm, because
                // the script's false return is not checked.
                await target.CoreWebView2.ExecuteScriptAsync(js);
                if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
                {
                    await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.showToast){window.showToast('Form modul dibersihkan.');}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Each selected file is read and ingested on its own, and its own try means one bad file
        /// does not stop the rest. The warning appears only when no file was imported. Cancelling
        /// the dialog does nothing.
        /// </summary>
        public async Task OpenProjectFileByDialogForKindAsync(string preferredKind)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Pilih File Project / Scene (.json)";
                dialog.Filter = "Jarvis JSON (*.json)|*.json";
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    int imported = 0;
                    foreach (string path in dialog.FileNames)
                    {
                        try
                        {
                            string json = File.ReadAllText(path, Encoding.UTF8);
                            // The last argument is false here, while both drop paths pass true.
                            bool ok = await IngestRawJsonAsync(json, Path.GetFileName(path), preferredKind, "", "", "", false);
                            if (ok) imported++;
                        }
                        catch { }
                    }
                    if (imported == 0)
                    {
                        MessageBox.Show("File JSON yang dipilih bukan format Project / Scene Jarvis AI Studio.", "Jarvis AI Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// A file drop takes precedence over dropped text. Only paths ending in .json that exist
        /// are read. The single try wraps the whole method, so an exception while reading one file
        /// stops the remaining files and skips the drawer step.
        /// </summary>
        public async Task HandleDroppedProjectDataAsync(IDataObject data, string expectedKind)
        {
            try
            {
                if (data == null) return;
                int imported = 0;
                if (data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] files = data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null)
                    {
                        foreach (string path in files)
                        {
                            if (!string.IsNullOrEmpty(path) && path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                            {
                                string json = File.ReadAllText(path, Encoding.UTF8);
                                bool ok = await IngestRawJsonAsync(json, Path.GetFileName(path), expectedKind, "", "", "", true);
                                if (ok) imported++;
                            }
                        }
                    }
                }
                else if (data.GetDataPresent(DataFormats.UnicodeText))
                {
                    string text = data.GetData(DataFormats.UnicodeText) as string;
                    if (!String.IsNullOrWhiteSpace(text))
                    {
                        // Dropped text has no file name, so an empty name is passed.
                        bool ok = await IngestRawJsonAsync(text, "", expectedKind, "", "", "", true);
                        if (ok) imported++;
                    }
                }
                if (imported == 0)
                {
                    // When nothing was imported, this calls ToggleRightDrawerAsync with "SCENE"
                    // for the "scene" kind. Any other kind, including null, gets "PROJECT".
                    await ToggleRightDrawerAsync(expectedKind == "scene" ? "SCENE" : "PROJECT");
                }
            }
            catch { }
        }
    }
}
