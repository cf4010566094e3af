/*
 * Saves JSON documents received from a web bridge into two separate stores, "project" and "scene",
 * and keeps a drawer WebView in step with them. SaveFlowJsonFromBridgeAsync parses the payload and
 * works out its kind. It writes the raw text under a time-based id, builds a SavedStoreItem whose
 * title and summary are taken from the document, and puts it at the front of that kind's index. It
 * then can open the drawer on the matching tab, pushes both indexes to the page through
 * PushSavedStoresToDrawerAsync, and shows a toast. PushSceneDetailToDrawerAsync reads one stored
 * scene file back for the page. Every push to the page first checks that _drawerReady is set and
 * that CoreWebView2 exists, and otherwise does nothing.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Loads both indexes, wraps them in one object with "projects" and "scenes" keys, and
        /// sends that object to the page's receiveSavedStores function. Any error while loading or
        /// running the script is swallowed, so a failed push has no effect on the caller.
        /// </summary>
        private async Task PushSavedStoresToDrawerAsync()
        {
            if (!(_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)) return;
            try
            {
                List<SavedStoreItem> projectList = LoadSavedStoreIndex("project");
                List<SavedStoreItem> sceneList = LoadSavedStoreIndex("scene");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The serializer's default length limit would make large indexes throw, so the
                // limit is raised to the maximum.
                serializer.MaxJsonLength = int.MaxValue;
                string payload = serializer.Serialize(new Dictionary<string, object>
                {
                    { "projects", projectList },
                    { "scenes", sceneList }
                });
                // JSON is a valid JavaScript expression, so the payload goes straight in as an
                // object literal argument. The guard in the script means a page without the
                // receiver simply ignores the call.
                await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.EsaRightDrawer && window.EsaRightDrawer.receiveSavedStores){window.EsaRightDrawer.receiveSavedStores(" + payload + ");}");
            }
            catch { }
        }

        /// <summary>
        /// Sends one saved scene to the page. The id, title, file name and ratio come from the
        /// index entry, while the scene list is read from the stored file. If the entry, the file
        /// or the parsed document is missing, the method returns without sending anything.
        /// </summary>
        private async Task PushSceneDetailToDrawerAsync(string id)
        {
            if (!(_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)) return;
            try
            {
                SavedStoreItem item = FindSavedStoreItem("scene", id);
                if (item == null) return;
                // When storedFile is null the path becomes the store directory itself. File.Exists
                // is false for a directory, so the method returns on the next line.
                string path = Path.Combine(GetSavedStoreDir("scene"), item.storedFile ?? "");
                if (!File.Exists(path)) return;
                string raw = File.ReadAllText(path, Encoding.UTF8);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> sceneDoc = serializer.Deserialize<Dictionary<string, object>>(raw);
                if (sceneDoc == null) return;
                string payload = serializer.Serialize(new Dictionary<string, object>
                {
                    { "id", item.id },
                    { "title", item.title },
                    { "fileName", item.fileName },
                    { "ratio", item.ratio },
                    { "scenes", sceneDoc.ContainsKey("scenes") ? sceneDoc["scenes"] : new object[0] }
                });
                await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.EsaRightDrawer && window.EsaRightDrawer.receiveSceneDetail){window.EsaRightDrawer.receiveSceneDetail(" + payload + ");}");
            }
            catch { }
        }

        /// <summary>
        /// Returns true only after the file is written, the index is updated and the drawer calls
        /// have finished. Blank input, a document that does not parse, an unrecognised kind or any
        /// exception gives false. That includes an exception in the drawer script calls, which run
        /// after the file has already been written.
        /// </summary>
        private async Task<bool> SaveFlowJsonFromBridgeAsync(string rawJson, string suggestedFileName, string preferredKind, string appTitle, string appUrl, string sessionId, bool autoOpenDrawer)
        {
            if (string.IsNullOrWhiteSpace(rawJson)) return false;
            try
            {
                // Deteksi otomatis jenis: PROJECT (jarvis_project / AYO_ANIMASI_STUDIO) vs SCENE (jarvis_scene).
                JavaScriptSerializer deser = new JavaScriptSerializer();
                deser.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> doc = deser.Deserialize<Dictionary<string, object>>(rawJson);
                if (doc == null) return false;

                string docKind = StrProp(doc, "kind", "");
                string docFormat = StrProp(doc, "format", "");
                string docApp = StrProp(doc, "app", "");
                string detectedKind = "";
                // Project markers are tested first, so a document that matches one of them and
                // also has format "jarvis_scene" is stored as a project.
                if (docKind == "jarvis_project" || docKind == "ayo-project" || docApp == "JARVIS_ANIMASI_STUDIO" || docApp == "AYO_ANIMASI_STUDIO" || doc.ContainsKey("menus") || doc.ContainsKey("productionItems"))
                {
                    detectedKind = "project";
                }
                else if (docFormat == "jarvis_scene")
                {
                    detectedKind = "scene";
                }
                else
                {
                    // Documents of neither kind are not written anywhere.
                    return false;
                }

                // The id is a kind prefix followed by the local time to the millisecond, so a
                // scene gets "scn_" plus 17 digits. The same id, with ".json" added, becomes the
                // stored file name.
                string id = (detectedKind == "scene" ? "scn_" : "prj_") + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                string fileName = string.IsNullOrEmpty(suggestedFileName)
                                  ? (detectedKind == "scene" ? "Jarvis-Scene-" + id + ".json" : "Jarvis-Project-" + id + ".json")
                                  : Path.GetFileName(suggestedFileName);
                if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) fileName = fileName + ".json";
                string storedFile = id + ".json";

                string dir = GetSavedStoreDir(detectedKind);
                string path = Path.Combine(dir, storedFile);
                File.WriteAllText(path, rawJson, Encoding.UTF8);

                SavedStoreItem item = new SavedStoreItem();
                item.id = id;
                item.kind = detectedKind;
                item.fileName = fileName;
                item.storedFile = storedFile;
                item.appTitle = appTitle ?? "";
                item.appUrl = appUrl ?? "";
                item.sessionId = string.IsNullOrEmpty(sessionId) ? "flow_1" : sessionId;
                item.savedAt = DateTime.Now.ToString("dd MMM HH:mm");
                // The size is read from the file just written, so it is the size on disk.
                item.sizeBytes = new FileInfo(path).Length;

                if (detectedKind == "project")
                {
                    // Deteksi mode baru dari payload:
                    //   menus: { detailing: {...}, homepage: { generatedScenes: [...] }, ... }
                    //   appMenu, scope
                    if (doc.ContainsKey("menus") && doc["menus"] is Dictionary<string, object>)
                    {
                        Dictionary<string, object> menus = doc["menus"] as Dictionary<string, object>;
                        string appMenu = StrProp(doc, "appMenu", "detailing");
                        string docScope = StrProp(doc, "scope", "menu");
                        // A scope of "all" gives mode "all". Any other scope gives "animasi_" plus
                        // appMenu, which is "animasi_detailing" when appMenu is missing.
                        item.mode = (docScope == "all") ? "all" : "animasi_" + appMenu;

                        // Cari preview dari menu aktif (atau satu-satunya menu).
                        string preview = "";
                        bool anyHasScene = false;
                        // Every menu is checked for a non-empty generatedScenes array. The
                        // preview, though, comes only from the menu named by appMenu, or from the
                        // only menu if there is one, and the first non-empty text found is kept.
                        foreach (KeyValuePair<string, object> kv in menus)
                        {
                            Dictionary<string, object> menu = kv.Value as Dictionary<string, object>;
                            if (menu == null) continue;
                            if (menu.ContainsKey("generatedScenes") &&
                                menu["generatedScenes"] is ArrayList &&
                                ((ArrayList)menu["generatedScenes"]).Count > 0)
                            {
                                anyHasScene = true;
                            }
                            if (string.IsNullOrEmpty(preview) && (kv.Key == appMenu || menus.Count == 1))
                            {
                                string topic = StrProp(menu, "topicDetail", "");
                                string idea  = StrProp(menu, "storyIdea", "");
                                // topicDetail wins over storyIdea when both are present.
                                string pick = !string.IsNullOrEmpty(topic) ? topic : idea;
                                if (!string.IsNullOrEmpty(pick))
                                {
                                    preview = pick.Replace("\r", " ").Replace("\n", " ").Trim();
                                    // Line breaks become spaces and the text is cut at 42
                                    // characters. A 50-character topic becomes its first 42
                                    // characters plus "...", 45 characters in all.
                                    if (preview.Length > 42) preview = preview.Substring(0, 42) + "...";
                                }
                            }
                        }
                        item.hasOutput = anyHasScene;
                        // Without a preview, the title falls back to the upper-cased menu name
                        // followed by appTitle, or by the display file name when appTitle is
                        // empty.
                        item.title = !string.IsNullOrEmpty(preview) ? preview : ("Animasi " + appMenu.ToUpperInvariant() + " · " + (!string.IsNullOrEmpty(appTitle) ? appTitle : fileName));
                        item.summary = (docScope == "all" ? "SAVE ALL Animasi" : ("Animasi " + appMenu)) + (anyHasScene ? " + Scene" : " (Form)");
                    }
                    else
                    {
                        // Format lama (view-based): mode/includeOutput langsung di root.
                        string legacyMode = StrProp(doc, "mode", "detailing");
                        // Only a real JSON boolean true counts. The string "true" or a missing key
                        // leaves this false.
                        bool legacyIncludeOutput = doc.ContainsKey("includeOutput") && doc["includeOutput"] is bool && (bool)doc["includeOutput"];
                        string preview = "";
                        try
                        {
                            // If "fields" is not a JSON object, the cast gives null and the
                            // preview stays empty. The surrounding try keeps any error here from
                            // stopping the save.
                            Dictionary<string, object> fields = doc.ContainsKey("fields") ? doc["fields"] as Dictionary<string, object> : null;
                            string fromModeField = fields != null ? StrProp(fields, "product-info-input", "") : "";
                            if (!string.IsNullOrEmpty(fromModeField))
                            {
                                preview = fromModeField.Replace("\r", " ").Replace("\n", " ").Trim();
                                if (preview.Length > 42) preview = preview.Substring(0, 42) + "...";
                            }
                        }
                        catch { }
                        item.mode = legacyMode;
                        item.hasOutput = legacyIncludeOutput;
                        item.title = !string.IsNullOrEmpty(preview) ? preview : ((legacyMode == "all" ? "SAVE ALL · " : legacyMode.ToUpperInvariant() + " · ") + (!string.IsNullOrEmpty(appTitle) ? appTitle : fileName));
                        item.summary = (legacyMode == "all" ? "SAVE ALL" : ("Mode: " + legacyMode)) + (legacyIncludeOutput ? " + Output" : " (Form Saja)");
                    }
                }
                else
                {
                    // Scene metadata falls back to ratio "9:16" and mode "detailing". A "scenes"
                    // member that is not an array counts as zero scenes.
                    Dictionary<string, object> proj = doc.ContainsKey("project") ? doc["project"] as Dictionary<string, object> : null;
                    Dictionary<string, object> src = doc.ContainsKey("source") ? doc["source"] as Dictionary<string, object> : null;
                    ArrayList scenes = doc.ContainsKey("scenes") ? doc["scenes"] as ArrayList : null;
                    string title = proj != null ? StrProp(proj, "title", "") : "";
                    string ratio = proj != null ? StrProp(proj, "ratio", "9:16") : "9:16";
                    string mode = src != null ? StrProp(src, "mode", "detailing") : "detailing";
                    int sceneCount = scenes != null ? scenes.Count : 0;

                    item.mode = mode;
                    item.ratio = ratio;
                    item.sceneCount = sceneCount;
                    item.title = !string.IsNullOrEmpty(title) ? title : fileName;
                    item.summary = sceneCount + " scene · Rasio " + ratio + " · " + mode;
                }

                // The index is reloaded, the new item is put first so the newest entry leads, and
                // the whole list is written back.
                List<SavedStoreItem> list = LoadSavedStoreIndex(detectedKind);
                list.Insert(0, item);
                SaveSavedStoreIndex(detectedKind, list);

                if (autoOpenDrawer)
                {
                    // The tab and visibility are set before EnsureDrawerWebViewAsync runs.
                    // Readiness is checked again after that await rather than assumed. The tab
                    // string is one of two fixed values, so it can go straight into the script.
                    string tab = detectedKind == "scene" ? "SCENE" : "PROJECT";
                    _activeDrawerTab = tab;
                    _rightDrawer.Visible = true;
                    UpdateRightTabVisuals();
                    await EnsureDrawerWebViewAsync(tab);
                    if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
                    {
                        await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.EsaRightDrawer){window.EsaRightDrawer.setTab('" + tab + "');}");
                    }
                }

                // The push runs whether or not the drawer was opened. It does nothing if the
                // drawer view is not ready.
                await PushSavedStoresToDrawerAsync();
                if (_drawerReady && _drawerWebView != null && _drawerWebView.CoreWebView2 != null)
                {
                    JavaScriptSerializer toastSer = new JavaScriptSerializer();
                    string toastMsg = (detectedKind == "scene" ? "Tersimpan ke HASIL SCENE: " : "Tersimpan ke PROJECT: ") + item.title;
                    // Serializing the message makes it a JSON string literal, so quotes in the
                    // title are escaped before it goes into the script.
                    string msgJson = toastSer.Serialize(toastMsg);
                    await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.showToast){window.showToast(" + msgJson + ");}");
                }
                return true;
            }
            catch { return false; }
        }

    }
}
