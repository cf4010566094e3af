/*
 * Plain data classes for workspace sites and their profiles, API keys, tools, avatars, prompts,
 * tutorials, shop modules and reseller members. They hold strings and numbers and do no
 * validation. The only logic is ProfileItem.GetFullUrl, which builds a profile's address from its
 * own CustomUrl and the owning site's Url, and the null-safe HasProfiles. Constructors that create
 * lists or set defaults make new objects usable without null checks.
 */
using System.Collections.Generic;

namespace DordaNo
{
    // ── Models ─────────────────────────────────────────────────────────────

    public class ProfileItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string TierBadge { get; set; }
        public string QuotaBadge { get; set; }
        public string CustomUrl { get; set; }
        /// <summary>Credential JSON pasted into the page's auth field when the profile opens.</summary>
        public string RawJson { get; set; }

        /// <summary>
        /// CustomUrl when it is a full URL; a relative CustomUrl ("", "/", "/path") is joined to the
        /// site's Url.
        /// </summary>
        public string GetFullUrl(WorkspaceSite site)
        {
            // A null site or a null Url gives an empty base, so a relative CustomUrl such as "/a"
            // comes back as "/a" on its own.
            string baseUrl = site != null ? (site.Url ?? "") : "";
            string custom = CustomUrl ?? "";
            if (custom.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) || custom.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)) return custom;
            if (custom.Length == 0) return baseUrl;
            // Exactly one slash is kept at the join: a base ending ".../app/" with custom "/dash"
            // or "dash" both give ".../app/dash". A custom "/" gives the base with its trailing
            // slashes trimmed, plus one slash.
            return baseUrl.TrimEnd('/') + "/" + custom.TrimStart('/');
        }
    }

    public class WorkspaceSite
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string Group { get; set; }
        public string IconFile { get; set; }
        public string BadgeColor { get; set; }
        public bool Expanded { get; set; }
        public List<ProfileItem> Profiles { get; set; }
        /// <summary>"web", "app" or "internal".</summary>
        public string EmbedMode { get; set; }
        /// <summary>Account cap for the site; 0 or less means no cap.</summary>
        public int MaxProfiles { get; set; }
        /// <summary>Short text drawn in the sidebar badge when the site has no icon.</summary>
        public string BadgeLabel { get; set; }

        /// <summary>
        /// JavaScriptSerializer skips this member, so the derived flag is never written to JSON
        /// output.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool HasProfiles { get { return Profiles != null && Profiles.Count > 0; } }

        public WorkspaceSite()
        {
            // Starts empty so a new site can be counted and added to without a null check.
            Profiles = new List<ProfileItem>();
            // A new site uses the "web" embed mode until it is set otherwise.
            EmbedMode = "web";
        }
    }

    // ── Member API System models ────────────────────────────────────────────

    public class ApiKeyEntry
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Key { get; set; }
        public string ProjectId { get; set; }
        /// <summary>
        /// Status and LastUsed are free text; nothing here limits their values or format.
        /// </summary>
        public string Status { get; set; }
        public string LastUsed { get; set; }
    }

    // ── App+ Unlocked Tool models ──────────────────────────────────────────

    public class AppPlusToolItem
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Headline { get; set; }
        public string Desc { get; set; }
        /// <summary>
        /// Views starts at 0 for a new item, and nothing here changes it.
        /// </summary>
        public int Views { get; set; }
        public string Icon { get; set; }
        public string Bg { get; set; }
        public string ImageUrl { get; set; }
        public string Url { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Like the other CreatedAt fields, this is a plain string, so no date format is enforced.
        /// </summary>
        public string CreatedAt { get; set; }
    }

    // ── Avatar Manager models ──────────────────────────────────────────────

    public class AvatarEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Prompt { get; set; }
    }

    // ── Prompt Database models ─────────────────────────────────────────────

    public class PromptItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Kategori { get; set; }
        public string Model { get; set; }
        public string Tier { get; set; }
        public string ThumbnailUrl { get; set; }
        public string VideoUrl { get; set; }
        public string PromptText { get; set; }
        public string TutorialId { get; set; }
        public string CreatedAt { get; set; }
        public string Description { get; set; }
        public string TextPrompt { get; set; }
        public string JsonText { get; set; }
        public string FolderName { get; set; }
        /// <summary>
        /// SaveAndSend is false unless it is set.
        /// </summary>
        public bool SaveAndSend { get; set; }
        public string ProjectName { get; set; }
    }

    // ── Tutorial & Online Shop models ────────────────────────────────────────

    public class TutorialItem
    {
        public string Id { get; set; }
        /// <summary>
        /// StepOrder is a plain int; nothing here keeps it unique or in sequence.
        /// </summary>
        public int StepOrder { get; set; }
        public string Title { get; set; }
        public string Kategori { get; set; }
        public string DurationText { get; set; }
        public int DurationSeconds { get; set; }
        public string ThumbnailUrl { get; set; }
        public string VideoUrl { get; set; }
        public string Summary { get; set; }
        public List<string> ChecklistNotes { get; set; }
        public bool AllowSkip { get; set; }
        public string PromptId { get; set; }
        public string CreatedAt { get; set; }

        public TutorialItem()
        {
            // The list starts empty so notes can be added at once; JSON that omits the property
            // leaves this empty list in place.
            ChecklistNotes = new List<string>();
            // New tutorial steps can be skipped unless this is turned off.
            AllowSkip = true;
        }
    }

    public class ShopModuleItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Badge { get; set; }
        public string ImageUrl { get; set; }
        public string CanvasUrl { get; set; }
        public string Description { get; set; }
        public bool RequirePurchase { get; set; }
        public string PurchaseUrl { get; set; }
        public string PriceText { get; set; }
        public List<string> UnlockedEmails { get; set; }
        public string CreatedAt { get; set; }

        public ShopModuleItem()
        {
            // The list starts empty so emails can be added or searched without a null check. It
            // does not remove duplicates or fold case.
            UnlockedEmails = new List<string>();
        }
    }

    // ── Reseller Management models ───────────────────────────────────────────

    public class ResellerMemberItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string ReferralCode { get; set; }
        public string ReferralLink { get; set; }
        public string PayoutAccount { get; set; }
        /// <summary>
        /// Status is free text; only the constructor gives it a value.
        /// </summary>
        public string Status { get; set; }
        public string RegisteredAt { get; set; }

        public ResellerMemberItem()
        {
            // New members start with this status.
            Status = "Aktif";
        }
    }
}
