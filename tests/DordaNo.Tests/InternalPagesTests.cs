/*
 * Drives the main window's top navigation and the inner WebView2 message handling end to end,
 * checking that each internal page opens with its query string, receives its data pushes, and that
 * messages posted back save prompts, reseller records and project states into the saved config.
 * Helpers write a throwaway page file beside the test binary, wait for the inner view, and send
 * serialized JSON messages. After each send they pump the message loop so handlers finish before
 * assertions. Other tests cover catalog sync against a local backend, the update bar, the promo
 * card menu and timers, and licence checks that lock the window behind the login gate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace DordaNo.Tests
{
    public class InternalPagesTests
    {
        /// <summary>A page file beside the exe for as long as the test needs it.</summary>
        private sealed class PageBesideExe : IDisposable
        {
            /// <summary>
            /// Full path under the app base directory; Dispose deletes it, so every click that
            /// should open the page must happen inside the using block.
            /// </summary>
            public readonly string Path;
            /// <summary>
            /// Writes a minimal empty page and overwrites any file of the same name; without such a
            /// file the shop case below shows the app navigates to inline not-found HTML instead.
            /// </summary>
            public PageBesideExe(string name)
            {
                Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                File.WriteAllText(Path, "<html><body></body></html>");
            }
            /// <summary>
            /// AbsoluteUri form, compared with StartsWith against CoreWebView2.Source because the
            /// source carries a query string after it.
            /// </summary>
            public string Uri { get { return new Uri(Path).AbsoluteUri; } }
            public void Dispose() { File.Delete(Path); }
        }

        /// <summary>
        /// Polls until the named private field holds a WebView2 whose CoreWebView2 exists; the
        /// lambda assigns inner as a side effect, so the last polled value is what gets returned,
        /// and a Pump timeout fails the assert.
        /// </summary>
        private static WebView2 Inner(MainForm form)
        {
            WebView2 inner = null;
            Assert.True(Ui.Pump(() => (inner = Ui.Get<WebView2>(form, "_internalWebView")) != null && inner.CoreWebView2 != null));
            return inner;
        }

        /// <summary>
        /// Callers pass a function name ending in "(", so the match is on a call in any script the
        /// view executed, not on a bare mention of the name.
        /// </summary>
        private static bool Ran(WebView2 view, string marker) { return view.CoreWebView2.ExecutedScripts.Any(js => js.Contains(marker)); }

        /// <summary>
        /// Serializes an anonymous object to the same JSON a page would post, then pumps for pumpMs
        /// (100 by default) so the handler and any config save finish before the caller asserts.
        /// </summary>
        private static void Send(WebView2 inner, object message, int pumpMs = 100)
        {
            inner.CoreWebView2.SimulateWebMessageJson(new JavaScriptSerializer().Serialize(message));
            Ui.PumpFor(pumpMs);
        }

        [Fact]
        public void TopNavigationOpensEachInternalPageWithItsQueryAndPushesItsData()
        {
            Ui.Run(() =>
            {
                // Seeds one tutorial and one purchase-only shop module so the pushed scripts can
                // be matched by their titles below.
                MainForm form = Studio.Open(c =>
                {
                    c.Tutorials.Add(new TutorialItem { Id = "tut_1", Title = "Kelas Satu" });
                    c.ShopModules.Add(new ShopModuleItem { Id = "m1", Title = "Modul Toko", RequirePurchase = true });
                }, show: true);
                using (new PageBesideExe("prompt-library.html"))
                {
                    Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopPrompt"));
                    WebView2 inner = Inner(form);
                    // Only the shop-modules push is awaited; the other four pushes are checked
                    // afterwards without further pumping.
                    Assert.True(Ui.Pump(() => Ran(inner, "updateShopModulesFromHost(")));
                    // The page URI is followed by a query in which the email's @ is encoded as
                    // %40; StartsWith leaves the plan value unchecked.
                    Assert.StartsWith(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prompt-library.html")).AbsoluteUri + "?email=budi.santoso%40mail.example&plan=", inner.CoreWebView2.Source);
                    // The token is empty in this setup, and the space in the name is encoded as
                    // %20.
                    Assert.Contains("&token=&email=budi.santoso%40mail.example&name=Budi%20Santoso&role=vip", inner.CoreWebView2.Source);
                    // The active top button takes this fill color; the reseller and shop checks
                    // below pin the same rule for their buttons.
                    Assert.Equal(Color.FromArgb(217, 119, 6), Ui.Get<RoundedButton>(form, "_btnTopPrompt").FillColor);
                    foreach (string push in new[] { "updatePromptsFromHost(", "updateToolsFromHost(", "updateTutorialsFromHost(", "updateResellerFromHost(" })
                        Assert.True(Ran(inner, push), push);
                    // The module push carries the user's email as a quoted JSON string alongside
                    // the module titles.
                    Assert.Contains(inner.CoreWebView2.ExecutedScripts, js => js.Contains("updateShopModulesFromHost(") && js.Contains("Modul Toko") && js.Contains("\"budi.santoso@mail.example\""));
                    Assert.Contains(inner.CoreWebView2.ExecutedScripts, js => js.Contains("updateTutorialsFromHost(") && js.Contains("Kelas Satu"));
                    Assert.True(inner.Visible);
                }

                using (new PageBesideExe("app-plus.html"))
                {
                    Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopAppPlus"));
                    // Inner(form) is fetched again on every poll, and the sessions parameter is
                    // URL-encoded JSON.
                    Assert.True(Ui.Pump(() => Inner(form).CoreWebView2.Source.Contains("app-plus.html?sessions=")));
                    // %22id%22%3A%22flow_1%22 is the encoded form of "id":"flow_1", so the seeded
                    // flow profile appears in the sessions list.
                    Assert.Contains("%22id%22%3A%22flow_1%22", Inner(form).CoreWebView2.Source);
                    // %5B%5D is an encoded empty array, because no tools are seeded.
                    Assert.Contains("&tools=%5B%5D", Inner(form).CoreWebView2.Source);
                }
                using (new PageBesideExe("kelas.html"))
                {
                    Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopKelas"));
                    Assert.True(Ui.Pump(() => Inner(form).CoreWebView2.Source.Contains("kelas.html?v=1&api=")));
                }
                using (new PageBesideExe("reseller-panel.html"))
                {
                    Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopReseller"));
                    // The referral code starts with the seeded user's name in upper case, joined
                    // by hyphens.
                    Assert.True(Ui.Pump(() => Inner(form).CoreWebView2.Source.Contains("reseller-panel.html?code=BUDI-SANTOSO-")));
                    Assert.Equal(Color.FromArgb(5, 150, 105), Ui.Get<RoundedButton>(form, "_btnTopReseller").FillColor);
                }
                // No page file exists for shop.html, so the inner view gets inline HTML that names
                // the missing file; NavigatedHtml may still be null early on, hence the ?? "".
                Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopShop"));
                Assert.True(Ui.Pump(() => (Inner(form).CoreWebView2.NavigatedHtml ?? "").Contains("File shop.html tidak ditemukan.")));
                Assert.Equal(Color.FromArgb(37, 99, 235), Ui.Get<RoundedButton>(form, "_btnTopShop").FillColor);
                // Switching to shop returns the previously active reseller button to the idle fill
                // color.
                Assert.Equal(Color.FromArgb(20, 24, 34), Ui.Get<RoundedButton>(form, "_btnTopReseller").FillColor);
            });
        }

        /// <summary>
        /// Waits until the source is this test page and the prompt list has been pushed, so later
        /// messages reach a loaded page that the host accepts.
        /// </summary>
        private static WebView2 OpenPromptPage(MainForm form, PageBesideExe page)
        {
            Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopPrompt"));
            WebView2 inner = Inner(form);
            Assert.True(Ui.Pump(() => inner.CoreWebView2.Source.StartsWith(page.Uri) && Ran(inner, "updatePromptsFromHost(")));
            return inner;
        }

        [Fact]
        public void PromptPageSavesCopiesAndAutoSendsPrompts()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                WebView2 flow = Studio.View(form, "flow_1");
                // A project folder under the flow_1 profile whose flow_prompts.json title and id
                // later show up in project-state pushes and title-agent requests.
                string project = Path.Combine(ConfigStore.ProfilesRootDir, "flow_1", "proj_abc");
                Directory.CreateDirectory(project);
                File.WriteAllText(Path.Combine(project, "flow_prompts.json"), "{\"title\":\"Proyek Sepatu\",\"id\":\"proj_abc\"}");
                using (PageBesideExe page = new PageBesideExe("prompt-library.html"))
                {
                    WebView2 inner = OpenPromptPage(form, page);
                    // saveSend is the string "1" and still maps to SaveAndSend true; ProjectName
                    // is filled in by the app, since the message carries none.
                    Send(inner, new { action = "save", title = "Iklan Sepatu", description = "d", textPrompt = "Buat video sepatu", saveSend = "1" });
                    PromptItem saved = Studio.Saved().Prompts.First();
                    Assert.Equal("Iklan Sepatu", saved.Title);
                    Assert.True(saved.SaveAndSend);
                    Assert.Equal("CANVAS 1", saved.ProjectName);
                    Assert.Contains(inner.CoreWebView2.ExecutedScripts, js => js.Contains("updatePromptsFromHost(") && js.Contains("Iklan Sepatu"));
                    // Saving with an existing id updates that prompt in place: exactly one prompt
                    // keeps the id and it has the new title.
                    Send(inner, new { action = "save", id = saved.Id, title = "Iklan Sepatu 2" });
                    Assert.Equal(new[] { "Iklan Sepatu 2" }, Studio.Saved().Prompts.Where(p => p.Id == saved.Id).Select(p => p.Title));

                    Send(inner, new { action = "copy_only", copyText = "salin saja", id = saved.Id });
                    Assert.Equal("salin saja", Clipboard.GetText());
                    // After copy_only, a prompts push is run whose last argument is the copied
                    // prompt's id, closing with "); }".
                    Assert.True(Ui.Pump(() => inner.CoreWebView2.ExecutedScripts.Any(js => js.Contains("updatePromptsFromHost(") && js.EndsWith("\"" + saved.Id + "\"); }"))));

                    // With no source field the text goes to the flow view: the clipboard is set, a
                    // script that types the text and fires KeyboardEvent runs there, the internal
                    // page is hidden, and the folder's project is pushed with state start.
                    Send(inner, new { action = "copy_and_auto_send", copyText = "Kirim ke Flow", id = saved.Id, title = "Iklan", textOnlyPrompt = "Kirim ke Flow" });
                    Assert.Equal("Kirim ke Flow", Clipboard.GetText());
                    Assert.True(Ui.Pump(() => Ran(flow, "Kirim ke Flow")));
                    Assert.Contains(flow.CoreWebView2.ExecutedScripts, js => js.Contains("Kirim ke Flow") && js.Contains("KeyboardEvent"));
                    Assert.False(Ui.Get<bool>(form, "_showingInternalPage"));
                    Assert.Contains(inner.CoreWebView2.ExecutedScripts, js => js.Contains("updateProjectStatesFromHost(") && js.Contains("Proyek Sepatu") && js.Contains("\"state\":\"start\""));

                    // source "canvas" routes to the active profile's view instead and navigates it
                    // to a URL carrying the percent-encoded text; the longer 300 ms pump gives
                    // that navigation time.
                    Send(inner, new { action = "copy_and_auto_send", copyText = "kucing astronot", id = "p9", title = "Kucing", source = "canvas" }, 300);
                    WebView2 canvas = Studio.View(form, Ui.Get<string>(form, "_activeProfileId"));
                    Assert.Equal("https://gemini.google.com/app?XHmWWd=kucing%20astronot", canvas.CoreWebView2.Source);
                }
            });
        }

        [Fact]
        public void ProjectMessagesFollowTheProjectFolderAndMuteTogglesAndOtherSourcesAreIgnored()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                string project = Path.Combine(ConfigStore.ProfilesRootDir, "flow_1", "proj_abc");
                Directory.CreateDirectory(project);
                File.WriteAllText(Path.Combine(project, "flow_prompts.json"), "{\"title\":\"Proyek Sepatu\",\"id\":\"proj_abc\"}");
                // The request list is static and shared, so it is cleared under its lock before
                // Single and Count below count only this test's requests.
                lock (ProfileAgentRunner.TitleAgentRequests) ProfileAgentRunner.TitleAgentRequests.Clear();
                using (PageBesideExe page = new PageBesideExe("prompt-library.html"))
                {
                    WebView2 inner = OpenPromptPage(form, page);
                    // restoreOriginal is handed to the agent as the title expression unchanged,
                    // without quoting.
                    Send(inner, new { action = "project_started", title = "Proyek Sepatu", id = "proj_abc", restoreOriginal = "Judul Asli" });
                    Assert.Equal("Judul Asli", ProfileAgentRunner.TitleAgentRequests.Single().TitleExpression);
                    // With an empty title the title is taken from the matching project folder, and
                    // both values reach the agent quoted.
                    Send(inner, new { action = "project_completed", title = "", id = "proj_abc" });
                    ProfileAgentRunner.TitleAgentRequest done = ProfileAgentRunner.TitleAgentRequests.Last();
                    // The agent gets each saved value as one JS string literal.
                    Assert.Equal("\"Proyek Sepatu\"", done.TitleExpression);
                    Assert.Equal("\"proj_abc\"", done.ProjectIdExpression);
                    Assert.Contains(inner.CoreWebView2.ExecutedScripts, js => js.Contains("updateProjectStatesFromHost(") && js.Contains("\"status\":\"completed\""));
                    // An empty id with a known title still produces a third request, and the last
                    // project-state push reports state stop.
                    Send(inner, new { action = "project_error", title = "Proyek Sepatu", id = "" });
                    Assert.Equal(3, ProfileAgentRunner.TitleAgentRequests.Count);
                    Assert.Equal("\"Proyek Sepatu\"", ProfileAgentRunner.TitleAgentRequests.Last().TitleExpression);
                    Assert.Contains("\"state\":\"stop\"", inner.CoreWebView2.ExecutedScripts.Last(js => js.Contains("updateProjectStatesFromHost(")));

                    // Each toggle_mute target flips its own flag on the form; the first toggle
                    // from the default turns it on.
                    Send(inner, new { action = "toggle_mute", target = "prompts-json-optimasi" });
                    Assert.True(Ui.Get<bool>(form, "SilentTrimMode"));
                    Send(inner, new { action = "toggle_mute", target = "prompt-clean-title" });
                    Assert.True(Ui.Get<bool>(form, "SilentCleanTitleMode"));

                    // A message whose source is not the opened page, whether a remote URL or
                    // another local file, saves nothing.
                    inner.CoreWebView2.SimulateWebMessageJson("{\"action\":\"save\",\"title\":\"Dari luar\"}", "https://evil.example/x");
                    inner.CoreWebView2.SimulateWebMessageJson("{\"action\":\"save\",\"title\":\"Berkas lain\"}", "file:///tmp/lain.html");
                    Ui.PumpFor(100);
                    Assert.DoesNotContain(Studio.Saved().Prompts, p => p.Title == "Dari luar" || p.Title == "Berkas lain");
                }
            });
        }

        [Fact]
        public void ResellerRegistrationAndPayoutRequestsAreSavedOrRefusedAsTheRulesSay()
        {
            Ui.Run(() =>
            {
                // Sets the minimum withdrawal to 50000 so the refusal order below can be traced.
                MainForm form = Studio.Open(c => c.ResellerMinWithdraw = 50000, show: true);
                using (PageBesideExe page = new PageBesideExe("reseller-panel.html"))
                {
                    Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopReseller"));
                    WebView2 inner = Inner(form);
                    Assert.True(Ui.Pump(() => inner.CoreWebView2.Source.StartsWith(page.Uri)));
                    // Replies to payout and registration requests are read back as the last
                    // message the host posted to the page.
                    Func<string> lastResult = () => inner.CoreWebView2.PostedWebMessagesAsJson.LastOrDefault();

                    // A payout request before any reseller profile exists is refused with a prompt
                    // to activate one.
                    Send(inner, new { action = "request_reseller_payout", amount = 60000, method = "DANA", account_number = "0812" });
                    Assert.Contains("Aktifkan profil Reseller", lastResult());

                    // Registration saves one member with a referral code built from the name,
                    // keeps the payout account, copies the code into the config's ReferralCode and
                    // pushes reseller data to the page.
                    Send(inner, new { action = "register_reseller", name = "Budi Santoso", email = "budi.santoso@mail.example", payout = "BCA 123" });
                    ResellerMemberItem reseller = Studio.Saved().Resellers.Single();
                    Assert.StartsWith("BUDI-SANTOSO-", reseller.ReferralCode);
                    Assert.Equal("BCA 123", reseller.PayoutAccount);
                    Assert.Equal(reseller.ReferralCode, Studio.Saved().ReferralCode);
                    Assert.True(Ran(inner, "updateResellerFromHost("));

                    // Checks run in this order: 40000 is under the minimum, then an empty method
                    // is refused, then 60000 with no sales exceeds the balance.
                    Send(inner, new { action = "request_reseller_payout", amount = 40000, method = "DANA", account_number = "0812" });
                    // Only the "Rp 50" prefix is matched, leaving the thousands separator in the
                    // formatted minimum unchecked.
                    Assert.Contains("Minimal pencairan adalah Rp 50", lastResult());
                    Send(inner, new { action = "request_reseller_payout", amount = 60000, method = "", account_number = "0812" });
                    Assert.Contains("Metode (Bank / E-Wallet) dan nomor tujuan wajib diisi.", lastResult());
                    Send(inner, new { action = "request_reseller_payout", amount = 60000, method = "DANA", account_number = "0812" });
                    Assert.Contains("Saldo komisi Anda tidak mencukupi.", lastResult());

                    // Cfg(form) is the form's live config; adding a completed sale worth 100000
                    // commission raises the balance above 60000 without saving first.
                    AppConfig cfg = Studio.Cfg(form);
                    cfg.ResellerSales.Add(new ResellerSaleItem { ResellerCode = reseller.ReferralCode, CommissionAmount = 100000, Status = "Selesai" });
                    Send(inner, new { action = "request_reseller_payout", amount = 60000, method = "DANA", account_number = "0812" });
                    Assert.Contains("\"success\":true", lastResult());
                    // The accepted request is saved as a single payout of the requested amount
                    // with status Menunggu.
                    ResellerPayoutItem payout = Studio.Saved().ResellerPayouts.Single();
                    Assert.Equal(60000, payout.Amount);
                    Assert.Equal("Menunggu", payout.Status);
                }
            });
        }

        /// <summary>
        /// Writes a catalog in the backend's field shape to a temp directory, one item per list so
        /// each can be found by id after sync.
        /// </summary>
        private static string CatalogFile(string latestVersion, string downloadUrl = "")
        {
            string path = Path.Combine(TestEnv.TempDir(), "catalog.json");
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(new
            {
                BrandName = "Jarvis AI Studio",
                LatestDesktopVersion = latestVersion,
                DownloadFileUrl = downloadUrl,
                UpdateNotes = "Perbaikan drawer",
                AccessPlans = new[] { new { Id = "3m", Name = "3 Bulan", DurationDays = 90, Price = 150000.0 } },
                AppPlusTools = new[] { new { Id = "t_katalog", Title = "Alat Katalog", Url = "https://app.example/alat" } },
                Prompts = new[] { new { Id = "p_katalog", Title = "Prompt Katalog" } },
                Tutorials = new[] { new { Id = "tut_katalog", Title = "Tutorial Katalog" } },
                Avatars = new[] { new { Id = "av_katalog", Name = "Avatar Katalog" } },
                ShopModules = new[] { new { Id = "m_katalog", Title = "Modul Katalog" } }
            }));
            return path;
        }

        [Fact]
        public void CatalogSyncBringsTheBackendCatalogIntoTheConfigAndThePageAndSendsTheIdentity()
        {
            // The backend serves this catalog, and Apply(c, true) points the config at it before
            // the form opens.
            using (BackendServer backend = new BackendServer(CatalogFile("5.5.13")))
            {
                Ui.Run(() =>
                {
                    MainForm form = Studio.Open(c => backend.Apply(c, true), show: true);
                    using (PageBesideExe page = new PageBesideExe("prompt-library.html"))
                    {
                        Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopPrompt"));
                        // Opening the prompt page starts the sync; saved config is polled for up
                        // to 15 s until the catalog tool arrives.
                        Assert.True(Ui.Pump(() => Studio.Saved().AppPlusTools.Any(t => t.Id == "t_katalog"), 15000));
                        AppConfig saved = Studio.Saved();
                        Assert.Contains(saved.AccessPlans, p => p.Id == "3m");
                        Assert.Contains(saved.Prompts, p => p.Id == "p_katalog");
                        Assert.Contains(saved.Tutorials, t => t.Id == "tut_katalog");
                        Assert.Contains(saved.Avatars, a => a.Id == "av_katalog");
                        Assert.Contains(saved.ShopModules, m => m.Id == "m_katalog");
                        WebView2 inner = Inner(form);
                        Assert.True(Ui.Pump(() => inner.CoreWebView2.ExecutedScripts.Any(js => js.Contains("updateToolsFromHost(") && js.Contains("Alat Katalog"))));
                        // The page is given the identity as a single-quoted JS object holding
                        // email, backend API URL and role.
                        Assert.True(Ui.Pump(() => Ran(inner, "configureRemoteDesktop(")));
                        string identity = inner.CoreWebView2.ExecutedScripts.Last(js => js.Contains("configureRemoteDesktop("));
                        Assert.Contains("email: 'budi.santoso@mail.example'", identity);
                        Assert.Contains("apiUrl: '" + backend.ApiUrl + "'", identity);
                        Assert.Contains("role: 'vip'", identity);
                    }
                    // With this catalog version the update bar is either never created or stays
                    // hidden.
                    Assert.False(Ui.Get<Panel>(form, "_appUpdateBar") != null && Ui.Get<Panel>(form, "_appUpdateBar").Visible);
                });
            }
        }

        [Fact]
        public void ANewerVersionShowsTheUpdateBarWhichDownloadsOrIsDismissedForThatVersion()
        {
            // The setup server returns a four-byte body, and the catalog points its download URL
            // at it with a newer version.
            using (ImageServer setup = new ImageServer(new byte[] { 0x4D, 0x5A, 1, 2 }))
            using (BackendServer backend = new BackendServer(CatalogFile("v9.1.0", setup.Url)))
            {
                Ui.Run(() =>
                {
                    MainForm form = Studio.Open(c => backend.Apply(c, true), show: true);
                    Panel bar = null;
                    // The bar appears within 15 s and its label shows the catalog version and
                    // update notes.
                    Assert.True(Ui.Pump(() => (bar = Ui.Get<Panel>(form, "_appUpdateBar")) != null && bar.Visible, 15000));
                    Assert.Equal("🚀 Update Baru Tersedia (v9.1.0) — Perbaikan drawer", Ui.Get<Label>(form, "_appUpdateLabel").Text);

                    // A download that is no installer gives the button back for another try.
                    RoundedButton download = Ui.Get<RoundedButton>(form, "_btnAppUpdateDownload");
                    // Deleting any earlier download lets File.Exists below prove that this click
                    // wrote the file.
                    File.Delete(Path.Combine(Path.GetTempPath(), "Jarvis-AI-Studio-Setup.exe"));
                    Ui.Click(download);
                    // A body that is no installer still lands in the temp path at its full 4
                    // bytes, and the button comes back enabled with its original text.
                    Assert.True(Ui.Pump(() => download.Enabled && download.Text == "⬇ Download Setup .exe" && File.Exists(Path.Combine(Path.GetTempPath(), "Jarvis-AI-Studio-Setup.exe"))));
                    Assert.Equal(4, new FileInfo(Path.Combine(Path.GetTempPath(), "Jarvis-AI-Studio-Setup.exe")).Length);

                    // Dismissing with Nanti hides the bar, and switching pages and pumping 1.5 s
                    // does not bring it back for the same version.
                    Ui.Click(Studio.Button(bar, "Nanti"));
                    Assert.False(bar.Visible);
                    Ui.Click(Ui.Get<RoundedButton>(form, "_btnTopAppPlus"));
                    Ui.PumpFor(1500);
                    Assert.False(bar.Visible);
                });
            }
        }

        private static ToolStripMenuItem MenuItem(ContextMenuStrip menu, string text)
        {
            // First throws when no item has exactly this text, emoji prefix included.
            return menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        }

        [Fact]
        public void TikTokCardChangesHandleFollowsLiveStatusSimulatesLiveAndOpensTheProfile()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                WebView2 view = Studio.View(form, "flow_1");
                TikTokPromoCard card = Ui.Get<TikTokPromoCard>(form, "_tikTokCard");
                // The handle typed into the dialog has surrounding spaces and two leading @, and
                // it is stored and shown without them.
                using (Ui.OnDialogs(Ui.Fill("OK", " @@toko.baru ")))
                {
                    MenuItem(card.ContextMenuStrip, "✏️ Ganti Akun TikTok (@username)").PerformClick();
                }
                Assert.Equal("toko.baru", Studio.Saved().SocialHandle);
                Assert.Equal("toko.baru", card.HandleText);

                // The preview toggles IsLive on and starts the pulse timer; a live-check tick
                // during the preview leaves it live.
                MenuItem(card.ContextMenuStrip, "🟢 Simulasi Tampilan LIVE (Preview)").PerformClick();
                Assert.True(card.IsLive);
                Assert.True(Ui.Get<Timer>(form, "_tikTokPulseTimer").Enabled);
                Ui.Tick(Ui.Get<Timer>(form, "_tikTokLiveTimer"));
                Ui.PumpFor(300);
                Assert.True(card.IsLive);

                // A second click ends the preview; forcing IsLive and ticking then runs a real
                // check that ends not live with the checking flag cleared, waiting up to 15 s.
                MenuItem(card.ContextMenuStrip, "🟢 Simulasi Tampilan LIVE (Preview)").PerformClick();
                Assert.False(card.IsLive);
                card.IsLive = true;
                Ui.Tick(Ui.Get<Timer>(form, "_tikTokLiveTimer"));
                Assert.True(Ui.Pump(() => !card.IsLive && !Ui.Get<bool>(form, "_isCheckingTikTokLive"), 15000));
                // After the check the card shows the config's online count and the pulse timer has
                // stopped.
                Assert.Equal(Studio.Cfg(form).OnlineCount, card.OnlineCount);
                Assert.False(Ui.Get<Timer>(form, "_tikTokPulseTimer").Enabled);

                Ui.Click(card);
                // Clicking the card sends the flow view to the profile page of the saved handle.
                Assert.True(Ui.Pump(() => view.CoreWebView2.Source == "https://www.tiktok.com/@toko.baru"));
            });
        }

        [Fact]
        public void AccountDialogRefreshesTheBadgeAndLogoutLocksBehindTheGateThenCloses()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                Studio.View(form, "flow_1");
                Ui.PumpFor(400);
                // The licence dialog is filled and confirmed with its save button: the null keeps
                // one field as it is, then code and expiry text are entered.
                using (Ui.OnDialogs(Ui.Fill("Simpan & Aktifkan Lisensi", null, "jrv-lt-0001", "Sisa 7 Hari")))
                {
                    Ui.Click(Studio.Button(form, "Premium Aktif"));
                    Assert.Equal("Sisa 7 Hari", Ui.Get<Label>(form, "_lblUserExpiry").Text);
                }
                Assert.Equal("Sisa 7 Hari", Studio.Saved().ExpiryText);
                // The code is saved in upper case, whatever case was typed.
                Assert.Equal("JRV-LT-0001", Studio.Saved().LicenseCode);

                Panel userCard = Ui.Get<Panel>(form, "_userCard");
                // The user menu has no named field, so it is reached through reflection: the
                // card's private Events list gives its Click handler, and the menu is read from a
                // field on the handler's target.
                var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(userCard);
                Delegate onClick = events[typeof(Control).GetField("ClickEvent", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)];
                ContextMenuStrip userMenu = (ContextMenuStrip)onClick.Target.GetType().GetFields().First(f => f.FieldType == typeof(ContextMenuStrip)).GetValue(onClick.Target);
                // Yes answers the logout confirmation and any later form is closed; Texts[0] is
                // the confirmation and Texts[1] the login gate.
                using (DialogWatch watch = Ui.OnDialogs(Ui.Answer(DialogResult.Yes), f => f.Close()))
                {
                    MenuItem(userMenu, "Logout").PerformClick();
                    Assert.Contains("Logout dari lisensi", watch.Texts[0]);
                    Assert.Contains("Masuk Jarvis AI Studio", watch.Texts[1]);
                }
                // The window is disposed or hidden, and the saved config is logged out with the
                // verified email cleared and no valid session access.
                Assert.True(Ui.Pump(() => form.IsDisposed || !form.Visible));
                Assert.True(Studio.Saved().LoggedOut);
                Assert.Equal("", Studio.Saved().LicenseVerifiedEmail);
                Assert.False(ConfigStore.IsCurrentSessionAccessValid(Studio.Saved(), DateTime.UtcNow));
            });
        }

        [Fact]
        public void LicenceRecheckFromTheConfigWatcherAndTheExpiryTimerLocksTheWindowBehindTheGate()
        {
            Ui.Run(() =>
            {
                MainForm form = Studio.Open(show: true);
                Studio.View(form, "flow_1");
                Ui.PumpFor(400);
                AppConfig cfg = Studio.Saved();
                // Deactivating the first licence and saving it to disk triggers the config
                // watcher, which opens the gate within 10 s.
                cfg.MemberLicenses[0].Active = false;
                using (DialogWatch watch = Ui.OnDialogs(f => f.Close()))
                {
                    ConfigStore.Save(cfg);
                    Assert.True(Ui.Pump(() => watch.Texts.Count == 1, 10000));
                    Assert.Contains("Masuk Jarvis AI Studio", watch.Texts[0]);
                }
                Assert.True(Ui.Pump(() => form.IsDisposed || !form.Visible));
            });
            Ui.Run(() =>
            {
                // The second run gives the licence a three-second expiry, so the first expiry tick
                // leaves the window open.
                MainForm form = Studio.Open(c => { c.MemberLicenses[0].PlanId = "1w"; c.MemberLicenses[0].ExpiresAtUtc = DateTime.UtcNow.AddSeconds(3).ToString("yyyy-MM-ddTHH:mm:ssZ"); }, show: true);
                Studio.View(form, "flow_1");
                Ui.PumpFor(400);
                Ui.Tick(Ui.Get<Timer>(form, "_licenseExpiryTimer"));
                Assert.True(form.Visible);
                // After 3.5 s the licence has expired, and the next tick opens exactly one gate
                // dialog and closes the window.
                Ui.PumpFor(3500);
                using (DialogWatch watch = Ui.OnDialogs(f => f.Close()))
                {
                    Ui.Tick(Ui.Get<Timer>(form, "_licenseExpiryTimer"));
                    Assert.Single(watch.Texts);
                }
                Assert.True(Ui.Pump(() => form.IsDisposed || !form.Visible));
            });
        }
    }
}
