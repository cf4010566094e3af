using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo.Tests
{
    /// <summary>
    /// The main window as the program opens it after the licence gate: the config holds the
    /// session the gate leaves for the default local member.
    /// </summary>
    public static class Studio
    {
        public static AppConfig BehindGate(Action<AppConfig> adjust = null)
        {
            return TestEnv.FreshConfig(c =>
            {
                c.LicenseVerifiedEmail = c.UserEmail;
                c.LoggedOut = false;
                if (adjust != null) adjust(c);
            });
        }

        public static MainForm Open(Action<AppConfig> adjust = null, bool show = false)
        {
            BehindGate(adjust);
            MainForm form = Ui.Track(new MainForm());
            if (show) form.Show();
            Ui.PumpFor(50);
            return form;
        }

        public static AppConfig Cfg(MainForm form) { return Ui.Get<AppConfig>(form, "_cfg"); }

        public static AppConfig Saved() { return ConfigStore.LoadFromPaths(ConfigStore.AppLocalDataFile, null); }

        public static WorkspaceSite Site(AppConfig cfg, string id) { return cfg.Sites.First(s => s.Id == id); }

        public static Dictionary<string, WebView2> Views(MainForm form) { return Ui.Get<Dictionary<string, WebView2>>(form, "_webViews"); }

        /// <summary>The account's view once its CoreWebView2 is ready and its first load is posted.</summary>
        public static WebView2 View(MainForm form, string profileId)
        {
            Xunit.Assert.True(Ui.Pump(() => Views(form).ContainsKey(profileId) && Views(form)[profileId].CoreWebView2 != null),
                "views: " + string.Join(",", Views(form).Keys));
            Ui.PumpFor(50);
            return Views(form)[profileId];
        }

        /// <summary>The sidebar's site rows, in the order the sidebar shows them.</summary>
        public static List<Panel> SiteRows(MainForm form)
        {
            return Ui.Get<Panel>(form, "_sidebarScroll").Controls.OfType<Panel>().Where(p => p.Height == 42).ToList();
        }

        public static RoundedButton Button(Control root, string text)
        {
            return Ui.All(root).OfType<RoundedButton>().First(b => b.Text == text);
        }

        public static List<HorizontalAccountPill> Pills(MainForm form)
        {
            return Ui.Get<FlowLayoutPanel>(form, "_accountPillsFlow").Controls.OfType<HorizontalAccountPill>().ToList();
        }
    }
}
