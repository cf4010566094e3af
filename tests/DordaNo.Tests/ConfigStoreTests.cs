/*
 * Exercises ConfigStore's member-license and config-file rules. WithMember builds a default config
 * holding one member record that each case adjusts, and Check evaluates it for a fixed email at a
 * fixed time one month before the record expires. The remaining tests cover the expiry summary
 * text and loading and saving the config to a primary and a secondary path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DordaNo.Tests
{
    public class ConfigStoreTests
    {
        private static AppConfig WithMember(Action<MemberLicenseRecord> adjust)
        {
            AppConfig cfg = ConfigStore.CreateDefault();
            cfg.DeviceId = "WIN-LOCAL";
            MemberLicenseRecord rec = new MemberLicenseRecord
            {
                Email = "member@mail.example", PlanId = "1m", PlanName = "1 Bulan", AllowedPlatform = "desktop",
                VerificationCode = "JRV-1M-1111", ExpiresAtUtc = "2030-01-01T00:00:00Z", DeviceId = "", Active = true
            };
            adjust(rec);
            cfg.MemberLicenses = new List<MemberLicenseRecord> { rec };
            return cfg;
        }

        private static AccessCheckResult Check(Action<MemberLicenseRecord> adjust, string platform = "desktop")
        {
            // The email differs in case from the record, so every accepted result also shows that
            // the match ignores case. An empty code argument is passed on every call.
            return ConfigStore.EvaluateLocalMemberAccess(WithMember(adjust), "Member@Mail.example", "", new DateTime(2029, 12, 1, 0, 0, 0, DateTimeKind.Utc), platform);
        }

        [Fact]
        public void LocalAccessRefusesEachBrokenRule()
        {
            Assert.Equal("active", Check(r => { }).Reason);
            Assert.Equal("disabled", Check(r => r.Active = false).Reason);
            Assert.Equal("platform_mismatch", Check(r => { }, "android").Reason);
            // A record bound to another device is refused, and the message names that device.
            AccessCheckResult device = Check(r => r.DeviceId = "WIN-OTHER");
            Assert.Equal("device_mismatch", device.Reason);
            Assert.Contains("WIN-OTHER", device.Message);
            // An expiry one day before the check time is refused as expired and is not verified.
            AccessCheckResult expired = Check(r => r.ExpiresAtUtc = "2029-11-30T00:00:00Z");
            Assert.Equal("expired", expired.Reason);
            Assert.False(expired.Verified);
            // A dual record admits android, and the device id matches regardless of case.
            Assert.Equal("active", Check(r => { r.AllowedPlatform = "dual"; r.DeviceId = "win-local"; }, "android").Reason);
        }

        [Fact]
        public void ExpirySummaryCountsDaysHoursAndLifetime()
        {
            DateTime now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            int days;
            // An lt plan reads as lifetime, with 9999 days, even though its date is long past.
            Assert.Equal("Akses Selamanya (Lifetime)", ConfigStore.FormatExpirySummary("lt", "Lifetime", "2020-01-01T00:00:00Z", now, out days));
            Assert.Equal(9999, days);
            // Thirty-six hours left reads as 2 days. Five and a half hours reads as 5 hours, with
            // days reported as 1. A past date gives 0, and an unparsable date falls back to the
            // lifetime text.
            Assert.StartsWith("Sisa 2 Hari", ConfigStore.FormatExpirySummary("1m", "1 Bulan", "2030-01-02T12:00:00Z", now, out days));
            Assert.Equal(2, days);
            Assert.StartsWith("Sisa 5 Jam", ConfigStore.FormatExpirySummary("1w", "1 Minggu", "2030-01-01T05:30:00Z", now, out days));
            Assert.Equal(1, days);
            Assert.StartsWith("Habis pada", ConfigStore.FormatExpirySummary("1w", "1 Minggu", "2029-12-31T00:00:00Z", now, out days));
            Assert.Equal(0, days);
            Assert.Equal("Akses Selamanya", ConfigStore.FormatExpirySummary("1w", "1 Minggu", "not a date", now, out days));
        }

        [Fact]
        public void ConfigRoundTripKeepsValuesAndFillsDefaults()
        {
            string dir = TestEnv.TempDir();
            string primary = Path.Combine(dir, "data", "studio_config.json");
            string secondary = Path.Combine(dir, "local", "studio_config.json");

            // Loading from two paths that don't exist creates both files with the defaults.
            AppConfig fresh = ConfigStore.LoadFromPaths(primary, secondary);
            Assert.True(File.Exists(primary));
            Assert.True(File.Exists(secondary));
            Assert.Contains(fresh.Sites, s => s.Id == "flow");

            fresh.UserEmail = "saved@mail.example";
            fresh.ZoomFactor = 1.25;
            fresh.Sites[0].Profiles.Add(new ProfileItem { Id = "p_x", Name = "Akun X" });
            // Null comes back as an empty string after the round trip, and the reloaded config has
            // a device id with the WIN- prefix.
            fresh.ProductionApiUrl = null;
            ConfigStore.SaveToPaths(fresh, primary, secondary);

            AppConfig again = ConfigStore.LoadFromPaths(primary, secondary);
            Assert.Equal("saved@mail.example", again.UserEmail);
            Assert.Equal(1.25, again.ZoomFactor);
            Assert.Contains(again.Sites[0].Profiles, p => p.Id == "p_x" && p.Name == "Akun X");
            Assert.StartsWith("WIN-", again.DeviceId);
            Assert.Equal("", again.ProductionApiUrl);

            // Files that exist but can't be read are not overwritten with the defaults.
            string broken = "{\"ConfigVersion\":3,\"UserEmail\":\"saved@mail.example\" \"Sites\":[";
            // The second key lacks its comma, so both copies fail to parse. Loading still returns
            // a config, and both files keep their broken text.
            File.WriteAllText(primary, broken);
            File.WriteAllText(secondary, broken);
            Assert.NotNull(ConfigStore.LoadFromPaths(primary, secondary));
            Assert.Equal(broken, File.ReadAllText(primary));
            Assert.Equal(broken, File.ReadAllText(secondary));
            // The temp folder is removed so later runs start without these files.
            Directory.Delete(dir, true);
        }
    }
}
