/*
 * Loads, repairs and saves the studio's AppConfig as JSON, and derives licence, expiry, referral
 * and commission values from it. Load reads two copies, one in a data folder beside the executable
 * and one under the user's local application data, and picks one of them. It fills missing fields
 * through EnsureDefaults and writes the merged result back to both files through SaveToPaths,
 * which keeps the two copies in step. The Create* builders supply the default plans, sites,
 * landing page and owner licence used by both CreateDefault and EnsureDefaults.
 * EvaluateLocalMemberAccess checks a member in a fixed order and relies on FormatExpirySummary for
 * the expiry step, and IsCurrentSessionAccessValid reruns that check for the saved session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DordaNo
{
    /// <summary>
    /// Has no fields of its own. All state lives in the AppConfig passed between methods and in the
    /// two JSON files, so callers must hand in the config they loaded and call Save to keep any
    /// change.
    /// </summary>
    public static class ConfigStore
    {
        /// <summary>
        /// The program's fixed build version, kept apart from AppConfig.VersionText. EnsureDefaults
        /// may rewrite VersionText to a display string when it is empty or contains the text that
        /// method checks for.
        /// </summary>
        public const string CurrentAppVersion = "5.5.13";

        public static string BaseDataDir
        {
            get
            {
                // Every read of this property creates the folder if it is missing, so callers can
                // write into the returned path at once. Exceptions from CreateDirectory are not
                // caught and reach the caller.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jarvis_AI_Studio");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string ProfilesRootDir
        {
            get
            {
                // Builds on BaseDataDir, so reading this property also makes sure the parent
                // folder exists before this subfolder is created.
                string dir = Path.Combine(BaseDataDir, "WebProfiles");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Folder data lokal sejajar dengan Jarvis-AI-Studio.exe (layout standar distribusi);
        /// null bila folder itu tidak bisa dibuat (mis. folder instalasi read-only), sehingga hanya LocalData dipakai.</summary>
        public static string AppLocalDataFile
        {
            get
            {
                // BaseDirectory is the folder the running program was loaded from, so this copy
                // sits beside the executable. Any exception while creating the folder becomes a
                // null path. LoadFromPaths and SaveToPaths both read a null path as "skip this
                // copy".
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
                catch { return null; }
                return Path.Combine(dir, "studio_config.json");
            }
        }

        public static string ConfigFilePath
        {
            get
            {
                // Unlike AppLocalDataFile, this never returns null. The folder exists because
                // BaseDataDir creates it, but the file itself may not exist yet.
                return Path.Combine(BaseDataDir, "studio_config.json");
            }
        }

        /// <summary>
        /// Returns the parsed config, or null when the path is empty, the file is missing, or all
        /// five attempts fail. An attempt fails when opening or parsing throws, when the text is
        /// empty or whitespace, or when the serializer yields null. A null or missing path returns
        /// at once, so a first run pays no waiting time.
        /// </summary>
        private static AppConfig TryReadFileWithRetry(string path, JavaScriptSerializer ser)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets the read go ahead while another process still holds
                    // the file open for writing. A half-written file then fails to parse, and the
                    // loop simply tries again.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(fs, Encoding.UTF8))
                    {
                        string json = reader.ReadToEnd();
                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            AppConfig cfg = ser.Deserialize<AppConfig>(json);
                            if (cfg != null) return cfg;
                        }
                    }
                }
                catch
                {
                    // Retry singkat untuk mengatasi file-lock instance ganda / standby session.
                }
                // The pause follows every failed attempt, including the fifth. A file that never
                // becomes readable therefore costs about five times 40 ms before null is returned.
                System.Threading.Thread.Sleep(40);
            }
            return null;
        }

        /// <summary>
        /// Writes the JSON to a sibling .tmp file first and then copies it over the target with
        /// overwrite, so the target is only touched once the full text has been written. The text
        /// is UTF-8 without a byte-order mark. Errors from the write or the copy reach the caller.
        /// Deleting the .tmp file is best effort, so a leftover .tmp can remain and is simply
        /// overwritten by the next save.
        /// </summary>
        private static void WriteAtomic(string targetPath, string json)
        {
            string dir = Path.GetDirectoryName(targetPath);
            // Creates the parent folder so that a first save into a new location does not fail. A
            // bare file name gives an empty directory name, and this step is skipped.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = targetPath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Copy(tmp, targetPath, true);
            try { File.Delete(tmp); } catch { }
        }

        /// <summary>
        /// Uses the copy beside the executable as primary and the local-application-data copy as
        /// secondary. The primary path may be null, which LoadFromPaths accepts.
        /// </summary>
        public static AppConfig Load()
        {
            return LoadFromPaths(AppLocalDataFile, ConfigFilePath);
        }

        public static AppConfig LoadFromPaths(string appLocalFile, string localAppFile)
        {
            // The length cap must equal the one in SaveToPaths. Otherwise a config large enough to
            // be written could fail to deserialize, and Load would then hand back defaults.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = 10485760;

            // Both copies are read even when the primary succeeds, because the session guard and
            // the resync decision below compare the two objects.
            AppConfig primary = !string.IsNullOrEmpty(appLocalFile) ? TryReadFileWithRetry(appLocalFile, ser) : null;
            AppConfig secondary = !string.IsNullOrEmpty(localAppFile) ? TryReadFileWithRetry(localAppFile, ser) : null;

            // The primary wins by default. The secondary is used on its own only when the primary
            // path is null, the file is missing, or it stayed unreadable.
            AppConfig cfg = primary ?? secondary;

            // Guard anti session-bleed: jika file data/ (primary) belum punya email tetapi LocalData
            // punya sesi login member, pakai LocalData kecuali primary eksplisit beda akun aktif.
            if (primary != null && secondary != null
                && string.IsNullOrEmpty(primary.LicenseVerifiedEmail)
                && string.IsNullOrEmpty(primary.UserEmail)
                && !secondary.LoggedOut
                && (!string.IsNullOrEmpty(secondary.LicenseVerifiedEmail) || !string.IsNullOrEmpty(secondary.UserEmail)))
            {
                // The secondary object becomes the result. The primary's display version, and its
                // landing block when the secondary has none, are carried over so those values from
                // the data folder are not lost. Example: the primary has no emails and a filled
                // Landing, and the secondary has UserEmail set, LoggedOut false and Landing null.
                // The result is the secondary with the primary's Landing attached.
                cfg = secondary;
                if (!string.IsNullOrEmpty(primary.VersionText)) cfg.VersionText = primary.VersionText;
                if (primary.Landing != null && cfg.Landing == null) cfg.Landing = primary.Landing;
            }

            // A readable config below version 3 is discarded too. It is replaced by CreateDefault
            // and written over both copies. File.Exists returns false for a null path, so a null
            // primary path never counts as an existing file here.
            if (cfg == null || cfg.ConfigVersion < 3)
            {
                // File yang ada tetapi gagal dibaca (terkunci / JSON rusak) tidak ditimpa default.
                bool unreadable = cfg == null && (File.Exists(appLocalFile) || File.Exists(localAppFile));
                // The fresh default does not go through EnsureDefaults on this pass. Fields that
                // only EnsureDefaults fills, such as DeviceId or the brand texts, keep AppConfig's
                // initial values until the next Load reads the saved file back and repairs it.
                cfg = CreateDefault();
                if (!unreadable) SaveToPaths(cfg, appLocalFile, localAppFile);
            }
            else if (EnsureDefaults(cfg) || (cfg == secondary && primary != null))
            {
                // Simpan versi terpadu (data/ + LocalData) agar kedua file tetap sinkron.
                SaveToPaths(cfg, appLocalFile, localAppFile);
            }
            // The returned instance is the one that was just saved, if any save happened. Later
            // edits to it persist only through Save.
            return cfg;
        }

        /// <summary>
        /// Writes to the same two locations Load reads, so the next Load finds identical content in
        /// both. When AppLocalDataFile is null, only the local-application-data copy is written.
        /// </summary>
        public static void Save(AppConfig cfg)
        {
            SaveToPaths(cfg, AppLocalDataFile, ConfigFilePath);
        }

        public static void SaveToPaths(AppConfig cfg, string appLocalFile, string localAppFile)
        {
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.MaxJsonLength = 10485760;
                // The object is serialized once, and the same text goes to both files. Each write
                // has its own catch, so a read-only install folder does not stop the second copy.
                // The outer catch also swallows serialization errors, so callers get no sign of
                // whether anything was written.
                string json = ser.Serialize(cfg);

                if (!string.IsNullOrEmpty(appLocalFile))
                {
                    try { WriteAtomic(appLocalFile, json); } catch { }
                }
                if (!string.IsNullOrEmpty(localAppFile))
                {
                    try { WriteAtomic(localAppFile, json); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Repairs a loaded config in place and returns true when any field changed, which tells
        /// LoadFromPaths to write the result back. Most checks fill only null or empty values and
        /// keep the user's data. Some also replace values that contain a given text, and the
        /// numeric checks replace zero or negative values. Because a repaired config is saved, most
        /// repairs happen once and later loads find nothing to change.
        /// </summary>
        private static bool EnsureDefaults(AppConfig cfg)
        {
            bool changed = false;
            // Besides the empty case, a brand name containing the checked substring is replaced.
            // Contains is case-sensitive, so the same text in other casings is kept.
            if (string.IsNullOrEmpty(cfg.BrandName) || cfg.BrandName.Contains("galveTro"))
            {
                cfg.BrandName = "Jarvis AI Studio";
                changed = true;
            }
            if (string.IsNullOrEmpty(cfg.VersionText) || cfg.VersionText.Contains("v1.0"))
            {
                cfg.VersionText = "v5.5";
                changed = true;
            }
            if (string.IsNullOrEmpty(cfg.Subtitle) || cfg.Subtitle.Contains("Akses Banyak"))
            {
                cfg.Subtitle = "Sacred Creator Engine & Direct Storyboard 4K";
                changed = true;
            }
            // These fields are only turned from null into an empty string, and an existing empty
            // string stays as it is. After a load, callers can rely on them being non-null.
            if (cfg.UserName == null) { cfg.UserName = ""; changed = true; }
            if (cfg.UserEmail == null) { cfg.UserEmail = ""; changed = true; }
            if (cfg.LicenseCode == null) { cfg.LicenseCode = ""; changed = true; }
            if (cfg.ReferralCode == null) { cfg.ReferralCode = ""; changed = true; }
            if (string.IsNullOrEmpty(cfg.PlanLabel)) { cfg.PlanLabel = "VIP LIFETIME"; changed = true; }
            if (string.IsNullOrEmpty(cfg.ExpiryText)) { cfg.ExpiryText = "Akses Selamanya"; changed = true; }
            if (string.IsNullOrEmpty(cfg.WhatsAppNumber)) { cfg.WhatsAppNumber = "6281200000000"; changed = true; }
            if (string.IsNullOrEmpty(cfg.SocialHandle)) { cfg.SocialHandle = "@budisantoso.ai"; changed = true; }
            // A count of zero or below counts as unset and is replaced, so zero cannot be kept
            // through a load.
            if (cfg.OnlineCount <= 0) { cfg.OnlineCount = 18; changed = true; }
            if (string.IsNullOrEmpty(cfg.ApiEnvironment)) { cfg.ApiEnvironment = "staging"; changed = true; }
            // The comparison is exact and ordinal. Any other stored value, including a user edit,
            // is replaced on every load, and the changed flag is then set.
            string wantStaging = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";
            if (!string.Equals(cfg.StagingApiUrl, wantStaging, StringComparison.Ordinal))
            {
                cfg.StagingApiUrl = wantStaging;
                changed = true;
            }
            if (cfg.ProductionApiUrl == null) { cfg.ProductionApiUrl = ""; changed = true; }
            if (string.IsNullOrEmpty(cfg.DeviceId))
            {
                // The id is WIN- followed by the first 12 hex digits of a new GUID in upper case.
                // Example: a GUID starting 3f2a9c41d0e7 gives WIN-3F2A9C41D0E7, 16 characters in
                // all. The id is created once and then kept, because later loads find it set.
                // Desktop device binding in EvaluateLocalMemberAccess compares member records
                // against it.
                cfg.DeviceId = "WIN-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
                changed = true;
            }
            if (string.IsNullOrEmpty(cfg.WorkspaceLayoutMode)) { cfg.WorkspaceLayoutMode = "profile_bar"; changed = true; }
            // The accepted zoom range is 0.5 to 2.0 inclusive, and anything outside it, including
            // 0, resets to 1.0. Example: 2.5 becomes 1.0, while 2.0 stays.
            if (cfg.ZoomFactor < 0.5 || cfg.ZoomFactor > 2.0) { cfg.ZoomFactor = 1.0d; changed = true; }
            // Sites and Avatars are replaced when empty as well as when null, so neither list can
            // stay empty. ApiKeys below is replaced only when null, so an empty key list survives.
            if (cfg.Sites == null || cfg.Sites.Count == 0) { cfg.Sites = CreateDefaultSites(); changed = true; }
            // This runs after UserEmail was normalised above, so the default key entry gets a
            // non-null email.
            if (cfg.ApiKeys == null) { cfg.ApiKeys = CreateDefaultApiKeys(cfg.UserEmail); changed = true; }
            if (cfg.Avatars == null || cfg.Avatars.Count == 0) { cfg.Avatars = CreateDefaultAvatars(); changed = true; }
            if (string.IsNullOrEmpty(cfg.StudioUrl))
            {
                cfg.StudioUrl = "https://share.gemini.google/YOUR_SHARE_ID";
                changed = true;
            }
            if (cfg.AppPlusTools == null)
            {
                cfg.AppPlusTools = new List<AppPlusToolItem>();
                changed = true;
            }
            if (cfg.Prompts == null) { cfg.Prompts = new List<PromptItem>(); changed = true; }
            if (cfg.Tutorials == null) { cfg.Tutorials = new List<TutorialItem>(); changed = true; }
            if (cfg.ShopModules == null) { cfg.ShopModules = new List<ShopModuleItem>(); changed = true; }
            if (string.IsNullOrEmpty(cfg.ResellerBaseUrl))
            {
                cfg.ResellerBaseUrl = "https://galvetro.example/beli";
                changed = true;
            }
            // These price and commission checks treat zero or below as unset, so none of these
            // values can be stored as zero. Example: a commission percent set to 0 comes back as
            // 20 on the next load.
            if (cfg.ResellerNormalPrice <= 0d)
            {
                cfg.ResellerNormalPrice = 500000d;
                changed = true;
            }
            if (cfg.ResellerPromoPrice <= 0d)
            {
                cfg.ResellerPromoPrice = 250000d;
                changed = true;
            }
            // The promo code and label are replaced only when null. An empty string saved on
            // purpose stays empty and is not filled in again.
            if (cfg.ResellerPromoCode == null)
            {
                cfg.ResellerPromoCode = "JARVIS50";
                changed = true;
            }
            if (cfg.ResellerPromoLabel == null)
            {
                cfg.ResellerPromoLabel = "Promo Spesial — Diskon 50%";
                changed = true;
            }
            if (string.IsNullOrEmpty(cfg.ResellerCommissionType))
            {
                cfg.ResellerCommissionType = "percent";
                changed = true;
            }
            if (cfg.ResellerCommissionPercent <= 0d)
            {
                cfg.ResellerCommissionPercent = 20d;
                changed = true;
            }
            if (cfg.ResellerCommissionFixed <= 0d)
            {
                cfg.ResellerCommissionFixed = 50000d;
                changed = true;
            }
            if (cfg.ResellerMinWithdraw <= 0)
            {
                cfg.ResellerMinWithdraw = 50000;
                changed = true;
            }
            if (cfg.Resellers == null)
            {
                cfg.Resellers = new List<ResellerMemberItem>();
                changed = true;
            }
            if (cfg.ResellerSales == null)
            {
                cfg.ResellerSales = new List<ResellerSaleItem>();
                changed = true;
            }
            if (cfg.ResellerPayouts == null)
            {
                cfg.ResellerPayouts = new List<ResellerPayoutItem>();
                changed = true;
            }
            if (cfg.CloudflareWorkerUrl == null) { cfg.CloudflareWorkerUrl = ""; changed = true; }
            if (cfg.CloudflareAdminSecret == null) { cfg.CloudflareAdminSecret = ""; changed = true; }
            if (cfg.GoogleOAuthClientId == null) { cfg.GoogleOAuthClientId = ""; changed = true; }
            if (cfg.GoogleOAuthClientSecret == null) { cfg.GoogleOAuthClientSecret = ""; changed = true; }
            if (cfg.LicenseVerifiedEmail == null) { cfg.LicenseVerifiedEmail = ""; changed = true; }
            // An empty plan id defaults to lt. GetPlanDurationDays and FormatExpirySummary treat
            // that id as having no end date.
            if (string.IsNullOrEmpty(cfg.ActivePlanId)) { cfg.ActivePlanId = "lt"; changed = true; }
            if (cfg.ActiveExpiresAtUtc == null) { cfg.ActiveExpiresAtUtc = ""; changed = true; }
            if (cfg.AccessPlans == null || cfg.AccessPlans.Count == 0)
            {
                cfg.AccessPlans = CreateDefaultAccessPlans();
                changed = true;
            }
            else
            {
                // A non-empty plan list is patched, not replaced. Plans with other ids, null
                // entries and fields such as prices are left alone, and default ids missing from
                // the list are not added back.
                var defPlans = CreateDefaultAccessPlans();
                foreach (var plan in cfg.AccessPlans)
                {
                    if (plan == null) continue;
                    // The id is trimmed and lower-cased, but the match below ignores case anyway,
                    // so only the trim changes the result.
                    string pid = (plan.Id ?? "").Trim().ToLowerInvariant();
                    AccessPlanItem defP = null;
                    foreach (var dp in defPlans) { if (string.Equals(dp.Id, pid, StringComparison.OrdinalIgnoreCase)) { defP = dp; break; } }
                    if (defP != null)
                    {
                        // The default purchase link is applied when the plan's own link is blank
                        // or starts with the tested prefix, ignoring case. Any other stored link
                        // is kept.
                        if (string.IsNullOrWhiteSpace(plan.PurchaseUrl) || plan.PurchaseUrl.StartsWith("https://galvetro.example/beli/", StringComparison.OrdinalIgnoreCase))
                        {
                            plan.PurchaseUrl = defP.PurchaseUrl;
                            changed = true;
                        }
                        if (string.IsNullOrWhiteSpace(plan.Perks)) { plan.Perks = defP.Perks; changed = true; }
                    }
                }
            }
            // The Android and dual lists are only replaced as a whole when null or empty. Unlike
            // the Windows list, their entries are never patched one by one.
            if (cfg.AndroidPlans == null || cfg.AndroidPlans.Count == 0)
            {
                cfg.AndroidPlans = CreateDefaultAndroidPlans();
                changed = true;
            }
            if (cfg.DualPlans == null || cfg.DualPlans.Count == 0)
            {
                cfg.DualPlans = CreateDefaultDualPlans();
                changed = true;
            }
            // Only a null list gets the default owner licence. An empty list stays empty, so
            // removing every member survives later loads.
            if (cfg.MemberLicenses == null)
            {
                cfg.MemberLicenses = CreateDefaultMemberLicenses(cfg);
                changed = true;
            }
            else
            {
                // Members without a platform become dual, which EvaluateLocalMemberAccess lets
                // through on any platform. Null entries are skipped.
                foreach (var m in cfg.MemberLicenses)
                {
                    if (m != null && string.IsNullOrWhiteSpace(m.AllowedPlatform))
                    {
                        m.AllowedPlatform = "dual";
                        changed = true;
                    }
                    if (m != null && m.AndroidDeviceId == null)
                    {
                        m.AndroidDeviceId = "";
                        changed = true;
                    }
                }
            }
            if (cfg.Landing == null)
            {
                cfg.Landing = CreateDefaultLandingConfig();
                changed = true;
            }
            else
            {
                // An existing landing block is patched field by field rather than replaced, so
                // only blank parts receive default texts.
                if (EnsureLandingDefaults(cfg.Landing)) changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Returns a new list on every call, so callers can edit it without affecting other copies.
        /// The ids 1w, 1m, 1y and lt are the ones GetPlanDurationDays and GetPlanDisplayName
        /// recognise. DurationDays follows the same mapping, with 0 for lifetime. EnsureDefaults
        /// matches stored Windows plans to these ids when it patches purchase links and perks.
        /// </summary>
        public static List<AccessPlanItem> CreateDefaultAccessPlans()
        {
            // Rekomendasi harga akses Desktop Windows Jarvis AI Studio v5.5 (Rupiah)
            return new List<AccessPlanItem>
            {
                new AccessPlanItem {
                    // Perks hold several lines in one string, separated by newline characters.
                    Id = "1w", Name = "1 Minggu", DurationDays = 7, Tag = "COBA / MINGGUAN",
                    NormalPrice = 99000, Price = 49000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-ai-studio-1-minggu",
                    Perks = "Semua fitur Jarvis AI Studio Windows\nAkses PROMT+ & Video Tutorial\nLogin aman dengan 1 akun Google\nLink download langsung dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "1m", Name = "1 Bulan", DurationDays = 30, Tag = "PALING POPULER",
                    NormalPrice = 199000, Price = 99000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-ai-studio-1-bulan",
                    Perks = "Semua fitur Jarvis AI Studio Windows\nUpdate pustaka prompt & tutorial rutin\nLogin Google + Kode Verifikasi unik\nLink download langsung dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "1y", Name = "1 Tahun", DurationDays = 365, Tag = "HEMAT 60%",
                    NormalPrice = 999000, Price = 399000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-ai-studio-1-tahun",
                    Perks = "Hemat hingga 60% dibanding bulanan\nUpdate fitur & modul selama 1 tahun\nPrioritas bantuan saat pindah PC/laptop\nLink download langsung dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "lt", Name = "Lifetime", DurationDays = 0, Tag = "VIP LIFETIME",
                    NormalPrice = 1499000, Price = 599000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-ai-studio-lifetime",
                    Perks = "Tanpa biaya perpanjangan selamanya\nBonus akses modul & update masa depan\nPrioritas dukungan & reset perangkat\nLink download langsung dari Lynk.id"
                }
            };
        }

        /// <summary>
        /// Uses the same four ids and durations as the Windows list, so lookups by id work the same
        /// for every platform list. Only prices, tags, links and perks differ. After creation these
        /// plans are never patched by EnsureDefaults.
        /// </summary>
        public static List<AccessPlanItem> CreateDefaultAndroidPlans()
        {
            return new List<AccessPlanItem>
            {
                new AccessPlanItem {
                    Id = "1w", Name = "1 Minggu", DurationDays = 7, Tag = "ANDROID · 7 HARI",
                    NormalPrice = 79000, Price = 39000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-android-1-minggu",
                    Perks = "Aplikasi Jarvis AI Studio Android (.apk)\nAkses PROMT+, Tutorial Video & Workspace HP\nLogin Google + Kode Verifikasi unik\nLink download APK langsung dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "1m", Name = "1 Bulan", DurationDays = 30, Tag = "ANDROID · 30 HARI",
                    NormalPrice = 159000, Price = 79000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-android-1-bulan",
                    Perks = "Aplikasi Jarvis AI Studio Android (.apk)\nUpdate pustaka prompt & tutorial rutin di HP\nLogin Google + Kode Verifikasi unik\nLink download APK langsung dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "1y", Name = "1 Tahun", DurationDays = 365, Tag = "ANDROID · HEMAT",
                    NormalPrice = 799000, Price = 349000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-android-1-tahun",
                    Perks = "Akses penuh Jarvis AI Studio di HP Android 1 tahun\nUpdate modul rutin via cloud\nPrioritas bantuan saat ganti HP\nLink download APK langsung dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "lt", Name = "Lifetime", DurationDays = 0, Tag = "ANDROID LIFETIME",
                    NormalPrice = 1199000, Price = 499000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-android-lifetime",
                    Perks = "Sekali bayar akses Android selamanya\nBonus modul & update masa depan di HP\nPrioritas dukungan & reset HP\nLink download APK langsung dari Lynk.id"
                }
            };
        }

        /// <summary>
        /// A third list with the same ids. Because ids repeat across the three lists,
        /// MergeCatalogPlansIntoConfig counts new plans by id across all of them together.
        /// </summary>
        public static List<AccessPlanItem> CreateDefaultDualPlans()
        {
            return new List<AccessPlanItem>
            {
                new AccessPlanItem {
                    Id = "1w", Name = "1 Minggu", DurationDays = 7, Tag = "DUAL · PC + HP",
                    NormalPrice = 139000, Price = 69000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-dual-1-minggu",
                    Perks = "Bisa dipakai di PC Windows & HP Android sekaligus\n1 Email Google aktif untuk 2 perangkat\nSemua fitur Workspace, PROMT+, & Tutorial\nLink download Windows & APK dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "1m", Name = "1 Bulan", DurationDays = 30, Tag = "TERLARIS · PC + HP",
                    NormalPrice = 259000, Price = 129000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-dual-1-bulan",
                    Perks = "Aktif bersamaan di 1 PC Windows + 1 HP Android\nUpdate PROMT+ & Tutorial di kedua perangkat\nLogin Google + Kode Verifikasi terpadu\nLink download Windows & APK dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "1y", Name = "1 Tahun", DurationDays = 365, Tag = "DUAL · HEMAT 60%",
                    NormalPrice = 1299000, Price = 499000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-dual-1-tahun",
                    Perks = "Akses penuh PC Windows & HP Android 365 hari\nHemat jauh dibanding beli terpisah\nPrioritas reset slot PC maupun HP\nLink download Windows & APK dari Lynk.id"
                },
                new AccessPlanItem {
                    Id = "lt", Name = "Lifetime", DurationDays = 0, Tag = "VIP DUAL LIFETIME",
                    NormalPrice = 1999000, Price = 699000, PurchaseUrl = "https://lynk.id/galvetro/jarvis-dual-lifetime",
                    Perks = "Sekali bayar aktif di Windows & Android selamanya\nBonus seluruh update fitur PC & HP masa depan\nPrioritas layanan reset PC + HP\nLink download Windows & APK dari Lynk.id"
                }
            };
        }

        /// <summary>
        /// Builds a complete landing block with every text and list filled. CreateDefault and
        /// EnsureDefaults use it whole when no block exists, and EnsureLandingDefaults builds one
        /// on each run and copies single values from it. A few values are empty strings, which
        /// EnsureLandingDefaults treats as valid settings rather than gaps.
        /// </summary>
        public static LandingPageConfig CreateDefaultLandingConfig()
        {
            return new LandingPageConfig
            {
                PageTitle = "Jarvis AI Studio Desktop — Studio Kerja Konten Kreator Windows | galveTro",
                BrandTitle = "JARVIS AI STUDIO",
                BrandSubtitle = "Edisi Desktop Windows v5.5",
                BrandLogoUrl = "assets/logo_galvetro.png",
                HeaderCtaText = "Pilih Lisensi",
                HeroEyebrow = "Aplikasi Desktop Windows 10 & 11 · Verifikasi Akun Google",
                HeroTitlePrefix = "Satu workspace cerdas untuk ubah ide jadi ",
                HeroTitleHighlight = "konten & video viral siap cuan.",
                HeroLead = "Kelola akun AI secara terisolasi, rancang naskah sutradara, jaga konsistensi karakter, akses pustaka prompt plus tutorial video lengkap dalam satu aplikasi desktop Windows.",
                HeroWindowTitle = "JARVIS AI STUDIO v5.5 — DESKTOP WINDOWS",
                HeroMediaCaption = "Tampilan Workspace Resmi Jarvis AI Studio Desktop",
                HeroImageUrl = "assets/app-logo.png",
                HeroVideoUrl = "",
                HeroAssurance1 = "Lisensi Resmi galveTro",
                HeroAssurance2 = "Pembayaran Resmi via Lynk.id",
                HeroAssurance3 = "Login Akun Google & Kode Verifikasi",
                PromoBannerTitle = "PENAWARAN SPESIAL KREATOR INDONESIA",
                PromoBannerSubtitle = "Pilih durasi akses mingguan, bulanan, tahunan, atau VIP Lifetime langsung lewat Lynk.id.",
                FacilitiesKicker = "FASILITAS MEMBER DESKTOP",
                FacilitiesTitle = "Semua yang Anda butuhkan untuk produksi konten AI di Windows.",
                FacilitiesSubtitle = "Begitu email Google Anda terverifikasi aktif, seluruh fasilitas ini terbuka di aplikasi desktop.",
                GalleryKicker = "GALERI TAMPILAN & FITUR",
                GalleryTitle = "Lihat Modul & Antarmuka Jarvis AI Studio",
                GallerySubtitle = "Foto dan video demo produksi yang dikelola langsung dari panel pusat produk.",
                JourneyKicker = "LEBIH DARI SEKADAR SOFTWARE",
                JourneyTitle = "Alur Kerja Kreator: Dari Ide sampai Cuan",
                JourneySubtitle = "Lima tahapan rapi untuk membantu kreator bekerja konsisten tanpa pindah-pindah tab berantakan.",
                VideoKicker = "DEMO & VIDEO PANDUAN",
                VideoTitle = "Lihat Cara Kerja Jarvis AI Studio",
                VideoSubtitle = "Tonton panduan visual penggunaan aplikasi desktop, pustaka prompt, hingga alur verifikasi.",
                YouTubeChannelUrl = "https://www.youtube.com/channel/YOUR_CHANNEL_ID",
                PricingKicker = "INVESTASI KONTEN KREATOR",
                PricingTitle = "Pilih Paket Durasi Akses Sesuai Kebutuhan",
                PricingSubtitle = "Seluruh paket membuka fitur aplikasi Windows Desktop yang sama; perbedaannya hanya masa aktif.",
                PricingBadgeText = "Checkout Eksklusif & Pembayaran Resmi via Lynk.id",
                DownloadKicker = "PANDUAN PEMBELI & DOWNLOAD",
                DownloadTitle = "4 Langkah dari Bayar di Lynk.id sampai Aplikasi Terbuka",
                DownloadSubtitle = "Pembayaran dan pengiriman paket unduhan aplikasi dilakukan 100% melalui sistem produk digital Lynk.id.",
                DownloadBoxTitle = "Tautan Download Muncul Otomatis Setelah Pembayaran Lunas di Lynk.id",
                DownloadBoxDesc = "Setelah checkout di Lynk.id berhasil, halaman sukses dan email invoice dari Lynk.id langsung menampilkan file unduhan aplikasi Windows (.zip / Installer) beserta panduan pemasangan.",
                DownloadFileUrl = "",
                DownloadApkUrl = "",
                DownloadSpecsOs = "Windows 10 / 11 (64-bit) & Android 8.0+",
                DownloadSpecsFile = "Windows (.zip / .exe) + Android (.apk)",
                DownloadApkSpecs = "Android 8.0+ (.apk Ringan)",
                PanduanTitle = "Cara Penggunaan Aplikasi Jarvis AI Studio Desktop",
                PanduanLead = "Panduan lengkap langkah demi langkah instalasi di PC/Laptop Windows, login akun Google, serta pengoperasian modul konten AI.",
                PanduanAboutTitle = "Tentang Jarvis AI Studio Desktop",
                PanduanAboutDesc = "Jarvis AI Studio dirancang khusus untuk kreator konten, afiliator, dan pelaku digital di PC/Laptop Windows 10 & 11 agar semua alur kerja AI, riset, dan naskah berjalan aman dengan sesi terisolasi di perangkat lokal.",
                FaqKicker = "PERTANYAAN UMUM",
                FaqTitle = "Hal yang Sering Ditanyakan",
                FaqSubtitle = "Jawaban cepat seputar pembelian Lynk.id, download aplikasi Windows, dan verifikasi akun Google.",
                FooterDescription = "Software desktop all-in-one Windows untuk kreator konten video, affiliate marketing, dan produksi visual AI di Indonesia.",
                CopyrightOwner = "Budi Santoso - galveTro",
                SupportLabel = "Tanya Customer Support",
                CustomNoticeHtml = "",
                Facilities = new List<LandingFeatureItem>
                {
                    new LandingFeatureItem { Id="f1", Icon="👥", Chip="Komunitas Eksklusif", Title="Grup Diskusi Member WhatsApp", Description="Terhubung bersama kreator aktif untuk berbagi formula prompt, strategi konten, dan dukungan pemakaian." },
                    new LandingFeatureItem { Id="f2", Icon="🎬", Chip="Modul Unggulan", Title="Studio Sutradara & Storyboard", Description="Bangun naskah video berstruktur kuat scene-by-scene, hook 3 detik pembuka, dan arahan angle kamera." },
                    new LandingFeatureItem { Id="f3", Icon="💎", Chip="Update Rutin", Title="Pustaka PROMT+ Siap Salin", Description="Kumpulan prompt video dan visual terkurasi lengkap dengan video preview dan tombol salin sekali klik." },
                    new LandingFeatureItem { Id="f4", Icon="📦", Chip="Produksi Konten", Title="Affiliate Kit & Ide Produk", Description="Susun naskah promosi produk, hook video pendek, hingga ide caption yang relevan untuk media sosial." },
                    new LandingFeatureItem { Id="f5", Icon="⚡", Chip="Produksi Pro", Title="Workspace Multi-Sesi Rapi", Description="Kelola berbagai akun kerja dalam lingkungan desktop terisolasi sehingga sesi login tersimpan aman dan tidak saling campur." },
                    new LandingFeatureItem { Id="f6", Icon="🎓", Chip="Pendampingan Penuh", Title="Tutorial Video & Checklist", Description="Modul video panduan bertahap di dalam aplikasi lengkap dengan checklist poin praktik dan layanan bantuan resmi." }
                },
                JourneySteps = new List<LandingStepItem>
                {
                    new LandingStepItem { Number="01", Tag="CHECKOUT", Title="Pilih Durasi via Lynk.id", Description="Pilih paket 1 Minggu, 1 Bulan, 1 Tahun, atau Lifetime lalu bayar aman via Lynk.id memakai email Google aktif Anda.", Note="Otomatis terdata" },
                    new LandingStepItem { Number="02", Tag="DOWNLOAD", Title="Unduh Aplikasi Windows", Description="Dapatkan tautan download aplikasi desktop langsung setelah transaksi sukses di halaman Lynk.id dan email Anda.", Note="Siap instal di PC/Laptop" },
                    new LandingStepItem { Number="03", Tag="VERIFIKASI", Title="Masuk dengan Google", Description="Buka Jarvis-AI-Studio.exe, klik Masuk dengan Google, dan sistem menampilkan Kode Verifikasi perangkat.", Note="Terkunci aman" },
                    new LandingStepItem { Number="04", Tag="PRODUKSI", Title="Susun Konten & Prompt", Description="Gunakan Workspace, PROMT+, dan panduan TUTORIAL untuk membuat aset visual serta video iklan cepat.", Note="Alur kerja terpadu" },
                    new LandingStepItem { Number="05", Tag="MONETISASI", Title="Publikasi & Cuan", Description="Unggah konten video konsisten berkualitas sinematik ke TikTok, Reels, maupun Shorts Anda.", Note="Siap skala usaha" }
                },
                Images = new List<LandingImageItem>
                {
                    new LandingImageItem { Id="li_1", Slot="hero", Title="Workspace Jarvis AI Studio Desktop", Description="Antarmuka kerja utama versi desktop Windows v5.5.", Badge="HERO BANNER", ImageUrl="assets/app-logo.png", SortOrder=1 },
                    new LandingImageItem { Id="li_2", Slot="gallery", Title="Pustaka PROMT+ & Video Preview", Description="Jelajahi contoh video dan salin prompt sekali klik.", Badge="PROMT+ LIBRARY", ImageUrl="assets/login_brand_icon.png", SortOrder=2 },
                    new LandingImageItem { Id="li_3", Slot="gallery", Title="Tutorial Terstruktur + Checklist", Description="Panduan langkah demi langkah langsung di dalam aplikasi desktop.", Badge="TUTORIAL VIDEO", ImageUrl="assets/logo_galvetro.png", SortOrder=3 },
                    new LandingImageItem { Id="li_4", Slot="panduan", Title="Langkah 01 — Download & Ekstrak di Windows", Description="Unduh paket desktop Windows setelah checkout Lynk.id selesai.", Badge="PANDUAN 01", ImageUrl="assets/app-logo.png", SortOrder=4 },
                    new LandingImageItem { Id="li_5", Slot="panduan", Title="Langkah 02 — Login Akun Google & Kode Verifikasi", Description="Masuk memakai email Google yang sama dengan pembelian untuk verifikasi otomatis.", Badge="PANDUAN 02", ImageUrl="assets/login_brand_icon.png", SortOrder=5 },
                    new LandingImageItem { Id="li_6", Slot="panduan", Title="Langkah 03 — Kelola Workspace Multi-Sesi", Description="Tambahkan dan gunakan akun kerja Anda secara terpisah dan rapi.", Badge="PANDUAN 03", ImageUrl="assets/logo_galvetro.png", SortOrder=6 },
                    new LandingImageItem { Id="li_7", Slot="panduan", Title="Langkah 04 — Pakai PROMT+ & Tutorial Harian", Description="Salin prompt unggulan dan ikuti checklist kelas langsung dari studio.", Badge="PANDUAN 04", ImageUrl="assets/app-logo.png", SortOrder=7 }
                },
                Videos = new List<LandingVideoItem>
                {
                    new LandingVideoItem { Id="lv_1", Kind="youtube", Title="01. Video & Tutorial Resmi Channel", Description="Playlist panduan resmi channel YouTube galveTro", VideoUrl="videoseries?list=YOUR_PLAYLIST_ID", ThumbnailUrl="", SortOrder=1 },
                    new LandingVideoItem { Id="lv_2", Kind="youtube", Title="02. Tour Singkat Workspace Jarvis Desktop", Description="Pengenalan menu utama, PROMT+, Tutorial, dan Workshop", VideoUrl="YOUR_VIDEO_ID", ThumbnailUrl="", SortOrder=2 }
                },
                Faqs = new List<LandingFaqItem>
                {
                    new LandingFaqItem { Id="fq_1", Question="Apakah pemula yang belum paham coding bisa menggunakan Jarvis AI Studio?", Answer="Sangat bisa! Jarvis AI Studio dirancang khusus sebagai software desktop Windows yang ramah pengguna. Anda tidak perlu memahami coding sama sekali; cukup pilih template prompt, jalankan panduan video, dan hasilkan konten siap posting." },
                    new LandingFaqItem { Id="fq_2", Question="Bagaimana cara mendownload aplikasinya setelah saya membayar di Lynk.id?", Answer="Sesaat setelah transaksi lunas di Lynk.id, halaman sukses dan email dari Lynk.id langsung menampilkan tautan unduhan file aplikasi Windows (.zip / Installer) beserta panduan singkat instalasinya." },
                    new LandingFaqItem { Id="fq_3", Question="Mengapa saat membuka aplikasi harus login dengan akun Google?", Answer="Login Google dipakai untuk mencocokkan email pembelian Anda dengan sistem lisensi secara otomatis, menampilkan Kode Verifikasi unik, serta menghitung sisa masa aktif paket Anda." },
                    new LandingFaqItem { Id="fq_4", Question="Apa perbedaan paket 1 Minggu, 1 Bulan, 1 Tahun, dan VIP Lifetime?", Answer="Semua paket membuka fitur desktop yang sama. Perbedaannya hanya pada durasi masa aktif lisensi: 7 hari, 30 hari, 365 hari, atau selamanya (sekali bayar tanpa perpanjangan untuk Lifetime)." },
                    new LandingFaqItem { Id="fq_5", Question="Bagaimana jika saya ganti laptop atau butuh bantuan kendala?", Answer="Anda bisa menghubungi Customer Support resmi kami via WhatsApp untuk bantuan reset ikatan perangkat (Device ID) maupun pertanyaan pemakaian aplikasi." }
                }
            };
        }

        /// <summary>
        /// Fills the blank fields of an existing landing block from a freshly built default and
        /// reports whether anything changed. A null input returns false and is left to the caller.
        /// Most texts count as blank when they are null, empty or whitespace.
        /// </summary>
        public static bool EnsureLandingDefaults(LandingPageConfig lc)
        {
            if (lc == null) return false;
            bool changed = false;
            var def = CreateDefaultLandingConfig();

            if (string.IsNullOrWhiteSpace(lc.PageTitle)) { lc.PageTitle = def.PageTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.BrandTitle)) { lc.BrandTitle = def.BrandTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.BrandSubtitle)) { lc.BrandSubtitle = def.BrandSubtitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.BrandLogoUrl)) { lc.BrandLogoUrl = def.BrandLogoUrl; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeaderCtaText)) { lc.HeaderCtaText = def.HeaderCtaText; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroEyebrow)) { lc.HeroEyebrow = def.HeroEyebrow; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroTitlePrefix)) { lc.HeroTitlePrefix = def.HeroTitlePrefix; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroTitleHighlight)) { lc.HeroTitleHighlight = def.HeroTitleHighlight; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroLead)) { lc.HeroLead = def.HeroLead; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroWindowTitle)) { lc.HeroWindowTitle = def.HeroWindowTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroMediaCaption)) { lc.HeroMediaCaption = def.HeroMediaCaption; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroImageUrl)) { lc.HeroImageUrl = def.HeroImageUrl; changed = true; }
            // Only null is changed here. An empty string means no hero video and is kept, and the
            // two download links and the custom notice below follow the same rule.
            if (lc.HeroVideoUrl == null) { lc.HeroVideoUrl = ""; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroAssurance1)) { lc.HeroAssurance1 = def.HeroAssurance1; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroAssurance2)) { lc.HeroAssurance2 = def.HeroAssurance2; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.HeroAssurance3)) { lc.HeroAssurance3 = def.HeroAssurance3; changed = true; }

            if (string.IsNullOrWhiteSpace(lc.PromoBannerTitle)) { lc.PromoBannerTitle = def.PromoBannerTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.PromoBannerSubtitle)) { lc.PromoBannerSubtitle = def.PromoBannerSubtitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.FacilitiesKicker)) { lc.FacilitiesKicker = def.FacilitiesKicker; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.FacilitiesTitle)) { lc.FacilitiesTitle = def.FacilitiesTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.FacilitiesSubtitle)) { lc.FacilitiesSubtitle = def.FacilitiesSubtitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.GalleryKicker)) { lc.GalleryKicker = def.GalleryKicker; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.GalleryTitle)) { lc.GalleryTitle = def.GalleryTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.GallerySubtitle)) { lc.GallerySubtitle = def.GallerySubtitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.JourneyKicker)) { lc.JourneyKicker = def.JourneyKicker; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.JourneyTitle)) { lc.JourneyTitle = def.JourneyTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.JourneySubtitle)) { lc.JourneySubtitle = def.JourneySubtitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.VideoKicker)) { lc.VideoKicker = def.VideoKicker; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.VideoTitle)) { lc.VideoTitle = def.VideoTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.VideoSubtitle)) { lc.VideoSubtitle = def.VideoSubtitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.YouTubeChannelUrl)) { lc.YouTubeChannelUrl = def.YouTubeChannelUrl; changed = true; }

            if (string.IsNullOrWhiteSpace(lc.PricingKicker)) { lc.PricingKicker = def.PricingKicker; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.PricingTitle)) { lc.PricingTitle = def.PricingTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.PricingSubtitle)) { lc.PricingSubtitle = def.PricingSubtitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.PricingBadgeText)) { lc.PricingBadgeText = def.PricingBadgeText; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.DownloadKicker)) { lc.DownloadKicker = def.DownloadKicker; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.DownloadTitle)) { lc.DownloadTitle = def.DownloadTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.DownloadSubtitle)) { lc.DownloadSubtitle = def.DownloadSubtitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.DownloadBoxTitle)) { lc.DownloadBoxTitle = def.DownloadBoxTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.DownloadBoxDesc)) { lc.DownloadBoxDesc = def.DownloadBoxDesc; changed = true; }
            if (lc.DownloadFileUrl == null) { lc.DownloadFileUrl = ""; changed = true; }
            if (lc.DownloadApkUrl == null) { lc.DownloadApkUrl = ""; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.DownloadSpecsOs)) { lc.DownloadSpecsOs = def.DownloadSpecsOs; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.DownloadSpecsFile)) { lc.DownloadSpecsFile = def.DownloadSpecsFile; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.DownloadApkSpecs)) { lc.DownloadApkSpecs = def.DownloadApkSpecs; changed = true; }

            if (string.IsNullOrWhiteSpace(lc.PanduanTitle)) { lc.PanduanTitle = def.PanduanTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.PanduanLead)) { lc.PanduanLead = def.PanduanLead; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.PanduanAboutTitle)) { lc.PanduanAboutTitle = def.PanduanAboutTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.PanduanAboutDesc)) { lc.PanduanAboutDesc = def.PanduanAboutDesc; changed = true; }

            if (string.IsNullOrWhiteSpace(lc.FaqKicker)) { lc.FaqKicker = def.FaqKicker; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.FaqTitle)) { lc.FaqTitle = def.FaqTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.FaqSubtitle)) { lc.FaqSubtitle = def.FaqSubtitle; changed = true; }

            if (string.IsNullOrWhiteSpace(lc.FooterDescription)) { lc.FooterDescription = def.FooterDescription; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.CopyrightOwner)) { lc.CopyrightOwner = def.CopyrightOwner; changed = true; }
            if (string.IsNullOrWhiteSpace(lc.SupportLabel)) { lc.SupportLabel = def.SupportLabel; changed = true; }
            if (lc.CustomNoticeHtml == null) { lc.CustomNoticeHtml = ""; changed = true; }

            // Lists are replaced when null or empty. They take the list objects of the default
            // built at the top of this call, which no other config holds, so later edits do not
            // leak between configs.
            if (lc.Facilities == null || lc.Facilities.Count == 0) { lc.Facilities = def.Facilities; changed = true; }
            if (lc.JourneySteps == null || lc.JourneySteps.Count == 0) { lc.JourneySteps = def.JourneySteps; changed = true; }
            if (lc.Images == null || lc.Images.Count == 0) { lc.Images = def.Images; changed = true; }
            if (lc.Videos == null || lc.Videos.Count == 0) { lc.Videos = def.Videos; changed = true; }
            if (lc.Faqs == null || lc.Faqs.Count == 0) { lc.Faqs = def.Faqs; changed = true; }

            return changed;
        }

        /// <summary>
        /// Creates the single owner record that lets a brand-new config pass
        /// EvaluateLocalMemberAccess. The record is active, uses the lifetime id with an empty
        /// expiry, and has no device id, so the desktop device check is skipped for it. The email
        /// and name come from the config when set, and from fixed fallbacks otherwise.
        /// </summary>
        private static List<MemberLicenseRecord> CreateDefaultMemberLicenses(AppConfig cfg)
        {
            var list = new List<MemberLicenseRecord>();
            // The email is trimmed and lower-cased, matching the normalisation
            // EvaluateLocalMemberAccess applies to the login email.
            string email = cfg != null && !string.IsNullOrWhiteSpace(cfg.UserEmail) ? cfg.UserEmail.Trim().ToLowerInvariant() : "owner@mail.example";
            string name = cfg != null && !string.IsNullOrWhiteSpace(cfg.UserName) ? cfg.UserName.Trim() : "Budi Santoso";
            // Owner default lifetime agar instalasi baru bisa langsung dipakai.
            list.Add(new MemberLicenseRecord
            {
                Id = "lic_owner_1",
                Email = email,
                Name = name,
                PlanId = "lt",
                PlanName = "Lifetime",
                VerificationCode = GenerateVerificationCode("lt", email),
                ActivatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                ExpiresAtUtc = "",
                DeviceId = "",
                Active = true
            });
            return list;
        }

        /// <summary>Kode verifikasi yang diturunkan dari kode paket dan email member.</summary>
        public static string GenerateVerificationCode(string planId, string email)
        {
            // The code has the form JRV-, then the plan id in upper case (LT when blank), then a
            // four-digit number taken from the lower-cased email. A null email is hashed as the
            // text member.
            string code = string.IsNullOrWhiteSpace(planId) ? "LT" : planId.Trim().ToUpperInvariant();
            string mail = (email ?? "member").Trim().ToLowerInvariant();
            // The hash is folded into 1000 to 9999. Example: a hash of 123456 gives 123456 mod
            // 9000 = 6456, plus 1000 = 7456, so plan 1m yields JRV-1M-7456.
            int suffix = Math.Abs(mail.GetHashCode()) % 9000 + 1000;
            return "JRV-" + code + "-" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ids are trimmed and lower-cased first. Anything other than 1w, 1m or 1y gives 0,
        /// including null, empty and unknown ids, and ComputeExpiryUtcIso turns 0 into an empty
        /// expiry.
        /// </summary>
        public static int GetPlanDurationDays(string planId)
        {
            string pid = (planId ?? "").Trim().ToLowerInvariant();
            if (pid == "1w") return 7;
            if (pid == "1m") return 30;
            if (pid == "1y") return 365;
            return 0; // Lifetime
        }

        /// <summary>
        /// Uses the same mapping as GetPlanDurationDays, so an unknown id is shown as Lifetime,
        /// consistent with its 0 days.
        /// </summary>
        public static string GetPlanDisplayName(string planId)
        {
            string pid = (planId ?? "").Trim().ToLowerInvariant();
            if (pid == "1w") return "1 Minggu";
            if (pid == "1m") return "1 Bulan";
            if (pid == "1y") return "1 Tahun";
            return "Lifetime";
        }

        public static string ComputeExpiryUtcIso(int durationDays, DateTime fromUtc)
        {
            // A duration of 0 or less returns an empty string, which FormatExpirySummary reads as
            // lifetime. The format adds a Z but does not convert the time, so fromUtc must already
            // be UTC. Example: durationDays 30 gives fromUtc moved 30 days ahead.
            if (durationDays <= 0) return "";
            return fromUtc.AddDays(durationDays).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Hitung sisa hari dan label tampilan masa aktif.</summary>
        public static string FormatExpirySummary(string planId, string planName, string expiresAtUtc, DateTime nowUtc, out int daysLeft)
        {
            // Sets daysLeft alongside the label, and EvaluateLocalMemberAccess treats 0 or below
            // as expired. The lifetime id and a blank expiry give 9999. A non-blank expiry that
            // cannot be parsed also gives 9999, so such a record keeps access.
            string pid = (planId ?? "").Trim().ToLowerInvariant();
            if (pid == "lt" || string.IsNullOrWhiteSpace(expiresAtUtc))
            {
                daysLeft = 9999;
                return "Akses Selamanya (Lifetime)";
            }
            DateTime expUtc;
            // AssumeUniversal reads a string without a zone as UTC, and AdjustToUniversal returns
            // the value in UTC, so a value written by ComputeExpiryUtcIso reads back unchanged.
            // nowUtc is subtracted directly, so callers must pass a UTC time.
            if (!DateTime.TryParse(expiresAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out expUtc))
            {
                daysLeft = 9999;
                return "Akses Selamanya";
            }
            TimeSpan remaining = expUtc - nowUtc;
            if (remaining.TotalSeconds <= 0)
            {
                daysLeft = 0;
                // The end time is shown in local time but formatted with the invariant culture, so
                // month names do not follow the user's locale.
                return "Habis pada " + expUtc.ToLocalTime().ToString("dd MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Partial days round up, and daysLeft stays at least 1 while any time remains.
            // Example: 36 hours left is 1.5 days, which gives 2 and the text Sisa 2 Hari. With 5.5
            // hours left, daysLeft is 1, but the hours branch shows Sisa 5 Jam.
            daysLeft = (int)Math.Ceiling(remaining.TotalDays);
            if (daysLeft < 1) daysLeft = 1;
            if (remaining.TotalHours < 24)
            {
                // Hours round down but never show as 0. With 30 minutes left, the label still
                // reads 1 Jam.
                int hours = Math.Max(1, (int)Math.Floor(remaining.TotalHours));
                return "Sisa " + hours + " Jam · s/d " + expUtc.ToLocalTime().ToString("dd MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
            return "Sisa " + daysLeft + " Hari · s/d " + expUtc.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Verifikasi email + kode + masa aktif terhadap daftar member / AppConfig lokal.</summary>
        public static AccessCheckResult EvaluateLocalMemberAccess(AppConfig cfg, string email, string manualCode, DateTime nowUtc)
        {
            // This shorter overload always checks the desktop platform, which also turns on the
            // device binding check.
            return EvaluateLocalMemberAccess(cfg, email, manualCode, nowUtc, "desktop");
        }

        /// <summary>Verifikasi lisensi terpadu. targetPlatform: "desktop" untuk Windows, "android" untuk HP.</summary>
        public static AccessCheckResult EvaluateLocalMemberAccess(AppConfig cfg, string email, string manualCode, DateTime nowUtc, string targetPlatform)
        {
            // Inputs are normalised first. The email is trimmed and lower-cased, the code is
            // trimmed, and the platform is lower-cased, with desktop used when it is blank.
            string mail = (email ?? "").Trim().ToLowerInvariant();
            string code = (manualCode ?? "").Trim();
            string plat = string.IsNullOrWhiteSpace(targetPlatform) ? "desktop" : targetPlatform.Trim().ToLowerInvariant();

            // The result starts unverified and already carries the local device id, so every early
            // return has these fields set. Reason and Message come from whichever check stops
            // first.
            var res = new AccessCheckResult { Verified = false, Email = mail, DeviceId = cfg != null ? (cfg.DeviceId ?? "") : "", AllowedPlatform = "dual", AndroidDeviceId = "" };
            if (cfg == null)
            {
                res.Reason = "not_found";
                res.Message = "Konfigurasi belum dimuat.";
                return res;
            }

            MemberLicenseRecord rec = null;
            if (cfg.MemberLicenses != null)
            {
                // Members are searched in list order, and the first match wins, so with duplicate
                // emails only the earlier record counts. When an email is given, only emails are
                // compared. A code is used for lookup only when no email is given, and the
                // member's email is then adopted for the rest of the check.
                foreach (var m in cfg.MemberLicenses)
                {
                    if (m == null) continue;
                    string me = (m.Email ?? "").Trim();
                    if (!string.IsNullOrEmpty(mail) && string.Equals(me, mail, StringComparison.OrdinalIgnoreCase))
                    {
                        rec = m;
                        break;
                    }
                    if (string.IsNullOrEmpty(mail) && !string.IsNullOrEmpty(code)
                        && string.Equals((m.VerificationCode ?? "").Trim(), code, StringComparison.OrdinalIgnoreCase))
                    {
                        rec = m;
                        mail = me.ToLowerInvariant();
                        res.Email = mail;
                        break;
                    }
                }
            }

            if (rec == null)
            {
                res.Reason = "not_found";
                res.Message = string.IsNullOrEmpty(mail)
                    ? "Masukkan email Google terdaftar."
                    : "Email Google " + mail + " belum terdaftar sebagai member aktif.";
                return res;
            }

            // These fields are filled before the status checks, so a refused result still shows
            // plan and code details. A blank plan id becomes lt, and a missing stored code is
            // recomputed from plan id and email.
            res.Name = rec.Name ?? "";
            res.PlanId = string.IsNullOrWhiteSpace(rec.PlanId) ? "lt" : rec.PlanId.Trim().ToLowerInvariant();
            res.PlanName = !string.IsNullOrWhiteSpace(rec.PlanName) ? rec.PlanName.Trim() : GetPlanDisplayName(res.PlanId);
            res.AllowedPlatform = string.IsNullOrWhiteSpace(rec.AllowedPlatform) ? "dual" : rec.AllowedPlatform.Trim().ToLowerInvariant();
            res.VerificationCode = !string.IsNullOrWhiteSpace(rec.VerificationCode)
                ? rec.VerificationCode.Trim().ToUpperInvariant()
                : GenerateVerificationCode(res.PlanId, mail);
            res.ActivatedAtUtc = rec.ActivatedAtUtc ?? "";
            res.ExpiresAtUtc = rec.ExpiresAtUtc ?? "";
            res.AndroidDeviceId = rec.AndroidDeviceId ?? "";

            if (!rec.Active)
            {
                res.Reason = "disabled";
                res.Message = "Akses akun " + mail + " sedang dinonaktifkan oleh pengelola.";
                return res;
            }

            // Cek kecocokan Platform (Desktop PC vs Android HP)
            if (res.AllowedPlatform != "dual" && res.AllowedPlatform != plat)
            {
                // Reached when the member's platform is not dual and differs from the requested
                // one, because any value other than dual must match exactly. Example: a member
                // stored as desktop who asks for android is refused, and so is one stored as
                // android who asks for desktop.
                res.Reason = "platform_mismatch";
                res.Message = plat == "android"
                    ? "Paket email " + mail + " hanya berlaku untuk Windows Desktop. Pilih paket Android atau All Device (Dual)."
                    : "Paket email " + mail + " hanya berlaku untuk Android. Pilih paket Windows Desktop atau All Device (Dual).";
                return res;
            }

            // Jika pengguna mengisi kode verifikasi manual, harus cocok dengan data lokal atau global.
            if (!string.IsNullOrEmpty(code)
                && !string.Equals(res.VerificationCode, code, StringComparison.OrdinalIgnoreCase)
                && !string.Equals((cfg.LicenseCode ?? "").Trim(), code, StringComparison.OrdinalIgnoreCase))
            {
                // An empty code skips this check, so an email alone is enough to pass. A non-empty
                // code passes when it matches the member's code or the config-wide LicenseCode,
                // ignoring case. A member found by code always passes, because the lookup already
                // matched that code.
                res.Reason = "invalid_code";
                res.Message = "Kode verifikasi tidak cocok untuk akun " + mail + ".";
                return res;
            }

            // Anti-Bleed / Device Bind Desktop
            if (plat == "desktop")
            {
                // Binding applies only on desktop, and only when both the member's device id and
                // the local DeviceId are set. A member without a stored device id is accepted on
                // any PC, and this method never writes a device id itself.
                string lockedDevice = (rec.DeviceId ?? "").Trim();
                string localDevice = (cfg.DeviceId ?? "").Trim();
                if (!string.IsNullOrEmpty(lockedDevice) && !string.IsNullOrEmpty(localDevice)
                    && !string.Equals(lockedDevice, localDevice, StringComparison.OrdinalIgnoreCase))
                {
                    res.Reason = "device_mismatch";
                    res.Message = "Lisensi ini terikat pada PC Windows lain (" + lockedDevice + "). Hubungi layanan bantuan untuk Reset Device.";
                    return res;
                }
            }

            int daysLeft;
            // Expiry is checked last, after identity, status, platform, code and device. An
            // expired member who also fails an earlier check therefore gets the earlier reason.
            string expiryDisplay = FormatExpirySummary(res.PlanId, res.PlanName, res.ExpiresAtUtc, nowUtc, out daysLeft);
            res.DaysLeft = daysLeft;
            res.ExpiryDisplay = expiryDisplay;
            if (daysLeft <= 0)
            {
                res.Reason = "expired";
                res.Message = "Masa aktif paket " + res.PlanName + " untuk " + mail + " telah berakhir (" + expiryDisplay + ").";
                return res;
            }

            res.Verified = true;
            res.Reason = "active";
            res.Message = "Akses aktif terverifikasi!";
            return res;
        }

        /// <summary>Session desktop valid jika login akun Google terverifikasi dan masa aktif lokal masih berlaku.</summary>
        public static bool IsCurrentSessionAccessValid(AppConfig cfg, DateTime nowUtc)
        {
            // The session also requires that the user is not logged out and that a verified email
            // is stored.
            if (cfg == null) return false;
            if (cfg.LoggedOut) return false;
            if (string.IsNullOrWhiteSpace(cfg.LicenseVerifiedEmail)) return false;
            // The verified email must equal the current UserEmail after trimming, ignoring case.
            // If the user switched to another email, the old verification no longer counts.
            if (!string.Equals((cfg.LicenseVerifiedEmail ?? "").Trim(), (cfg.UserEmail ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // Reruns the full member check on the desktop platform with no code. A licence that is
            // disabled, expired or bound to another device ends the session even after a
            // successful login.
            var res = EvaluateLocalMemberAccess(cfg, cfg.UserEmail, "", nowUtc);
            return res.Verified;
        }

        /// <summary>
        /// Applies the public catalog (ApiClient.ApplyPublicCatalogToConfig) and counts the plans
        /// it adds; Updated is 1 when anything else in the config changed.
        /// </summary>
        public static CatalogSyncResult MergeCatalogPlansIntoConfig(AppConfig cfg, Dictionary<string, object> catalog)
        {
            // cfg must not be null, because the first loop reads its plan lists directly. Plan ids
            // from all three lists go into one case-insensitive set before the catalog is applied.
            CatalogSyncResult result = new CatalogSyncResult();
            HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (List<AccessPlanItem> plans in new[] { cfg.AccessPlans, cfg.AndroidPlans, cfg.DualPlans })
                if (plans != null) foreach (AccessPlanItem p in plans) if (p != null && p.Id != null) known.Add(p.Id);

            bool configChanged, sitesChanged;
            string latest, url, notes;
            // The merge itself is done by ApiClient.ApplyPublicCatalogToConfig. When it returns
            // false, the result goes back with its default values and nothing is counted.
            if (!ApiClient.ApplyPublicCatalogToConfig(cfg, catalog, out configChanged, out sitesChanged, out latest, out url, out notes)) return result;

            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A plan counts as added only when its id was in none of the three lists before.
            // Because the lists share ids, an id new to two lists counts once. Example: the known
            // ids are 1w, 1m, 1y and lt, and the catalog adds 3m to the Android and dual lists;
            // Added is then 1.
            foreach (List<AccessPlanItem> plans in new[] { cfg.AccessPlans, cfg.AndroidPlans, cfg.DualPlans })
                if (plans != null) foreach (AccessPlanItem p in plans) if (p != null && p.Id != null && !known.Contains(p.Id)) added.Add(p.Id);
            result.Added = added.Count;
            // Updated is 1 only when the catalog changed the config and added no plan ids. When
            // plans were added it stays 0, even if other fields changed as well.
            result.Updated = configChanged && added.Count == 0 ? 1 : 0;
            result.SitesChanged = sitesChanged;
            result.LatestDesktopVersion = latest;
            result.DownloadFileUrl = url;
            result.UpdateNotes = notes;
            return result;
        }

        /// <summary>Account cap shown and enforced for a site outside trial mode; 0 means no cap.</summary>
        public static int GetVisualMaxAccounts(AppConfig cfg, WorkspaceSite site)
        {
            // Returns the site's own MaxProfiles when it is positive. A null site, or a value of
            // zero or below, gives 0.
            return site != null && site.MaxProfiles > 0 ? site.MaxProfiles : 0;
        }

        public static string GenerateReferralCodeFromName(string name, string email, List<ResellerMemberItem> existing)
        {
            // Builds SLUG-NN. The slug comes from the name, or else the email's local part, or
            // else MEMBER. The two digits come from the email. A uniqueness step against existing
            // resellers then follows, unless a reseller with the same email already has a code.
            string raw = string.IsNullOrWhiteSpace(name) ? "" : name.Trim();
            if (string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(email))
            {
                // Only the part before @ is used. An address starting with @, or one without @, is
                // used whole.
                int at = email.IndexOf('@');
                raw = at > 0 ? email.Substring(0, at) : email;
            }
            if (string.IsNullOrEmpty(raw)) raw = "MEMBER";
            var sb = new StringBuilder();
            bool lastDash = false;
            // After upper-casing, letters A to Z and digits are kept. Any run of other characters
            // becomes a single dash, and leading ones are dropped because nothing is appended
            // while the builder is empty. Accented letters count as separators. Example: Kopi &
            // Teh! becomes KOPI-TEH-, and the trim below leaves KOPI-TEH.
            foreach (char ch in raw.ToUpperInvariant())
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
                {
                    sb.Append(ch);
                    lastDash = false;
                }
                else if (!lastDash && sb.Length > 0)
                {
                    sb.Append('-');
                    lastDash = true;
                }
            }
            string slug = sb.ToString().Trim('-');
            if (string.IsNullOrEmpty(slug)) slug = "MEMBER";
            // Slugs are cut to 14 characters, and a dash left at the cut end is trimmed, so the
            // slug can end up shorter than 14.
            if (slug.Length > 14) slug = slug.Substring(0, 14).Trim('-');

            string digits = "";
            string em = (email ?? "").Trim().ToLowerInvariant();
            // Takes the first two digits found anywhere in the email, domain included. Example:
            // kopi88teh at any domain yields 88.
            foreach (char ch in em)
            {
                if (ch >= '0' && ch <= '9')
                {
                    digits += ch;
                    if (digits.Length >= 2) break;
                }
            }
            // With fewer than two digits, even one digit that was found is dropped. A number from
            // 10 to 99 is derived instead: the hash of name and email, mod 90, plus 10. Example: a
            // hash of 1234 gives 1234 mod 90 = 64, plus 10 = 74.
            if (digits.Length < 2)
            {
                int h = Math.Abs((raw + "|" + em).GetHashCode());
                digits = (h % 90 + 10).ToString();
            }
            string baseCode = slug + "-" + digits;

            // With no existing resellers, the base code is returned without any lookup.
            if (existing == null || existing.Count == 0) return baseCode;
            // This lookup runs before the collision loop. A returning member therefore keeps the
            // stored code, upper-cased, even if the name would now give a different one. It needs
            // a non-empty email.
            foreach (var m in existing)
            {
                if (m != null && !string.IsNullOrEmpty(em) && string.Equals((m.Email ?? "").Trim(), em, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(m.ReferralCode))
                {
                    return m.ReferralCode.Trim().ToUpperInvariant();
                }
            }
            // A collision appends a growing number straight to the base code, with no separator.
            // KOPI-TEH-88 is tried first, then KOPI-TEH-882, KOPI-TEH-883 and so on, until no
            // other member holds the candidate.
            int suffix = 2;
            string candidate = baseCode;
            while (IsCodeTakenByOther(candidate, em, existing))
            {
                candidate = baseCode + suffix;
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// A code counts as taken when a member holds it (trimmed, ignoring case) under a different
        /// email. With an empty owner email, every holder counts.
        /// </summary>
        private static bool IsCodeTakenByOther(string code, string ownerEmail, List<ResellerMemberItem> existing)
        {
            foreach (var m in existing)
            {
                if (m == null) continue;
                if (string.Equals((m.ReferralCode ?? "").Trim(), code, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(ownerEmail) || !string.Equals((m.Email ?? "").Trim(), ownerEmail, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        public static string BuildReferralUrl(string baseUrl, string code)
        {
            // Same link without a promo parameter.
            return BuildReferralUrl(baseUrl, code, "");
        }

        public static string BuildReferralUrl(string baseUrl, string code, string promoCode)
        {
            // Trailing slashes are removed so the query attaches straight to the path. A blank
            // base or code falls back to fixed values. The code is lower-cased even though
            // generated referral codes are upper case.
            string b = string.IsNullOrWhiteSpace(baseUrl) ? "https://galvetro.example/beli" : baseUrl.Trim();
            while (b.EndsWith("/")) b = b.Substring(0, b.Length - 1);
            string c = string.IsNullOrWhiteSpace(code) ? "jarvis-member" : code.Trim().ToLowerInvariant();
            string sep = b.Contains("?") ? "&" : "?";
            // ? or & is chosen by whether the base already has a query. Both values are
            // percent-encoded, and the promo always follows with &. Example: code KOPI-TEH-88 with
            // promo abc gives base?ref=kopi-teh-88&promo=ABC.
            string url = b + sep + "ref=" + Uri.EscapeDataString(c);
            if (!string.IsNullOrWhiteSpace(promoCode))
                url += "&promo=" + Uri.EscapeDataString(promoCode.Trim().ToUpperInvariant());
            return url;
        }

        public static double GetEffectiveResellerPrice(AppConfig cfg)
        {
            // The promo price is used only when the promo is switched on and the price is
            // positive. Otherwise the positive normal price is used. A null config, or no positive
            // price, falls back to the same amount EnsureDefaults writes as the promo default.
            if (cfg == null) return 250000;
            if (cfg.ResellerPromoEnabled && cfg.ResellerPromoPrice > 0) return cfg.ResellerPromoPrice;
            if (cfg.ResellerNormalPrice > 0) return cfg.ResellerNormalPrice;
            return 250000;
        }

        public static double ComputeCommissionPerSale(AppConfig cfg, double orderPriceOverride)
        {
            // A positive override replaces the effective price. A null config falls through to the
            // defaults below.
            double price = orderPriceOverride > 0 ? orderPriceOverride : GetEffectiveResellerPrice(cfg);
            string type = cfg != null && !string.IsNullOrWhiteSpace(cfg.ResellerCommissionType)
                ? cfg.ResellerCommissionType.Trim().ToLowerInvariant() : "percent";
            // The type is compared after trimming and lower-casing. With fixed, the price is
            // ignored and the fixed amount is paid, or 0 if that amount is not positive. Any other
            // value counts as percent.
            if (string.Equals(type, "fixed", StringComparison.OrdinalIgnoreCase))
                return cfg != null && cfg.ResellerCommissionFixed > 0 ? Math.Round(cfg.ResellerCommissionFixed) : 0;
            // The percent defaults to 20 when the stored value is not positive. Example: a price
            // of 250000 at 20 percent gives 50000. Math.Round rounds halves to even, so a raw 12.5
            // becomes 12.
            double pct = cfg != null && cfg.ResellerCommissionPercent > 0 ? cfg.ResellerCommissionPercent : 20;
            return Math.Round((price * pct) / 100.0);
        }

        public static AppConfig CreateDefault()
        {
            AppConfig cfg = new AppConfig();
            // Version 3 is the lowest value LoadFromPaths accepts, so a saved default is not
            // replaced again on the next load. Scalar fields are left at AppConfig's initial
            // values until EnsureDefaults runs on a later load.
            cfg.ConfigVersion = 3;
            cfg.Sites = CreateDefaultSites();
            // The API key entry and the owner licence below read UserEmail and UserName as they
            // stand on a brand-new object.
            cfg.ApiKeys = CreateDefaultApiKeys(cfg.UserEmail);
            cfg.Avatars = CreateDefaultAvatars();
            cfg.AppPlusTools = new List<AppPlusToolItem>();
            cfg.Prompts = new List<PromptItem>();
            cfg.Tutorials = new List<TutorialItem>();
            cfg.ShopModules = new List<ShopModuleItem>();
            cfg.Resellers = new List<ResellerMemberItem>();
            cfg.ResellerSales = new List<ResellerSaleItem>();
            cfg.ResellerPayouts = new List<ResellerPayoutItem>();
            cfg.AccessPlans = CreateDefaultAccessPlans();
            cfg.AndroidPlans = CreateDefaultAndroidPlans();
            cfg.DualPlans = CreateDefaultDualPlans();
            cfg.MemberLicenses = CreateDefaultMemberLicenses(cfg);
            cfg.Landing = CreateDefaultLandingConfig();
            return cfg;
        }

        public static List<AppPlusToolItem> CreateDefaultAppPlusTools()
        {
            // Returns a new empty list, with no default tools.
            return new List<AppPlusToolItem>();
        }

        private static List<WorkspaceSite> CreateDefaultSites()
        {
            // EnsureDefaults uses this list whenever the stored site list is null or empty. Only
            // the first site starts expanded and gets a starting profile. The others start with
            // whatever profile list WorkspaceSite creates on its own.
            var list = new List<WorkspaceSite>();
            WorkspaceSite flow = new WorkspaceSite
            {
                Id = "flow",
                Name = "Google (Flow)",
                Url = "https://flow.google.com/",
                Group = "WORKSPACE",
                IconFile = "flow-logo.png",
                BadgeColor = "#60A5FA",
                Expanded = true
            };
            // The starting profile has an empty email and empty badges, so it shows as a blank
            // account slot.
            flow.Profiles.Add(new ProfileItem { Id = "flow_1", Name = "Google (Flow) 1", Email = "", TierBadge = "", QuotaBadge = "" });
            list.Add(flow);

            list.Add(new WorkspaceSite { Id = "tiktok", Name = "TikTok", Url = "https://www.tiktok.com/", Group = "SOSMED", IconFile = "tiktok-logo.png", BadgeColor = "#F43F5E", Expanded = false });
            list.Add(new WorkspaceSite { Id = "facebook", Name = "Facebook", Url = "https://www.facebook.com/", Group = "SOSMED", IconFile = "facebook-logo.png", BadgeColor = "#3B82F6", Expanded = false });
            list.Add(new WorkspaceSite { Id = "x", Name = "X", Url = "https://x.com/", Group = "SOSMED", IconFile = "x-logo.png", BadgeColor = "#E2E8F0", Expanded = false });
            list.Add(new WorkspaceSite { Id = "instagram", Name = "Instagram", Url = "https://www.instagram.com/", Group = "SOSMED", IconFile = "instagram-logo.png", BadgeColor = "#EC4899", Expanded = false });
            
            WorkspaceSite fastmoss = new WorkspaceSite
            {
                Id = "fastmoss",
                Name = "FastMoss",
                Url = "https://www.fastmoss.com/",
                Group = "RISET PRODUK",
                IconFile = "fastmoss-logo.png",
                BadgeColor = "#22C55E",
                Expanded = false
            };
            list.Add(fastmoss);

            return list;
        }

        /// <summary>
        /// The single entry takes the email passed in. CreateDefault calls this before any email is
        /// set, and EnsureDefaults calls it after UserEmail has been normalised to non-null.
        /// </summary>
        private static List<ApiKeyEntry> CreateDefaultApiKeys(string email)
        {
            return new List<ApiKeyEntry>
            {
                new ApiKeyEntry { Id = "key_1", Email = email, Key = "Auto-Link Flow", ProjectId = "jalraro-flow-1", Status = "Siap Pakai", LastUsed = "Aktif" }
            };
        }

        private static List<AvatarEntry> CreateDefaultAvatars()
        {
            // Two fixed entries, which EnsureDefaults restores whenever the avatar list is null or
            // empty.
            return new List<AvatarEntry>
            {
                new AvatarEntry { Id = "av_1", Name = "Presenter Affiliate PRO", Prompt = "Indonesian young adult presenter, confident smile, modern studio lighting, clean minimalist tech background, crisp 8K photorealistic, vertical 9:16" },
                new AvatarEntry { Id = "av_2", Name = "Unboxing Product Model", Prompt = "Close-up hands and half-body lifestyle creator reviewing trendy gadget, warm natural daylight, shallow depth of field, cinematic commercial grade 8K" }
            };
        }
    }
}
