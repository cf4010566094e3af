/*
 * Loads a saved project file and turns it into a preview payload for the drawer's WebView2 page.
 * LoadProjectIntoDrawerPreview reads the stored JSON and walks one of two layouts: a per-menu
 * "menus" map, or the V5.5 images/fields/outputs layout. From that layout it fills three lists:
 * image assets (deduplicated by the SHA-256 key from ImageHashKeyForDataUrl), scene cards and text
 * prompts. These lists, the node from BuildCleanPromptJsonNode and the item's metadata are
 * serialized into one object and passed to a script that calls the page's receiveProjectDetail
 * handler.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo {
    public partial class MainForm : Form {
        /// <summary>
        /// Works only through side effects: it returns nothing and sends its result to the page by
        /// script. Any exception inside the try block is swallowed, so a bad file means the drawer
        /// simply gets no update.
        /// </summary>
        private async Task LoadProjectIntoDrawerPreview(string id) {
            // The drawer flag and both WebView references must be ready before any file work
            // starts, because the result can only be delivered through CoreWebView2.
            if (!_drawerReady || _drawerWebView == null || _drawerWebView.CoreWebView2 == null) return;
            try {
                SavedStoreItem item = FindSavedStoreItem("project", id);
                if (item == null) return;
                // A null storedFile becomes "", so Path.Combine yields the store directory itself.
                // File.Exists is false for a directory, so the next check returns early.
                string path = Path.Combine(GetSavedStoreDir("project"), item.storedFile ?? "");
                if (!File.Exists(path)) return;
                string raw = File.ReadAllText(path, Encoding.UTF8);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The same serializer later serializes the result, which carries whole base64
                // images. The default length limit of JavaScriptSerializer is far too small for
                // that, so it is lifted for both reading and writing.
                ser.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> doc = ser.Deserialize<Dictionary<string, object>>(raw);
                if (doc == null) return;
                List<Dictionary<string, object>> assets = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> scenes = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> prompts = new List<Dictionary<string, object>>();
                // Holds one hash per accepted asset image across every source in the document. The
                // same picture stored under two keys (for example imageBase64 and imagePreview)
                // therefore yields one asset. Scene card images bypass this set.
                HashSet<string> seenImgs = new HashSet<string>();
                // Read here but used only in the V5.5 outputs branch, where it can replace the
                // text of an image-based scene card.
                Dictionary<string, object> editedPrompts = doc.ContainsKey("editedScenePrompts") ? doc["editedScenePrompts"] as Dictionary<string, object> : null;
                // Every asset goes through this lambda. It drops empty results from
                // NormalizeImgDataUrl and skips repeated images by hash. It always appends ".png"
                // to the file name, whatever the image type.
                Action<string, string, string, string> addAsset = (title, fileName, kind, dataUrl) => {
                    string normalized = NormalizeImgDataUrl(dataUrl);
                    if (string.IsNullOrEmpty(normalized)) return;
                    string hashKey = ImageHashKeyForDataUrl(normalized);
                    if (seenImgs.Contains(hashKey)) return;
                    seenImgs.Add(hashKey);
                    assets.Add(new Dictionary<string, object> { { "title", title }, { "fileName", fileName + ".png" }, { "kind", kind }, { "data", normalized } });
                };
                // Whitespace-only or null text adds no prompt. Every prompt is filed under the
                // fixed section "Project".
                Action<string, string> addPrompt = (title, text) => {
                    if (string.IsNullOrWhiteSpace(text)) return;
                    prompts.Add(new Dictionary<string, object> { { "title", title }, { "section", "Project" }, { "text", text } });
                };
                // A document with a "menus" object takes the per-menu layout. Anything else,
                // including a "menus" key whose value is not an object, falls to the V5.5 branch.
                if (doc.ContainsKey("menus") && doc["menus"] is Dictionary<string, object>) {
                    Dictionary<string, object> menus = (Dictionary<string, object>)doc["menus"];
                    foreach (KeyValuePair<string, object> me in menus) {
                        Dictionary<string, object> menu = me.Value as Dictionary<string, object>;
                        if (menu == null) continue;
                        // The upper-cased key appears in titles and sections. The raw key is kept
                        // for file names and menuKey.
                        string secKey = me.Key.ToUpperInvariant();
                        addPrompt("Topik & Sinopsis (" + secKey + ")", StrProp(menu, "topicDetail", ""));
                        addPrompt("Rangkuman Cerita Final (" + secKey + ")", StrProp(menu, "storyIdea", ""));
                        addPrompt("Deskripsi Produk (" + secKey + ")", StrProp(menu, "productDescription", ""));
                        addPrompt("Lokasi Kejadian (" + secKey + ")", StrProp(menu, "location", ""));
                        // A "characters" value that is not an ArrayList becomes null through "as",
                        // and the character loop is skipped.
                        ArrayList chars = menu.ContainsKey("characters") ? menu["characters"] as ArrayList : null;
                        if (chars != null) {
                            for (int c = 0; c < chars.Count; c++) {
                                Dictionary<string, object> ch = chars[c] as Dictionary<string, object>;
                                if (ch == null) continue;
                                // A character with no name is numbered from one by position, so
                                // the first unnamed entry becomes "Karakter 1".
                                string nm = StrProp(ch, "name", ""); if (string.IsNullOrEmpty(nm)) nm = "Karakter " + (c + 1);
                                // Both image fields are offered. If they hold the same image, the
                                // hash check keeps only the first; if they differ, both are kept
                                // under the same title and file name.
                                addAsset("Character Sheet · " + nm, "Character_Sheet_" + nm, "character", StrProp(ch, "imageBase64", ""));
                                addAsset("Character Sheet · " + nm, "Character_Sheet_" + nm, "character", StrProp(ch, "imagePreview", ""));
                                addPrompt("Deskripsi Karakter · " + nm, StrProp(ch, "details", ""));
                            }
                        }
                        // File names here use the raw menu key, for example menu "a" gives
                        // "Location_Sheet_a.png", while the title shows "(A)".
                        addAsset("Location Sheet (" + secKey + ")", "Location_Sheet_" + me.Key, "location", StrProp(menu, "locationSheetBase64", ""));
                        addAsset("Foto Lokasi (" + secKey + ")", "Lokasi_" + me.Key, "location", StrProp(menu, "locationRefBase64", ""));
                        addAsset("Foto Produk (" + secKey + ")", "Produk_" + me.Key, "product", StrProp(menu, "productImageBase64", ""));
                        addAsset("Referensi Gaya (" + secKey + ")", "Style_Ref_" + me.Key, "character", StrProp(menu, "styleReferenceImage", ""));
                        Dictionary<string, object> sbo = menu.ContainsKey("storyboardGridsGenerated") ? menu["storyboardGridsGenerated"] as Dictionary<string, object> : null;
                        if (sbo != null) {
                            foreach (KeyValuePair<string, object> sb in sbo) {
                                // A grid value that is not a string reaches addAsset as null
                                // through "as string".
                                addAsset("Storyboard Grid Part " + sb.Key, "Storyboard_Part_" + sb.Key, "product", sb.Value as string);
                            }
                        }
                        ArrayList gen = menu.ContainsKey("generatedScenes") ? menu["generatedScenes"] as ArrayList : null;
                        if (gen != null && gen.Count > 0) {
                            for (int j = 0; j < gen.Count; j++) {
                                Dictionary<string, object> sc = gen[j] as Dictionary<string, object>;
                                if (sc == null) continue;
                                // The default number is the position plus one. A "sceneNumber"
                                // field overrides it, and "scene_number" is read only when
                                // "sceneNumber" is missing or null.
                                int scNo = j + 1;
                                if (sc.ContainsKey("sceneNumber") && sc["sceneNumber"] != null) int.TryParse(sc["sceneNumber"].ToString(), out scNo);
                                else if (sc.ContainsKey("scene_number") && sc["scene_number"] != null) int.TryParse(sc["scene_number"].ToString(), out scNo);
                                // Image sources are tried in a fixed order (imageBase64,
                                // imagePreview, imageUrl, image), and the first non-empty
                                // normalized value wins. The scene keeps an empty image if all
                                // four fail.
                                string scImg = NormalizeImgDataUrl(StrProp(sc, "imageBase64", ""));
                                if (string.IsNullOrEmpty(scImg)) scImg = NormalizeImgDataUrl(StrProp(sc, "imagePreview", ""));
                                if (string.IsNullOrEmpty(scImg)) scImg = NormalizeImgDataUrl(StrProp(sc, "imageUrl", ""));
                                if (string.IsNullOrEmpty(scImg)) scImg = NormalizeImgDataUrl(StrProp(sc, "image", ""));
                                // An edited video prompt takes precedence over videoPrompt, which
                                // takes precedence over a plain prompt.
                                string vp = StrProp(sc, "editedVideoPrompt", "");
                                if (string.IsNullOrEmpty(vp)) vp = StrProp(sc, "videoPrompt", "");
                                if (string.IsNullOrEmpty(vp)) vp = StrProp(sc, "prompt", "");
                                // With no prompt text at all, one is built from the scene's detail
                                // rows, one "label: value" line per row. For example, rows
                                // {label_id:"Kamera", value_id:"close-up"} and {value:"pelan"}
                                // give "Kamera: close-up\npelan". Rows without a value are left
                                // out.
                                if (string.IsNullOrEmpty(vp)) {
                                    StringBuilder sbp = new StringBuilder();
                                    ArrayList dets = sc.ContainsKey("details") ? sc["details"] as ArrayList : null;
                                    if (dets != null) {
                                        foreach (object row in dets) {
                                            Dictionary<string, object> rowMap = row as Dictionary<string, object>;
                                            if (rowMap == null) continue;
                                            string lb = StrProp(rowMap, "label_id", ""); if (string.IsNullOrEmpty(lb)) lb = StrProp(rowMap, "label", "");
                                            string vv = StrProp(rowMap, "value_id", ""); if (string.IsNullOrEmpty(vv)) vv = StrProp(rowMap, "value", "");
                                            if (!string.IsNullOrEmpty(vv)) sbp.AppendLine((string.IsNullOrEmpty(lb) ? "" : lb + ": ") + vv);
                                        }
                                    }
                                    vp = sbp.ToString().Trim();
                                }
                                // itemIndex is j, the position in generatedScenes including
                                // skipped non-object entries. Together with menuKey it points back
                                // to the source scene.
                                scenes.Add(new Dictionary<string, object>() {
                                { "title", "[" + secKey + "] Scene #" + scNo },
                                { "section", secKey },
                                { "image", scImg },
                                { "imageName", "Scene_" + scNo + "_" + me.Key + ".png" },
                                { "videoPrompt", vp },
                                { "imagePrompt", "" },
                                { "narration", StrProp(sc, "narration", "") },
                                { "editType", "generatedScene" },
                                { "menuKey", me.Key },
                                { "itemIndex", j }
                            });
                            }
                        }
                    }
                } else {
                    // Struktur V5.5: images.*, fields, outputs
                    Dictionary<string, object> v5Imgs = doc.ContainsKey("images") ? doc["images"] as Dictionary<string, object> : null;
                    // Fields and outputs are read even when "images" is missing, so each V5.5 part
                    // is handled on its own.
                    Dictionary<string, object> v5Fields = doc.ContainsKey("fields") ? doc["fields"] as Dictionary<string, object> : null;
                    Dictionary<string, object> v5Outs = doc.ContainsKey("outputs") ? doc["outputs"] as Dictionary<string, object> : null;
                    if (v5Imgs != null) {
                        // Foto Produk Library (multi-foto, masing-masing punya collageBase64)
                        ArrayList plLib = v5Imgs.ContainsKey("productLibrary") ? v5Imgs["productLibrary"] as ArrayList : null;
                        // Each library product can add two assets, its collage and its photo, both
                        // named after the product or "Produk N" by position.
                        if (plLib != null) {
                            for (int pi = 0; pi < plLib.Count; pi++) {
                                Dictionary<string, object> pl = plLib[pi] as Dictionary<string, object>;
                                if (pl == null) continue;
                                string pn = StrProp(pl, "name", "");
                                if (string.IsNullOrEmpty(pn)) pn = "Produk " + (pi + 1);
                                addAsset("Product Sheet · " + pn, "Product_Sheet_" + pn, "product", StrProp(pl, "collageBase64", ""));
                                addAsset("Foto Produk · " + pn, "Foto_Produk_" + pn, "product", StrProp(pl, "base64", ""));
                            }
                        }
                        // The top-level collage and product photo are added after the library, so
                        // a top-level image identical to a library image is dropped as a repeat.
                        addAsset("Product Sheet (Kolase)", "Product_Sheet", "product", StrProp(v5Imgs, "collageBase64", ""));
                        addAsset("Foto Produk Utama", "Foto_Produk", "product", StrProp(v5Imgs, "productBase64", ""));
                        addAsset("Character Sheet AI", "Character_Sheet_AI", "character", StrProp(v5Imgs, "globalAiModelSheetBase64", ""));
                        Dictionary<string, object> csMap = v5Imgs.ContainsKey("characterSheetBase64Map") ? v5Imgs["characterSheetBase64Map"] as Dictionary<string, object> : null;
                        if (csMap != null) {
                            foreach (KeyValuePair<string, object> ks in csMap) {
                                addAsset("Character Sheet · Model " + ks.Key, "Character_Sheet_" + ks.Key, "character", ks.Value as string);
                            }
                        }
                        // A model with a role is titled by that role, and one without a role by
                        // its position. The file name is always positional, for example
                        // "Model_2.png".
                        ArrayList models = v5Imgs.ContainsKey("models") ? v5Imgs["models"] as ArrayList : null;
                        if (models != null) {
                            for (int mi = 0; mi < models.Count; mi++) {
                                Dictionary<string, object> model = models[mi] as Dictionary<string, object>;
                                if (model == null) continue;
                                string role = StrProp(model, "role", "");
                                string modelTitle = string.IsNullOrEmpty(role) ? ("Foto Model #" + (mi + 1)) : ("Foto Model · " + role);
                                addAsset(modelTitle, "Model_" + (mi + 1), "character", StrProp(model, "base64", ""));
                            }
                        }
                        addAsset("Location Sheet", "Location_Sheet", "location", StrProp(v5Imgs, "locationSheetBase64", ""));
                        addAsset("Foto Referensi Lokasi", "Foto_Lokasi", "location", StrProp(v5Imgs, "globalBgBase64", ""));
                        // Entries in these arrays may be plain data-URL strings or objects with
                        // base64. For objects, the label uses fromModel, then fromCastId, then
                        // fromProductId. For example, a third entry {fromModel:"A"} in the product
                        // list gives title "Foto Produk Tambahan · A" and file
                        // "Produk_Tambahan_3.png".
                        Action<string, string, string, string> addAssetList = (arrKey, title, fnPfx, kind) => {
                            ArrayList arr = v5Imgs.ContainsKey(arrKey) ? v5Imgs[arrKey] as ArrayList : null;
                            if (arr == null) return;
                            for (int ai = 0; ai < arr.Count; ai++) {
                                object entry = arr[ai];
                                if (entry is string) addAsset(title + " #" + (ai + 1), fnPfx + "_" + (ai + 1), kind, entry as string);
                                else if (entry is Dictionary<string, object>) {
                                    Dictionary<string, object> md = (Dictionary<string, object>)entry;
                                    string src = StrProp(md, "fromModel", ""); if (string.IsNullOrEmpty(src)) src = StrProp(md, "fromCastId", ""); if (string.IsNullOrEmpty(src)) src = StrProp(md, "fromProductId", "");
                                    string lbl = !string.IsNullOrEmpty(src) ? (title + " · " + src) : (title + " #" + (ai + 1));
                                    addAsset(lbl, fnPfx + "_" + (ai + 1), kind, StrProp(md, "base64", ""));
                                }
                            }
                        };
                        addAssetList("additionalProductPhotos", "Foto Produk Tambahan", "Produk_Tambahan", "product");
                        addAssetList("additionalLocationPhotos", "Foto Lokasi Tambahan", "Lokasi_Tambahan", "location");
                        // Anchor values that are not strings become null and are dropped by
                        // addPrompt.
                        Dictionary<string, object> anc = v5Imgs.ContainsKey("anchors") ? v5Imgs["anchors"] as Dictionary<string, object> : null;
                        if (anc != null) {
                            foreach (KeyValuePair<string, object> anchor in anc) {
                                addPrompt("Visual Anchor · " + anchor.Key, anchor.Value as string);
                            }
                        }
                    }
                    // Set once productionItems has at least one entry. From then on the outputs
                    // loop skips every output, text-only ones included.
                    bool usedProdItems = false;
                    ArrayList prodItemsSrc = doc.ContainsKey("productionItems") ? doc["productionItems"] as ArrayList : null;
                    if (prodItemsSrc != null && prodItemsSrc.Count > 0) {
                        usedProdItems = true;
                        for (int pi = 0; pi < prodItemsSrc.Count; pi++) {
                            Dictionary<string, object> itSrc = prodItemsSrc[pi] as Dictionary<string, object>;
                            if (itSrc == null) continue;
                            int no = pi + 1;
                            // The scene number defaults to position plus one, and a "no" field
                            // replaces it.
                            if (itSrc.ContainsKey("no") && itSrc["no"] != null) int.TryParse(itSrc["no"].ToString(), out no);
                            string rawTitle = (StrProp(itSrc, "title", "") ?? "").Trim();
                            string prodTitle = "Scene #" + no;
                            // A title that only repeats the scene number, such as "Scene 3" or
                            // "scene #3", is not appended. For example, no 2 with title "Opening"
                            // gives "Scene #2 · Opening", while "Scene 2" leaves "Scene #2".
                            if (!string.IsNullOrEmpty(rawTitle) && !Regex.IsMatch(rawTitle, @"^scene\s*#?\s*\d+$", RegexOptions.IgnoreCase)) {
                                prodTitle = prodTitle + " · " + rawTitle;
                            }
                            string vp = StrProp(itSrc, "videoPrompt", "") ?? "";
                            string ip = StrProp(itSrc, "imagePrompt", "") ?? "";
                            string narr = (StrProp(itSrc, "narration", "") ?? "").Trim();
                            string motionSettings = (StrProp(itSrc, "motionSettings", "") ?? "").Trim();
                            // Only a JSON boolean true counts. A string "true" or any other value
                            // leaves promptEdited false, so the motion and narration text is
                            // merged in.
                            bool promptEdited = itSrc.ContainsKey("promptEdited") && itSrc["promptEdited"] is bool && (bool)itSrc["promptEdited"];
                            // Fallback: kalau videoPrompt kosong, pakai imagePrompt
                            if (string.IsNullOrWhiteSpace(vp)) vp = ip;
                            // Selalu gabungkan motionSettings + narasi/dialog ke videoPrompt kalau belum termuat,
                            // KECUALI promptEdited = true (user sudah edit manual — biarkan teks asli user, jangan tambah)
                            if (!promptEdited) {
                                // The motion settings go first, and any existing prompt moves
                                // under [SARAN GERAKAN]. This is skipped if the marker or the
                                // settings text is already present, so reloading does not stack it
                                // twice. For example, motionSettings "pan kiri" and vp "close-up" become
                                // "[SETTING GERAKAN]\npan kiri\n\n[SARAN GERAKAN]\nclose-up". This
                                // runs before the narration step so narration always ends up last.
                                if (!string.IsNullOrEmpty(motionSettings) && vp.IndexOf("[SETTING GERAKAN]", StringComparison.OrdinalIgnoreCase) < 0 && vp.IndexOf(motionSettings, StringComparison.OrdinalIgnoreCase) < 0) {
                                    vp = "[SETTING GERAKAN]\n" + motionSettings + (!string.IsNullOrWhiteSpace(vp) ? "\n\n[SARAN GERAKAN]\n" + vp : "");
                                }
                                // Narration is appended only when the prompt does not already
                                // contain it, ignoring case. For example, vp "close-up" with
                                // narration "Halo" becomes "close-up\n\n[NARASI / DIALOG]\nHalo".
                                if (!string.IsNullOrEmpty(narr) && vp.IndexOf(narr, StringComparison.OrdinalIgnoreCase) < 0) {
                                    vp = (!string.IsNullOrWhiteSpace(vp) ? vp.TrimEnd() + "\n\n" : "") + "[NARASI / DIALOG]\n" + narr;
                                }
                            }
                            // Unlike generated scenes, these cards carry promptEdited and
                            // imagePrompt, and menuKey is empty. itemIndex is the position in
                            // productionItems.
                            scenes.Add(new Dictionary<string, object>() {
                            { "title", prodTitle },
                            { "section", (StrProp(itSrc, "section", "") ?? "").Trim() },
                            { "image", NormalizeImgDataUrl(StrProp(itSrc, "image", "")) },
                            { "imageName", "Scene_" + no + ".png" },
                            { "videoPrompt", vp ?? "" },
                            { "imagePrompt", ip ?? "" },
                            { "narration", narr },
                            { "promptEdited", promptEdited },
                            { "editType", "productionItem" },
                            { "menuKey", "" },
                            { "itemIndex", pi }
                        });
                        }
                    }
                    // Ambil narasi global
                    ArrayList globalNarrationList = doc.ContainsKey("globalNarration") ? doc["globalNarration"] as ArrayList : null;
                    // Entries may be strings or objects. For an object, its "text" field is used,
                    // or "narration" if "text" is empty. Each non-blank line is trimmed and placed
                    // on its own line of one combined prompt.
                    if (globalNarrationList != null && globalNarrationList.Count > 0) {
                        StringBuilder sbNarr = new StringBuilder();
                        foreach (object entry in globalNarrationList) {
                            string line = entry as string;
                            if (string.IsNullOrEmpty(line)) {
                                Dictionary<string, object> entryMap = entry as Dictionary<string, object>;
                                if (entryMap != null) {
                                    line = StrProp(entryMap, "text", "");
                                    if (string.IsNullOrEmpty(line)) line = StrProp(entryMap, "narration", "");
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(line)) sbNarr.AppendLine(line.Trim());
                        }
                        if (sbNarr.Length > 0) addPrompt("Script / Narasi Global", sbNarr.ToString().Trim());
                    }
                    // These fields are read by their literal hyphenated keys. Empty values add
                    // nothing because addPrompt skips blank text.
                    if (v5Fields != null) {
                        addPrompt("Konsep Produk & Foto", StrProp(v5Fields, "product-info-input", ""));
                        addPrompt("Ide Cerita Skenario", StrProp(v5Fields, "scenario-concept", ""));
                        addPrompt("Topik POV", StrProp(v5Fields, "pov-topic", ""));
                        addPrompt("Detail Lokasi", StrProp(v5Fields, "global-bg-detail", ""));
                        addPrompt("Detail Karakter AI", StrProp(v5Fields, "ai-model-custom-details", ""));
                    }
                    if (v5Outs != null) {
                        foreach (KeyValuePair<string, object> output in v5Outs) {
                            // Only string outputs are used. Empty strings and non-string values
                            // are skipped before any parsing.
                            string sv = output.Value as string;
                            if (string.IsNullOrEmpty(sv)) continue;
                            // Jika kita sudah punya production items, jangan double-add dari outputs
                            if (usedProdItems) continue;
                            // The pattern captures only data:image URLs in a quoted src attribute
                            // of an img tag. Images referenced by ordinary URLs do not count and
                            // leave the output as text.
                            MatchCollection imgsInOut = Regex.Matches(sv, "<img[^>]+src=[\"'](data:image/[^\"']+)[\"']", RegexOptions.IgnoreCase);
                            // Computed once per output. Every image card from the same output gets
                            // this same text unless an edited prompt overrides it.
                            string stripped = HtmlToReadableText(sv);
                            // Kalau output mengandung gambar, treat sebagai scene cards
                            if (imgsInOut.Count > 0) {
                                foreach (Match im in imgsInOut) {
                                    // The number follows the running count of all scene cards, not
                                    // the image's place in this output. For example, with two
                                    // cards already present and output key "ugc", the title is
                                    // "Scene #3 (UGC)" and the image name is "Scene_3_ugc.png".
                                    string scTitle = "Scene #" + (scenes.Count + 1) + " (" + output.Key.ToUpperInvariant() + ")";
                                    // An edit is found only by an exact title match. A stored
                                    // value that is not a string becomes null and ends up as an
                                    // empty prompt.
                                    string vp = editedPrompts != null && editedPrompts.ContainsKey(scTitle) ? editedPrompts[scTitle] as string : stripped;
                                    scenes.Add(new Dictionary<string, object>() {
                                    { "title", scTitle },
                                    { "section", output.Key.ToUpperInvariant() },
                                    { "image", NormalizeImgDataUrl(im.Groups[1].Value) },
                                    { "imageName", "Scene_" + (scenes.Count + 1) + "_" + output.Key + ".png" },
                                    { "videoPrompt", vp ?? "" },
                                    { "imagePrompt", "" },
                                    { "narration", "" },
                                    { "editType", "editedScenePrompt" },
                                    { "menuKey", "" },
                                    { "itemIndex", scenes.Count },
                                    { "sceneKey", scTitle }
                                });
                                }
                            } else {
                                // Outputs with no embedded image become one prompt of their
                                // readable text, if it is not blank.
                                if (!string.IsNullOrWhiteSpace(stripped)) addPrompt("Hasil Output & Prompt (" + output.Key.ToUpperInvariant() + ")", stripped);
                            }
                        }
                    }
                }
                // Built from the whole document whatever layout it used. It is serialized to a
                // string here and sent separately as jsonPromptText.
                object cleanVideoPromptNode = BuildCleanPromptJsonNode(doc, "");
                string cleanPromptJson = ser.Serialize(cleanVideoPromptNode);
                var resultObj = new Dictionary<string, object> {
                { "id", item.id },
                { "title", item.title },
                { "fileName", item.fileName },
                { "mode", item.mode },
                { "jsonPromptText", cleanPromptJson },
                { "assets", assets },
                { "sceneCards", scenes },
                { "prompts", prompts }
            };
                // The serialized object is valid JavaScript and is placed as the literal argument
                // of the script below, so no extra quoting is needed.
                string json = ser.Serialize(resultObj);
                // In the page, jsonPromptText is re-indented by two spaces when it starts with "{"
                // and parses; a parse error leaves it as is. The handler is called only if
                // window.EsaRightDrawer.receiveProjectDetail exists, otherwise the script does
                // nothing.
                string js = "(function(d){try{if(d.jsonPromptText&&d.jsonPromptText.charAt(0)==='{'){d.jsonPromptText=JSON.stringify(JSON.parse(d.jsonPromptText),null,2);}}catch(e){}if(window.EsaRightDrawer&&window.EsaRightDrawer.receiveProjectDetail){window.EsaRightDrawer.receiveProjectDetail(d);}})(" + json + ");";
                // The script's result is not read; the call is awaited only so that failures reach
                // the surrounding catch.
                await _drawerWebView.CoreWebView2.ExecuteScriptAsync(js);
            } catch { }
        }

        /// <summary>The SHA-256 of a data URL as hex: equal images give equal keys.</summary>
        private static string ImageHashKeyForDataUrl(string dataUrl) {
            // Hashes the full data URL text, prefix included, so the same pixels under different
            // prefixes give different keys.
            using (SHA256 sha = SHA256.Create()) {
                // A null data URL is hashed as the empty string instead of throwing.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(dataUrl ?? ""));
                // BitConverter gives dash-separated upper-case pairs. Removing the dashes leaves
                // 64 upper-case hex characters.
                return BitConverter.ToString(h).Replace("-", "");
            }
        }

    }
}
