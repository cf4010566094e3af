using System;
using System.Collections.Generic;

namespace DordaNo
{
    /// <summary>
    /// Applies the per-member extras the backend hands out to the local config and profiles.
    /// </summary>
    public static class CloudflareClientState
    {
        /// <summary>
        /// Replaces the URL of each App+ tool named in the overrides (tool id → link). True when
        /// any URL changed.
        /// </summary>
        public static bool ApplyCanvasAppPlusFromBackend(AppConfig cfg, Dictionary<string, object> overrides)
        {
            if (cfg == null || cfg.AppPlusTools == null || overrides == null) return false;
            bool changed = false;
            foreach (AppPlusToolItem tool in cfg.AppPlusTools)
            {
                object link;
                if (tool == null || string.IsNullOrEmpty(tool.Id) || !overrides.TryGetValue(tool.Id, out link) || link == null) continue;
                string url = link.ToString().Trim();
                if (url.Length == 0 || url == tool.Url) continue;
                tool.Url = url;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Copies the tier and quota of the store token that belongs to the profile's email onto
        /// the profile. True when either changed.
        /// </summary>
        public static bool TryApplyOpenAiStoreTokens(ProfileItem profile, List<Dictionary<string, object>> tokens)
        {
            if (profile == null || tokens == null || string.IsNullOrEmpty(profile.Email)) return false;
            foreach (Dictionary<string, object> token in tokens)
            {
                if (!string.Equals(ApiClient.GetStr(token, "email", ""), profile.Email, StringComparison.OrdinalIgnoreCase)) continue;
                string tier = ApiClient.GetStr(token, "tier", profile.TierBadge ?? "");
                string quota = ApiClient.GetStr(token, "quota", profile.QuotaBadge ?? "");
                bool changed = tier != (profile.TierBadge ?? "") || quota != (profile.QuotaBadge ?? "");
                profile.TierBadge = tier;
                profile.QuotaBadge = quota;
                return changed;
            }
            return false;
        }
    }
}
