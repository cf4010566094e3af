/*
 * Turns JSON messages from the right-hand drawer's web view into actions on the main form.
 * HandleRightDrawerMessageAsync parses the message and reads its "action" string. It then pulls
 * each field with GetPayloadString, falling back to a default, and calls the matching form method.
 * After each drag-starting action, ResetDrawerDraggingOutAsync runs a script that clears the
 * drawer's dragging-out flag. AvatarDragWatch is a timer helper that watches the left mouse button
 * while the owner's avatar-drag flag is set. DownloadRequestContext only carries the cookie
 * header, user agent, owner and URLs for a download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo {
    public partial class MainForm : Form {
        /// <summary>
        /// Returns at once on null, empty or whitespace input. Everything after that sits in one
        /// try with an empty catch, so a parse error or an exception from any handler ends the
        /// message silently. An action string that matches no branch does nothing.
        /// </summary>
        private async Task HandleRightDrawerMessageAsync(string rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return;
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Raises the serializer's default length limit, so large payloads such as image
                // data URLs are not rejected during parsing.
                serializer.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> payload = serializer.Deserialize<Dictionary<string, object>>(rawJson);
                if (payload == null || !payload.ContainsKey("action")) {
                    return;
                }

                // A null action becomes an empty string, which matches no branch below.
                string action = (payload["action"] != null) ? payload["action"].ToString() : "";
                if (action == "start_file_drag") {
                    string dataUrl = GetPayloadString(payload, "dataUrl", "");
                    string name = GetPayloadString(payload, "name", "avatar");
                    StartAvatarFileDrag(dataUrl, name);
                    // The drawer flag is reset only after the drag call returns; the same order is
                    // used for the stored-file and text drags.
                    await ResetDrawerDraggingOutAsync();
                } else if (action == "start_stored_file_drag") {
                    string kind = GetPayloadString(payload, "kind", "project");
                    string id = GetPayloadString(payload, "id", "");
                    StartStoredFileDrag(kind, id);
                    await ResetDrawerDraggingOutAsync();
                } else if (action == "start_text_drag") {
                    string text = GetPayloadString(payload, "text", "");
                    StartTextDrag(text);
                    await ResetDrawerDraggingOutAsync();
                } else if (action == "copy_text") {
                    string text = GetPayloadString(payload, "text", "");
                    // Empty text is skipped. Clipboard.SetText can throw, for example while
                    // another process holds the clipboard, and that failure is ignored.
                    if (!string.IsNullOrEmpty(text)) {
                        try {
                            Clipboard.SetText(text);
                        } catch {
                        }
                    }
                } else if (action == "get_saved_stores") {
                    await PushSavedStoresToDrawerAsync();
                } else if (action == "get_scene_detail") {
                    string id = GetPayloadString(payload, "id", "");
                    await PushSceneDetailToDrawerAsync(id);
                } else if (action == "get_project_detail") {
                    string id = GetPayloadString(payload, "id", "");
                    await PushProjectDetailToDrawerAsync(id);
                } else if (action == "copy_project_raw_json") {
                    string id = GetPayloadString(payload, "id", "");
                    CopyProjectRawJsonToClipboard(id);
                } else if (action == "copy_project_asset_image") {
                    string dataUrl = GetPayloadString(payload, "dataUrl", "");
                    string fileName = GetPayloadString(payload, "fileName", "jarvis_asset.png");
                    CopyProjectAssetImageToClipboard(dataUrl, fileName);
                } else if (action == "save_asset_file") {
                    string dataUrl = GetPayloadString(payload, "dataUrl", "");
                    string fileName = GetPayloadString(payload, "fileName", "jarvis_asset.png");
                    SaveProjectAssetFileDialog(dataUrl, fileName);
                } else if (action == "save_asset_batch") {
                    // Only a value that deserialized as an ArrayList, which is what
                    // JavaScriptSerializer produces for a JSON array, is passed on. A missing key
                    // or any other type passes null.
                    ArrayList items = payload.ContainsKey("items") ? payload["items"] as ArrayList : null;
                    SaveProjectAssetBatchDialog(items);
                } else if (action == "update_project_scene_prompt") {
                    string id = GetPayloadString(payload, "id", "");
                    string editType = GetPayloadString(payload, "editType", "");
                    string menuKey = GetPayloadString(payload, "menuKey", "");
                    string sceneKey = GetPayloadString(payload, "sceneKey", "");
                    string videoPrompt = GetPayloadString(payload, "videoPrompt", "");
                    // itemIndex stays -1 only when the key is absent or null. A present value that
                    // does not parse sets it to 0, because int.TryParse writes 0 on failure. For
                    // example, 3 gives 3, "abc" gives 0, and 2.5 (text "2.5") gives 0.
                    int itemIndex = -1;
                    if (payload.ContainsKey("itemIndex") && payload["itemIndex"] != null) {
                        int.TryParse(payload["itemIndex"].ToString(), out itemIndex);
                    }

                    await ApplyProjectEditorChangeAsync(id, editType, menuKey, itemIndex, sceneKey, videoPrompt);
                } else if (action == "trigger_module_save") {
                    string scope = GetPayloadString(payload, "scope", "menu");
                    // includeOutput defaults to true. Only a JSON boolean false turns it off; the
                    // string "false" is not a bool, so it still gives true.
                    bool includeOutput = !(payload.ContainsKey("includeOutput") && payload["includeOutput"] is bool) || (bool)payload["includeOutput"];
                    await HandleAppPlusExportRequestAsync(scope, includeOutput);
                } else if (action == "trigger_module_clear") {
                    await HandleAppPlusClearRequestAsync();
                } else if (action == "import_json_dialog") {
                    string kind = GetPayloadString(payload, "kind", "");
                    await OpenProjectFileByDialogForKindAsync(kind);
                } else if (action == "import_json_text") {
                    string json = GetPayloadString(payload, "json", "");
                    string fileName = GetPayloadString(payload, "fileName", "");
                    string kind = GetPayloadString(payload, "kind", "");
                    await IngestRawJsonAsync(json, fileName, kind, "", "", "", false);
                } else if (action == "download_json_copy") {
                    string kind = GetPayloadString(payload, "kind", "project");
                    string id = GetPayloadString(payload, "id", "");
                    ExportStoredJsonCopy(kind, id);
                } else if (action == "rename_saved_item") {
                    string kind = GetPayloadString(payload, "kind", "project");
                    string id = GetPayloadString(payload, "id", "");
                    string title = GetPayloadString(payload, "title", "");
                    RenameSavedStoreItem(kind, id, title);
                    // After a rename or delete, the full saved-store list is pushed again so the
                    // drawer shows the change.
                    await PushSavedStoresToDrawerAsync();
                } else if (action == "delete_saved_item") {
                    string kind = GetPayloadString(payload, "kind", "project");
                    string id = GetPayloadString(payload, "id", "");
                    DeleteSavedStoreItem(kind, id);
                    await PushSavedStoresToDrawerAsync();
                } else if (action == "open_saved_project") {
                    string id = GetPayloadString(payload, "id", "");
                    await TryLoadSavedStoreItemToActiveFormAsync(id);
                } else if (action == "open_api_key_pool") {
                    // The dialog is modal and owned by this form, and the API status is refreshed
                    // only after it closes.
                    using (ApiKeyPoolDialog dialog = new ApiKeyPoolDialog(_cfg)) {
                        dialog.ShowDialog(this);
                    }

                    await RefreshRightDrawerApiStatusAsync();
                } else if (action == "open_external_url") {
                    // The URL is trimmed, and only http or https URLs are handed to Process.Start.
                    // Any other scheme is ignored.
                    string url = GetPayloadString(payload, "url", "", true);
                    if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                        Process.Start(url);
                    }
                } else if (action == "open_in_workspace") {
                    string url = GetPayloadString(payload, "url", "", true);
                    if (!string.IsNullOrEmpty(url)) {
                        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                            url = "https://" + url;
                        }

                        ShowActiveOrHome();
                        WebView2 webView = GetCurrentWebView();
                        // Navigates inside the program when a web view with an initialised
                        // CoreWebView2 exists; otherwise the URL goes to the shell's default
                        // handler.
                        if (webView != null && webView.CoreWebView2 != null) {
                            webView.CoreWebView2.Navigate(url);
                        } else {
                            Process.Start(url);
                        }
                    }
                } else if (action == "fetch_image_for_avatar") {
                    string url = GetPayloadString(payload, "url", "", true);
                    if (!string.IsNullOrEmpty(url)) {
                        await DownloadUrlToAvatarAndOpenAsync(url, "Drag & Drop");
                    }
                } else if (action == "resolve_flow_video_drop") {
                    string token = GetPayloadString(payload, "token", "", true);
                    string url = GetPayloadString(payload, "url", "", true);
                    await HandleResolveFlowVideoDropAsync(token, url);
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns the fallback when the key is missing or its value is null; the fallback itself
        /// is never trimmed. Any other value is converted with ToString, so the number 5 gives "5"
        /// and the boolean true gives "True".
        /// </summary>
        private static string GetPayloadString(Dictionary<string, object> payload, string key, string fallback, bool trim = false)
        {
            if (!payload.ContainsKey(key) || payload[key] == null) {
                return fallback;
            }

            string value = payload[key].ToString();
            return trim ? value.Trim() : value;
        }

        /// <summary>
        /// Does nothing until the drawer's WebView2 and its CoreWebView2 exist. The script checks
        /// for window.EsaRightDrawer.setDraggingOut before calling it, so a page without that
        /// function is left untouched. Script failures are swallowed.
        /// </summary>
        private async Task ResetDrawerDraggingOutAsync()
        {
            if (_drawerWebView == null || _drawerWebView.CoreWebView2 == null) {
                return;
            }

            try {
                await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.EsaRightDrawer && window.EsaRightDrawer.setDraggingOut){window.EsaRightDrawer.setDraggingOut(false);}");
            } catch {
            }
        }

        /// <summary>
        /// Its fields are set from outside. OnDragWatchTick is meant to be wired to dragWatch.Tick,
        /// and the timer stops itself once the owner's avatar-drag flag is cleared.
        /// </summary>
        private sealed class AvatarDragWatch
        {
            private const uint MouseEventLeftUp = 0x0004;

            public Timer dragWatch;
            /// <summary>
            /// Counts consecutive ticks in which the left button was up; a tick with the button
            /// down resets it to 0.
            /// </summary>
            public int releasedTicks;
            public MainForm owner;

            public void OnDragWatchTick(object sender, EventArgs e)
            {
                if (!owner._isAvatarFileDragging)
                {
                    dragWatch.Stop();
                    return;
                }

                // Bit 0x8000 (32768) of GetAsyncKeyState is set while the key is down, so a zero
                // result means the left button is currently up.
                if ((GetAsyncKeyState(VK_LBUTTON) & 32768) == 0) {
                    releasedTicks++;

                    // The release event is first sent on the second consecutive up tick. It is
                    // then sent again on every later tick while the button stays up and the drag
                    // flag stays set. For example, with the button up on ticks 1, 2 and 3, the
                    // event goes out on ticks 2 and 3.
                    if (releasedTicks >= 2) {
                        try {
                            // Forces a global left-button release (mouse_event).
                            mouse_event(MouseEventLeftUp, 0, 0, 0, 0);
                        } catch {
                        }
                    }
                } else {
                    releasedTicks = 0;
                }
            }
        }

        private sealed partial class DownloadRequestContext
        {
            public string cookieHeader;
            public string ua;

            public MainForm owner;

            public string rawUrl;

            public string pageUrl;
        }
    }
}
