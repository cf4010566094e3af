/*
 * Holds the application's settings as one mutable object of public get/set properties: branding
 * and user display text, API and sign-in endpoints, session state, workspace layout, content
 * lists, reseller pricing and access plans. The constructor fills in a complete set of defaults
 * and gives every collection property and Landing a fresh empty instance, so a new object has no
 * null lists. The constructor leaves only four properties at their language defaults: TrialMode,
 * TrialMaxAccounts, MultiLoginBrowser and AccessProfile.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DordaNo
{
    public class AppConfig
    {
        /// <summary>
        /// An integer kept apart from VersionText; the constructor sets it to 3, while VersionText
        /// holds free display text.
        /// </summary>
        public int ConfigVersion { get; set; }
        public string BrandName { get; set; }
        public string VersionText { get; set; }
        public string Subtitle { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string LicenseCode { get; set; }
        public string ReferralCode { get; set; }
        public string PlanLabel { get; set; }
        /// <summary>
        /// Free display text only; the expiry used as data is kept separately in
        /// ActiveExpiresAtUtc, which is also a string and starts empty.
        /// </summary>
        public string ExpiryText { get; set; }
        public string WhatsAppNumber { get; set; }
        public string SocialHandle { get; set; }
        public int OnlineCount { get; set; }
        public bool SidebarPinned { get; set; }
        public bool LoggedOut { get; set; }

        // Pilihan API resmi: staging/testing vs production/official.
        public string ApiEnvironment { get; set; }
        /// <summary>
        /// Both endpoint URLs are stored side by side with ApiEnvironment; the constructor selects
        /// "staging" and leaves the production URL empty.
        /// </summary>
        public string StagingApiUrl { get; set; }
        public string ProductionApiUrl { get; set; }
        public string CloudflareWorkerUrl { get; set; }
        public string CloudflareAdminSecret { get; set; }
        public string GoogleOAuthClientId { get; set; }
        public string GoogleOAuthClientSecret { get; set; }
        // Wajib login & verifikasi lisensi setiap kali aplikasi dibuka.
        public bool RequireLoginEachLaunch { get; set; }
        // Email Google yang sudah diverifikasi ke backend — dipakai cek ulang tiap start.
        public string LicenseVerifiedEmail { get; set; }

        public string ActivePlanId { get; set; }
        /// <summary>
        /// Stored as text rather than as a DateTime, so any parsing and time-zone handling falls to
        /// the code that reads it; it starts empty, as do SessionToken and DeviceId.
        /// </summary>
        public string ActiveExpiresAtUtc { get; set; }
        public string SessionToken { get; set; }
        public string DeviceId { get; set; }
        public string WorkspaceLayoutMode { get; set; }
        /// <summary>
        /// Starts at 1.0; this class applies no range check to any value assigned to it.
        /// </summary>
        public double ZoomFactor { get; set; }
        public string ActiveProfileId { get; set; }
        /// <summary>
        /// Each list property starts as an empty list in the constructor; assigning through a
        /// setter replaces the whole list reference rather than merging entries.
        /// </summary>
        public List<WorkspaceSite> Sites { get; set; }
        public List<ApiKeyEntry> ApiKeys { get; set; }
        public List<AvatarEntry> Avatars { get; set; }
        public List<AppPlusToolItem> AppPlusTools { get; set; }
        public List<PromptItem> Prompts { get; set; }
        public List<TutorialItem> Tutorials { get; set; }
        public List<ShopModuleItem> ShopModules { get; set; }

        // Reseller Partner Program.
        public string ResellerBaseUrl { get; set; }
        /// <summary>
        /// Prices and commission amounts are doubles, while ResellerMinWithdraw is an int. The
        /// commission type defaults to "percent", but both the percent and the fixed amount are
        /// kept. With the defaults, 20 percent of the promo price 250000 is 50000, which is the
        /// same figure as the fixed amount.
        /// </summary>
        public double ResellerNormalPrice { get; set; }
        public bool ResellerPromoEnabled { get; set; }
        public double ResellerPromoPrice { get; set; }
        public string ResellerPromoCode { get; set; }
        public string ResellerPromoLabel { get; set; }
        public string ResellerCommissionType { get; set; }
        public double ResellerCommissionPercent { get; set; }
        public double ResellerCommissionFixed { get; set; }
        public int ResellerMinWithdraw { get; set; }
        public List<ResellerMemberItem> Resellers { get; set; }
        public List<ResellerSaleItem> ResellerSales { get; set; }
        public List<ResellerPayoutItem> ResellerPayouts { get; set; }

        // Paket akses — tiga grup, dipilih pengguna di menu Member:
        //   AccessPlans:  Reguler (general, semua perangkat)
        //   AndroidPlans: Android Console (cloud rental HP Android)
        //   DualPlans:    Android + Reguler (case gabungan)
        public List<AccessPlanItem> AccessPlans { get; set; }
        /// <summary>
        /// Shares the AccessPlanItem type with AccessPlans and DualPlans, so the only thing that
        /// places a plan in a group is the list that holds it.
        /// </summary>
        public List<AccessPlanItem> AndroidPlans { get; set; }
        public List<AccessPlanItem> DualPlans { get; set; }

        // Lisensi member hasil generate dari menu Member (simpan, tandai sudah
        // di-upload ke token JARVIS55, hapus lisensi).
        public List<MemberLicenseRecord> MemberLicenses { get; set; }

        // Konten landing page live lewat /api/landing-page/update + default pengguna.
        public LandingPageConfig Landing { get; set; }

        public string StudioUrl { get; set; }

        // Trial: account cap per site while TrialMode is on (0 or less means no cap).
        public bool TrialMode { get; set; }
        /// <summary>
        /// Not set in the constructor, so it starts at 0, which means no cap, and TrialMode starts
        /// as false.
        /// </summary>
        public int TrialMaxAccounts { get; set; }
        // Id of the site whose accordion was last opened in the sidebar layout.
        public string AccordionOpen { get; set; }
        // Remote desktop page configured from the internal prompt workspace.
        public string RemoteDesktopUrl { get; set; }
        // Settings handed as they are to the profile agent runner (multi-login browser, access).
        public object MultiLoginBrowser { get; set; }
        /// <summary>
        /// Typed as object and not set in the constructor, so both this property and
        /// MultiLoginBrowser start as null, and their shape is whatever value is later assigned.
        /// </summary>
        public object AccessProfile { get; set; }

        /// <summary>
        /// Every list and Landing get their own new instance here, so two freshly built AppConfig
        /// objects never share a collection.
        /// </summary>
        public AppConfig()
        {
            ConfigVersion = 3;
            BrandName = "Jarvis AI Studio";
            VersionText = "v5.5";
            Subtitle = "Sacred Creator Engine & Direct Storyboard 4K";
            UserName = "Budi Santoso";
            UserEmail = "budi.santoso@mail.example";
            LicenseCode = "AKA-00000000-000000";
            ReferralCode = "JARVIS55";
            PlanLabel = "VIP LIFETIME";
            ExpiryText = "Akses Selamanya";
            WhatsAppNumber = "620000000000";
            SocialHandle = "@budisantoso.creator";
            OnlineCount = 18;
            SidebarPinned = true;
            LoggedOut = false;
            ApiEnvironment = "staging";
            StagingApiUrl = "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";
            ProductionApiUrl = "";
            CloudflareWorkerUrl = "";
            CloudflareAdminSecret = "";
            GoogleOAuthClientId = "";
            GoogleOAuthClientSecret = "";
            RequireLoginEachLaunch = false;
            LicenseVerifiedEmail = "";
            ActivePlanId = "lt";
            ActiveExpiresAtUtc = "";
            SessionToken = "";
            DeviceId = "";
            WorkspaceLayoutMode = "profile_bar";
            ZoomFactor = 1.0;
            ActiveProfileId = "flow_1";
            Sites = new List<WorkspaceSite>();
            ApiKeys = new List<ApiKeyEntry>();
            Avatars = new List<AvatarEntry>();
            AppPlusTools = new List<AppPlusToolItem>();
            Prompts = new List<PromptItem>();
            Tutorials = new List<TutorialItem>();
            ShopModules = new List<ShopModuleItem>();
            ResellerBaseUrl = "https://shop.example/beli";
            // By default the normal price is twice the promo price, 500000 against 250000, which
            // matches the 50 percent stated in the promo label.
            ResellerNormalPrice = 500000;
            ResellerPromoEnabled = true;
            ResellerPromoPrice = 250000;
            ResellerPromoCode = "JARVIS50";
            ResellerPromoLabel = "Promo Spesial — Diskon 50%";
            ResellerCommissionType = "percent";
            ResellerCommissionPercent = 20;
            ResellerCommissionFixed = 50000;
            ResellerMinWithdraw = 50000;
            Resellers = new List<ResellerMemberItem>();
            ResellerSales = new List<ResellerSaleItem>();
            ResellerPayouts = new List<ResellerPayoutItem>();
            AccessPlans = new List<AccessPlanItem>();
            AndroidPlans = new List<AccessPlanItem>();
            DualPlans = new List<AccessPlanItem>();
            MemberLicenses = new List<MemberLicenseRecord>();
            Landing = new LandingPageConfig();
            StudioUrl = "https://share.gemini.google/YOUR_SHARE_ID";
            AccordionOpen = "";
            RemoteDesktopUrl = "";
        }
    }
}
