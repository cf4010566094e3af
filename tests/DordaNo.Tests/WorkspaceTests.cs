/*
 * Drives MainForm through the Studio and Ui helpers and checks both the live controls and the
 * config read back from disk with Studio.Saved. A dialog is answered by handlers registered with
 * Ui.OnDialogs or OnNextDialog, and the action that opens it must run inside that using block.
 * Handlers are listed in the order the dialogs appear. The views' CoreWebView2 objects also expose
 * members such as SimulateNewWindowRequested, ScriptHandler and ExecutedScripts, which the tests
 * use to raise popups, script page answers and inspect injected scripts. Many steps pump messages
 * because saves, navigation and view creation finish after the triggering call returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace DordaNo.Tests
{
    public class WorkspaceTests
    {
        /// <summary>
        /// Adds a second account, flow_2 with an email, to the flow site; it is passed as a config
        /// adjustment before the form opens.
        /// </summary>
        private static void AddSecondFlowAccount(AppConfig c)
        {
            Studio.Site(c, "flow").Profiles.Add(new ProfileItem { Id = "flow_2", Name = "Akun Dua", Email = "dua@gmail.com" });
        }

        [Fact]
        public void SiteRowClickSavesTheSiteAndOpensItsProfileOrTheEmptyOverlay()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open();
                // In the default config the flow row is first and the tiktok row second.
                Panel tiktokRow = Studio.SiteRows(form)[1];
                // Clicking at (60, 20) hits the row body; the row's menu opens from x=219 instead.
                Ui.MouseClick(tiktokRow, 60, 20);
                Assert.True(Studio.Site(Studio.Saved(), "tiktok").Expanded);
                // The click rebuilds the sidebar and disposes the old row, so the rows are fetched
                // again afterwards.
                Assert.True(tiktokRow.IsDisposed);
                // The tiktok site has no accounts by default, so the empty overlay is shown
                // instead of a view.
                Assert.StartsWith("Belum ada akun di TikTok.", Ui.Get<Label>(form, "_lblStatusOverlay").Text);

                Ui.MouseClick(Studio.SiteRows(form)[0], 60, 20);
                // Waits for both the view and its CoreWebView2, since the core is created
                // asynchronously.
                Assert.True(Ui.Pump(() => Studio.Views(form).ContainsKey("flow_1") && Studio.Views(form)["flow_1"].CoreWebView2 != null));
                WebView2 view = Studio.Views(form)["flow_1"];
                // Each account has its own user data folder, named after the profile id under
                // ProfilesRootDir.
                Assert.Equal(Path.Combine(ConfigStore.ProfilesRootDir, "flow_1"), view.CoreWebView2.Environment.UserDataFolder);
                Assert.Equal("https://flow.google.com/", view.CoreWebView2.Source);
                Assert.Equal("flow_1", Studio.Saved().ActiveProfileId);
                Assert.False(Studio.Site(Studio.Saved(), "flow").Expanded);
            });
        }

        [Fact]
        public void AddSiteFromTheCatalogThenDeleteItFromItsRowMenu()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                // Handles each dialog the add button opens: it picks the first catalog entry and
                // confirms.
                using (DialogWatch watch = Ui.OnDialogs(f =>
                {
                    ComboBox combo = Ui.All(f).OfType<ComboBox>().First();
                    combo.SelectedIndex = 0;
                    Ui.Click(Studio.Button(f, "Tambah Site"));
                }))
                {
                    Ui.Click(Studio.Button(Ui.Get<Panel>(form, "_sidebarScroll"), "+ Tambah Site"));
                }
                // A new site is appended at the end of the saved list, in the WORKSPACE group.
                WorkspaceSite added = Studio.Saved().Sites.Last();
                Assert.Equal("WORKSPACE", added.Group);
                Assert.Contains(Studio.Cfg(form).Sites, s => s.Id == added.Id);

                // The test relies on the new site's row being the second one in the rebuilt
                // sidebar.
                Panel row = Studio.SiteRows(form)[1];
                // Keeps a reference to the menu so its disposal can be checked after the row is
                // removed.
                ContextMenuStrip menu = row.ContextMenuStrip;
                Ui.MouseClick(row, 219, 21);
                Assert.True(row.ContextMenuStrip.Visible);
                row.ContextMenuStrip.Close();
                // Answers Yes to the delete confirmation, whose text must name the site.
                using (DialogWatch watch = Ui.OnDialogs(Ui.Answer(DialogResult.Yes)))
                {
                    row.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith("Hapus Site")).PerformClick();
                    // The removal may be saved after PerformClick returns, so the test waits for
                    // it.
                    Ui.Pump(() => !Studio.Saved().Sites.Exists(s => s.Id == added.Id));
                    Assert.Contains("Hapus site '" + added.Name + "'", watch.SeenText);
                }
                Assert.DoesNotContain(Studio.Saved().Sites, s => s.Id == added.Id);
                // Removing the site rebuilds the sidebar, so both the old row and its menu are
                // disposed.
                Assert.True(row.IsDisposed && menu.IsDisposed);
            });
        }

        private static ToolStripMenuItem MenuItem(Control c, string text)
        {
            // Matches the item text exactly; First throws if no item has that text.
            return c.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        }

        [Fact]
        public void ProfileMenuOpensEditsAndRemovesTheAccount()
        {
            Ui.Run(() =>
            {
                // Sidebar layout puts account cards in the sidebar scroll panel, and Expanded
                // makes the flow site's cards visible there.
                MainForm form = Studio.Open(c => { c.WorkspaceLayoutMode = "sidebar"; Studio.Site(c, "flow").Expanded = true; AddSecondFlowAccount(c); });
                // Fetches the card again on each call, because every edit rebuilds the cards.
                Func<int, HorizontalAccountPill> card = i => Ui.Get<Panel>(form, "_sidebarScroll").Controls.OfType<HorizontalAccountPill>().ElementAt(i);

                MenuItem(card(1), "Buka Akun").PerformClick();
                Assert.Equal("https://flow.google.com/", Studio.View(form, "flow_2").CoreWebView2.Source);

                using (Ui.OnDialogs(Ui.Fill("Simpan Perubahan", "Akun Dua Baru")))
                {
                    MenuItem(card(1), "Edit Akun").PerformClick();
                }
                Assert.Equal("Akun Dua Baru", Studio.Site(Studio.Saved(), "flow").Profiles[1].Name);

                // The edit dialog's own delete request, after its confirmation.
                using (Ui.OnDialogs(f => f.BeginInvoke(new Action(() => Ui.Click(Studio.Button(f, "Hapus Akun")))), Ui.Answer(DialogResult.Yes)))
                {
                    MenuItem(card(1), "Edit Akun").PerformClick();
                    Ui.Pump(() => Studio.Site(Studio.Saved(), "flow").Profiles.Count == 1);
                }
                Assert.DoesNotContain(Studio.Site(Studio.Saved(), "flow").Profiles, p => p.Id == "flow_2");
                // Removing an account also drops its view.
                Assert.False(Studio.Views(form).ContainsKey("flow_2"));

                using (Ui.OnDialogs(Ui.Answer(DialogResult.Yes)))
                {
                    MenuItem(card(0), "Hapus Akun").PerformClick();
                    Ui.Pump(() => Studio.Site(Studio.Saved(), "flow").Profiles.Count == 0);
                }
                Assert.Empty(Studio.Site(Studio.Saved(), "flow").Profiles);
            });
        }

        [Fact]
        public void AddAccountRefusesAnEmptyNameAndTheTrialLimitThenSavesTheAccount()
        {
            Ui.Run(() =>
            {
                // Trial mode with a limit of 1 makes a second flow account over the limit. The
                // tiktok URL is given without a trailing slash so the later account URL check
                // shows that one is added.
                MainForm form = Studio.Open(c => { c.TrialMode = true; c.TrialMaxAccounts = 1; Studio.Site(c, "tiktok").EmbedMode = "app"; Studio.Site(c, "tiktok").Url = "https://www.tiktok.com"; });
                RoundedButton add = Ui.Get<RoundedButton>(form, "_btnAddAkun");
                // The first handler submits an empty name, and the second dismisses the warning
                // that follows; Texts[1] is that warning's text.
                using (DialogWatch watch = Ui.OnDialogs(Ui.Fill("Tambah Akun", "", ""), Ui.Answer(DialogResult.OK)))
                {
                    Ui.Click(add);
                    Assert.Contains("Masukkan nama akun!", watch.Texts[1]);
                }
                using (DialogWatch watch = Ui.OnDialogs(Ui.Fill("Tambah Akun", "Akun Dua", ""), Ui.Answer(DialogResult.OK)))
                {
                    Ui.Click(add);
                    // The flow site already has one account, so with a limit of 1 the second is
                    // refused and nothing is saved.
                    Assert.Contains("batas maksimal 1 akun untuk 'Google (Flow)'", watch.Texts[1]);
                }
                Assert.Single(Studio.Site(Studio.Saved(), "flow").Profiles);

                // Trial mode is switched off only in the form's live config, not on disk.
                Studio.Cfg(form).TrialMode = false;
                using (Ui.OnDialogs(Ui.Fill("Tambah Akun", "Akun Baru", "baru@mail.example")))
                {
                    Ui.Click(add);
                }
                ProfileItem added = Studio.Site(Studio.Saved(), "flow").Profiles.Last();
                Assert.Equal("Akun Baru", added.Name);
                Assert.Equal("baru@mail.example", added.Email);
                // Generated ids start with the site id plus "_user_".
                Assert.StartsWith("flow_user_", added.Id);
                Assert.Contains(Studio.Pills(form), p => p.ProfileName == "Akun Baru");

                // An app-mode site's account starts at the site's own URL.
                Ui.MouseClick(Studio.SiteRows(form)[1], 60, 20);
                using (Ui.OnDialogs(Ui.Fill("Tambah Akun", "Akun TikTok", "")))
                {
                    Ui.Click(add);
                }
                Assert.Equal("https://www.tiktok.com/", Studio.Site(Studio.Saved(), "tiktok").Profiles[0].CustomUrl);
            });
        }

        [Fact]
        public void SavedActiveAccountReopensAtStartAndItsPopupsUseItsEnvironment()
        {
            Ui.Run(() =>
            {
                // The saved ActiveProfileId of flow_2 makes the form open that account's view at
                // start.
                MainForm form = Studio.Open(c => { AddSecondFlowAccount(c); c.ActiveProfileId = "flow_2"; }, show: true);
                WebView2 view = Studio.View(form, "flow_2");
                Assert.Equal(Path.Combine(ConfigStore.ProfilesRootDir, "flow_2"), view.CoreWebView2.Environment.UserDataFolder);

                // The popup's NewWindow is filled in asynchronously, hence the pump that follows.
                var args = view.CoreWebView2.SimulateNewWindowRequested("https://accounts.google.com/signin");
                Assert.True(Ui.Pump(() => args.NewWindow != null));
                // The popup shares the account's environment, so it uses the same user data folder
                // and sign-in.
                Assert.Same(view.CoreWebView2.Environment, args.NewWindow.Environment);
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text.Contains("Akun Dua"));
            });
        }

        [Fact]
        public void AccountStripPillsSelectFilterEditDeleteAndCollapse()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(AddSecondFlowAccount, show: true);
                Studio.View(form, "flow_1");
                // A click at (12, 12) on a pill selects that account; pills are listed in profile
                // order.
                Ui.MouseClick(Studio.Pills(form)[1], 12, 12);
                WebView2 secondView = Studio.View(form, "flow_2");
                Assert.Equal(Path.Combine(ConfigStore.ProfilesRootDir, "flow_2"), secondView.CoreWebView2.Environment.UserDataFolder);
                Assert.True(Ui.Pump(() => secondView.Visible && !Studio.Views(form)["flow_1"].Visible));
                Assert.Equal("flow_2", Ui.Get<string>(form, "_activeProfileId"));
                // The header label joins site and account name with two spaces, a middle dot and
                // two spaces.
                Assert.Equal("Google (Flow)  ·  Akun Dua", Ui.Get<Label>(form, "_lblSite").Text);

                TextBox search = Ui.Get<TextBox>(form, "_txtSearchAccount");
                search.Text = "DUA@";
                Assert.Equal(new[] { "Akun Dua" }, Studio.Pills(form).Select(p => p.ProfileName));
                search.Text = "";
                Assert.Equal(2, Studio.Pills(form).Count);

                HorizontalAccountPill first = Studio.Pills(form)[0];
                using (Ui.OnDialogs(Ui.Fill("Simpan Perubahan", "Akun Satu")))
                {
                    // Width - 40 hits the pill's edit button; Width - 18 on the next pill hits
                    // delete.
                    Ui.MouseClick(first, first.Width - 40, first.Height / 2);
                }
                Assert.Equal("Akun Satu", Studio.Site(Studio.Saved(), "flow").Profiles[0].Name);

                HorizontalAccountPill second = Studio.Pills(form).First(p => p.ProfileName == "Akun Dua");
                using (Ui.OnDialogs(Ui.Answer(DialogResult.Yes)))
                {
                    Ui.MouseClick(second, second.Width - 18, second.Height / 2);
                }
                // Deleting the active account switches back to flow_1. The test also waits for any
                // LoadingForm to close before checking.
                Assert.True(Ui.Pump(() => Studio.Views(form)["flow_1"].Visible && !Application.OpenForms.OfType<LoadingForm>().Any()));
                Assert.False(Studio.Views(form).ContainsKey("flow_2"));
                Assert.Equal(new[] { "flow_1" }, Studio.Site(Studio.Saved(), "flow").Profiles.Select(p => p.Id));
                Assert.Equal("flow_1", Studio.Saved().ActiveProfileId);

                Ui.Click(Ui.Get<RoundedButton>(form, "_btnCollapseStrip"));
                Panel strip = Ui.Get<Panel>(form, "_accountStripBar");
                // A collapsed strip is 30 pixels high and its label shows the site name and the
                // account count, here 1.
                Assert.Equal(30, strip.Height);
                Assert.Contains(strip.Controls.OfType<Label>(), l => l.Text.Contains("Daftar Akun Google (Flow) (1)"));
            });
        }

        [Fact]
        public void StripButtonsActOnTheActiveAccountsView()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                WebView2 view = Studio.View(form, "flow_1");
                Panel strip = Ui.Get<Panel>(form, "_accountStripBar");
                int loads = 0;
                view.CoreWebView2.NavigationCompleted += (s, e) => loads++;

                view.CoreWebView2.Navigate("https://flow.google.com/project/7");
                // A short pump lets the navigation register before the back button is pressed.
                Ui.PumpFor(50);
                // Back returns from the project page to the home URL; the next block checks that
                // the home button does the same.
                Ui.Click(Studio.Button(strip, "←"));
                Assert.Equal("https://flow.google.com/", view.CoreWebView2.Source);

                view.CoreWebView2.Navigate("https://flow.google.com/project/8");
                Ui.PumpFor(50);
                Ui.Click(Studio.Button(strip, "⌂"));
                Assert.Equal("https://flow.google.com/", view.CoreWebView2.Source);
                Ui.PumpFor(50);

                int before = loads;
                Ui.Click(Studio.Button(strip, "↻"));
                // Reload adds exactly one completed navigation.
                Assert.True(Ui.Pump(() => loads == before + 1));

                view.CoreWebView2.CookieManager.AddOrUpdateCookie("SID", "x", "flow.google.com", "/");
                // The clear button empties all cookies and then reloads, which is the second
                // navigation counted since before.
                Ui.Click(Studio.Button(strip, "🧹"));
                Assert.True(Ui.Pump(() => view.CoreWebView2.CookieManager.AllCookies.Count == 0 && loads == before + 2));
            });
        }

        [Fact]
        public void LayoutDialogSavesTheSidebarLayout()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                using (Ui.OnDialogs(f =>
                {
                    // Chooses the option card whose top is at Y = 98; after saving, the layout is
                    // "sidebar", so the test depends on the cards' positions.
                    Ui.Click(Ui.All(f).First(c => c.GetType().Name == "LayoutOptionCard" && c.Location.Y == 98));
                    Ui.Click(Studio.Button(f, "Simpan Tata Letak"));
                }))
                {
                    // The gear button in the sidebar opens the layout dialog.
                    Ui.Click(Studio.Button(Ui.Get<Panel>(form, "_sidebarScroll"), "⚙"));
                }
                Assert.Equal("sidebar", Studio.Saved().WorkspaceLayoutMode);
                // In sidebar layout the account strip is hidden and the account pills move into
                // the sidebar.
                Assert.False(Ui.Get<Panel>(form, "_accountStripBar").Visible);
                Assert.Contains(Ui.Get<Panel>(form, "_sidebarScroll").Controls.OfType<HorizontalAccountPill>(), p => p.ProfileName == "Google (Flow) 1");
            });
        }

        [Fact]
        public void SidebarToggleAndPinAndNarrowWindowAndZoom()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                WebView2 view = Studio.View(form, "flow_1");
                Panel sidebar = Ui.Get<Panel>(form, "_sidebarContainer");
                Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopToggle"));
                Assert.False(sidebar.Visible);
                Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopToggle"));
                Assert.True(sidebar.Visible);

                // One click on the pin button leaves SidebarPinned saved as false.
                Ui.Click(Ui.Get<RoundedButton>(form, "_btnPin"));
                Assert.False(Studio.Saved().SidebarPinned);

                // After the pin is off, a 900x700 client size hides the sidebar once layout has
                // run.
                form.ClientSize = new System.Drawing.Size(900, 700);
                Ui.PumpFor(50);
                Assert.False(sidebar.Visible);

                // Setting the slider saves ZoomFactor and applies it to the active view at once.
                Ui.Get<ModernZoomSlider>(form, "_zoomSlider").Value = 1.5;
                Assert.Equal(1.5, Studio.Saved().ZoomFactor);
                Assert.Equal(1.5, view.ZoomFactor);
            });
        }

        [Fact]
        public void TrafficErrorPageShowsTheNoticeAndResetSessionClearsAndGoesHome()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                WebView2 view = Studio.View(form, "flow_1");
                view.CoreWebView2.CookieManager.AddOrUpdateCookie("SID", "x", "flow.google.com", "/");
                // A URL whose path contains /verify/traffic/error makes the form show its notice
                // bar.
                view.CoreWebView2.Navigate("https://shopee.co.id/verify/traffic/error");
                Panel bar = null;
                // The notice bar may not exist until the form creates it, so the lambda fetches it
                // on each check.
                Assert.True(Ui.Pump(() => (bar = Ui.Get<Panel>(form, "_wsNoticeBar")) != null && bar.Visible));
                Assert.Contains("/verify/traffic/error", Ui.Get<Label>(form, "_wsNoticeLabel").Text);

                using (DialogWatch watch = Ui.OnDialogs(Ui.Answer(DialogResult.Yes)))
                {
                    // Reset asks for confirmation, then clears the session's cookies and goes back
                    // to the site's home URL.
                    Ui.Click(Studio.Button(bar, "🧹 Reset Sesi"));
                    Assert.True(Ui.Pump(() => view.CoreWebView2.Source == "https://flow.google.com/"));
                    Assert.Contains("Bersihkan cache & cookie sesi untuk 'Google (Flow) 1'", watch.SeenText);
                }
                Assert.Empty(view.CoreWebView2.CookieManager.AllCookies);
            });
        }

        /// <summary>
        /// Serializes twice: first to a JSON object, then to a JSON string that contains it. For
        /// example, {"email":...} becomes "{\"email\":...}". This matches how a script result that
        /// is a string comes back from ExecuteScriptAsync.
        /// </summary>
        private static string PageAnswer(string email, string tier, string credits)
        {
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            return ser.Serialize(ser.Serialize(new { email, tier, credits, loggedIn = true }));
        }

        [Fact]
        public void FlowPageDetectionSavesEmailTierAndCreditsAndTheSyncTimerRepeatsIt()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                WebView2 view = Studio.View(form, "flow_1");
                string answer = PageAnswer("budi.flow@gmail.com", "PRO", "1.250");
                // Only scripts that mention .credits-count get the answer; others get null. The
                // lambda captures the variable answer, so reassigning it later changes the reply.
                view.CoreWebView2.ScriptHandler = js => js.Contains(".credits-count") ? answer : null;
                view.CoreWebView2.Reload();
                // The reload starts detection, and the saved email shows that it ran; it waits up
                // to 10000 ms.
                Assert.True(Ui.Pump(() => Studio.Site(Studio.Saved(), "flow").Profiles[0].Email == "budi.flow@gmail.com", 10000));
                ProfileItem saved = Studio.Site(Studio.Saved(), "flow").Profiles[0];
                Assert.Equal("PRO", saved.TierBadge);
                // The credits text is saved as the quota badge unchanged, "1.250" included.
                Assert.Equal("1.250", saved.QuotaBadge);

                answer = PageAnswer("budi.flow@gmail.com", "ULTRA", "980");
                // Ticks the sync timer by hand so the new answer is read without waiting for its
                // interval.
                Ui.Tick(Ui.Get<Timer>(form, "_flowSyncTimer"));
                Assert.True(Ui.Pump(() => Studio.Site(Studio.Saved(), "flow").Profiles[0].QuotaBadge == "980"));
                Assert.Equal("ULTRA", Studio.Site(Studio.Saved(), "flow").Profiles[0].TierBadge);
            });
        }

        [Fact]
        public void AppPlusRunnerBarRelaunchesForTheChosenSessionReloadsAndGoesBack()
        {
            Ui.Run(() =>
            {
                // Adds a second account and a site with id kie whose single profile is flow_kie_1;
                // it is used at the end to check how the App+ button returns.
                MainForm form = Studio.Open(c => { AddSecondFlowAccount(c); c.Sites.Add(new WorkspaceSite { Id = "kie", Name = "Kie", Url = "https://kie.ai/", Group = "WORKSPACE", Profiles = { new ProfileItem { Id = "flow_kie_1", Name = "Kie 1" } } }); }, show: true);
                WebView2 flowView = Studio.View(form, "flow_1");
                Ui.MouseClick(Studio.Pills(form)[0], 12, 12);
                ComboBox sessions = Ui.Get<ComboBox>(form, "_cmbAppPlusSession");
                // Each session entry shows the account's email where one is set, and its name
                // otherwise.
                Assert.Equal(new[] { "Google (Flow) 1", "dua@gmail.com" }, sessions.Items.Cast<object>().Select(i => i.ToString()));

                sessions.SelectedIndex = 1;
                // The tool view's key joins "appplus_", the profile id and the absolute hash of
                // the start URL. Computing the hash in the same process makes it match the form's
                // own key.
                string key = "appplus_flow_2_" + System.Math.Abs("https://flow.google.com/".GetHashCode());
                WebView2 tool = Studio.View(form, key);
                // The tool view for the chosen session uses that account's data folder, not the
                // active one's.
                Assert.Equal(Path.Combine(ConfigStore.ProfilesRootDir, "flow_2"), tool.CoreWebView2.Environment.UserDataFolder);
                Assert.Equal("https://flow.google.com/", tool.CoreWebView2.Source);

                Panel bar = Ui.Get<Panel>(form, "_appPlusRunnerBar");
                tool.CoreWebView2.Navigate("https://flow.google.com/tools/x");
                Ui.PumpFor(50);
                Ui.Click(Studio.Button(bar, "Buka URL awal"));
                Assert.Equal("https://flow.google.com/", tool.CoreWebView2.Source);
                Ui.PumpFor(50);
                int loads = 0;
                tool.CoreWebView2.NavigationCompleted += (s, e) => loads++;
                Ui.Click(Studio.Button(bar, "Muat ulang"));
                // The counter is attached only after the earlier navigations settle, so the reload
                // must count exactly one.
                Assert.True(Ui.Pump(() => loads == 1));

                // App+ returns to the workspace account, flow_1, and runs the App+ tools script in
                // its view.
                Ui.Click(Studio.Button(bar, "App+"));
                Assert.True(Ui.Pump(() => flowView.CoreWebView2.ExecutedScripts.Any(js => js.Contains("__jarvisAppPlusTools"))));
                Assert.Equal("flow_1", Ui.Get<string>(form, "_activeProfileId"));

                // From a Kie session the button goes back to the Kie workspace with its own script.
                System.Threading.Tasks.Task t = (System.Threading.Tasks.Task)Ui.Call(form, "LaunchCanvasHereAsync", "app", "Kie", "https://kie.ai/tool", "flow_kie");
                Assert.True(Ui.Pump(() => t.IsCompleted));
                Ui.Click(Studio.Button(bar, "App+"));
                WebView2 kieView = Studio.View(form, "flow_kie_1");
                // Returning from the kie session runs the bridge script in the kie view and not
                // the App+ tools script.
                Assert.True(Ui.Pump(() => kieView.CoreWebView2.ExecutedScripts.Any(js => js.Contains("initNativeBridge"))));
                Assert.DoesNotContain(kieView.CoreWebView2.ExecutedScripts, js => js.Contains("__jarvisAppPlusTools"));
            });
        }
    }
}
