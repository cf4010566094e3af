/*
 * Checks two rules with no UI involved. The first is how ApiClient.CompareSemVer orders version
 * strings. The second is how ConfigStore.MergeCatalogPlansIntoConfig folds a downloaded catalog
 * into an existing config while keeping local sites, profiles, prompts and values.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace DordaNo.Tests
{
    public class CatalogRulesTests
    {
        [Fact]
        public void UpdateCheckComparesVersionsPartByPart()
        {
            // Parts compare as numbers, so 5.5.13 is below 5.10 (5 < 10) and above 5.5.9. A
            // leading v, a -beta suffix and a missing third part compare as equal, and a blank
            // right side gives 0 while an empty left side against 0.0.1 gives -1.
            Assert.Equal(-1, ApiClient.CompareSemVer("5.5.13", "v5.10"));
            Assert.Equal(0, ApiClient.CompareSemVer("v1.2", "1.2.0-beta"));
            Assert.Equal(1, ApiClient.CompareSemVer("5.5.13", "5.5.9"));
            Assert.Equal(0, ApiClient.CompareSemVer("5.5.13", "  "));
            Assert.Equal(-1, ApiClient.CompareSemVer("", "0.0.1"));
        }

        [Fact]
        public void CatalogMergeKeepsLocalSitesProfilesAndValuesTheCatalogLeavesBlank()
        {
            AppConfig cfg = ConfigStore.CreateDefault();
            cfg.Sites.First(s => s.Id == "flow").Profiles.Add(new ProfileItem { Id = "flow_2", Name = "Lokal" });
            cfg.Prompts.Add(new PromptItem { Id = "p_lokal" });
            // The catalog id FLOW in capitals must still match the local flow site. Its blank
            // number must not replace the local one, and its empty Prompts list must not remove
            // local prompts.
            string catalog = "{\"WhatsAppNumber\":\"  \",\"ResellerCommissionPercent\":12.5,\"Prompts\":[],\"Sites\":[" +
                "{\"Id\":\"FLOW\",\"Name\":\"Flow Baru\",\"Profiles\":[{\"Id\":\"dari_katalog\"}]}," +
                "{\"Id\":\"capcut\",\"Name\":\"CapCut\",\"Url\":\"https://capcut.example/\",\"Group\":\"WORKSPACE\"}]}";
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(catalog);
            string wa = cfg.WhatsAppNumber;

            // Under a comma-decimal culture a fraction keeps its value.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // id-ID uses a comma as its decimal separator, so 12.5 must survive the merge under
            // it. The finally block restores the thread culture for other tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("id-ID");
            CatalogSyncResult result;
            try { result = ConfigStore.MergeCatalogPlansIntoConfig(cfg, data); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            Assert.True(result.SitesChanged);
            Assert.Equal(1, result.Updated);
            // The new site is inserted second, before tiktok, and gets a generated capcut_1
            // profile. For flow, the local profiles stay while the catalog's own profile list is
            // ignored.
            Assert.Equal(new[] { "flow", "capcut", "tiktok" }, cfg.Sites.Take(3).Select(s => s.Id));
            WorkspaceSite flow = cfg.Sites[0];
            Assert.Equal("Flow Baru", flow.Name);
            Assert.Equal(new[] { "flow_1", "flow_2" }, flow.Profiles.Select(p => p.Id));
            Assert.Equal("capcut_1", cfg.Sites[1].Profiles.Single().Id);
            Assert.Equal(wa, cfg.WhatsAppNumber);
            Assert.Contains(cfg.Prompts, p => p.Id == "p_lokal");
            Assert.Equal(12.5, cfg.ResellerCommissionPercent);
        }
    }
}
