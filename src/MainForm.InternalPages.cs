/*
 * Switches the form into an internal-page mode, in which one shared internal WebView shows local
 * HTML pages, and handles editing and deleting workspace profiles and sites. The Open*InAppAsync
 * methods share one sequence. They hide the account strip and runner bar, show the sidebar and
 * hide the other WebViews, then wait for the internal WebView to be ready. They then navigate to
 * an HTML file next to the executable, or render an inline error page if it is missing, and
 * finally bring the WebView to the front. Removing a profile or site updates the config, saves it
 * and rebuilds the sidebar and account strip. If the removed item was active and no internal page
 * is showing, it then opens a replacement.
 */
using System;
using System.IO;
using System.Web;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// A null targetTutorialId is stored as an empty string, so no tutorialId parameter is
        /// added to the page address.
        /// </summary>
        public async System.Threading.Tasks.Task OpenKelasInAppAsync(string targetTutorialId)
        {
            _cfg = ConfigStore.Load();
            // The catalog sync is discarded, not awaited, so navigation goes ahead without waiting
            // for it to finish.
            _ = SyncCloudflareCatalogAsync(silent: true);
            _pendingTutorialId = targetTutorialId ?? "";
            SetActiveTopView("kelas");
            _showingInternalPage = true;
            _accountStripBar.Visible = false;
            _appPlusRunnerBar.Visible = false;
            _sidebarVisible = true;
            _sidebarContainer.Visible = true;
            // Other WebViews are hidden before the await, so if the internal WebView fails to
            // initialise the method returns with no page visible while the internal-page flags
            // stay set.
            HideAllWebViews();
            await EnsureInternalWebViewAsync();
            if (_internalWebView.CoreWebView2 == null) return;
            string uiPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "kelas.html"
            );
            if (System.IO.File.Exists(uiPath))
            {
                // tutQuery starts with "&" and depends on the "?v=1" placed before it to open the
                // query string.
                string tutQuery =
                    !string.IsNullOrEmpty(_pendingTutorialId)
                    ? "&tutorialId=" + System.Uri.EscapeDataString(_pendingTutorialId)
                    : "";
                string finalUri =
                    new System.Uri(uiPath).AbsoluteUri
                    + "?v=1"
                    + BuildApiQueryParams()
                    + tutQuery;
                _internalWebView.CoreWebView2.Navigate(finalUri);
            }
            else
            {
                // Missing file: an inline dark page is rendered instead, so the WebView still has
                // content to show.
                _internalWebView.CoreWebView2.NavigateToString(
                    "<html><body style='background:#0a0c13;color:#fff;font-family:Segoe UI;padding:40px;'><h2>Tutorial</h2><p>File kelas.html tidak ditemukan.</p></body></html>"
                );
            }
            // The overlay is hidden and the WebView raised only after navigation has started, on
            // both the file and the fallback path.
            _lblStatusOverlay.Visible = false;
            _internalWebView.Visible = true;
            _internalWebView.BringToFront();
        }

        /// <summary>
        /// Unlike the tutorial and prompt pages, this path starts no catalog sync and has no target
        /// id.
        /// </summary>
        public async System.Threading.Tasks.Task OpenResellerInAppAsync()
        {
            _cfg = ConfigStore.Load();
            SetActiveTopView("reseller");
            _showingInternalPage = true;
            _accountStripBar.Visible = false;
            _appPlusRunnerBar.Visible = false;
            _sidebarVisible = true;
            _sidebarContainer.Visible = true;
            HideAllWebViews();
            await EnsureInternalWebViewAsync();
            if (_internalWebView.CoreWebView2 == null) return;
            string uiPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "reseller-panel.html"
            );
            if (System.IO.File.Exists(uiPath))
            {
                var member = this.FindResellerForActiveMember();
                // The active member's own referral code is used if it is not blank. Otherwise a
                // code is generated from the configured name, email and reseller list.
                string referralCode = (member != null && !string.IsNullOrWhiteSpace(member.ReferralCode))
                    ? member.ReferralCode
                    : ConfigStore.GenerateReferralCodeFromName(_cfg.UserName, _cfg.UserEmail, _cfg.Resellers);
                // Here the escaped referral code is the first query parameter, and the API
                // parameters follow it.
                string finalUri =
                    new System.Uri(uiPath).AbsoluteUri
                    + "?code=" + System.Uri.EscapeDataString(referralCode)
                    + this.BuildApiQueryParams();
                _internalWebView.CoreWebView2.Navigate(finalUri);
            }
            else
            {
                _internalWebView.CoreWebView2.NavigateToString(
                    "<html><body style='background:#090d16;color:#fff;font-family:Segoe UI;padding:40px;'><h2>Panel Reseller</h2><p>File reseller-panel.html tidak ditemukan.</p></body></html>"
                );
            }
            _lblStatusOverlay.Visible = false;
            _internalWebView.Visible = true;
            _internalWebView.BringToFront();
        }

        public async System.Threading.Tasks.Task OpenPromptLibraryInAppAsync(string targetPromptId)
        {
            _cfg = ConfigStore.Load();
            _ = SyncCloudflareCatalogAsync(silent: true);
            _pendingPromptId = targetPromptId ?? "";
            SetActiveTopView("prompt");
            _showingInternalPage = true;
            _accountStripBar.Visible = false;
            _appPlusRunnerBar.Visible = false;
            _sidebarVisible = true;
            _sidebarContainer.Visible = true;
            HideAllWebViews();
            await EnsureInternalWebViewAsync();
            if (_internalWebView.CoreWebView2 == null) return;
            string uiPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "prompt-library.html"
            );
            if (System.IO.File.Exists(uiPath))
            {
                string email = System.Uri.EscapeDataString(_cfg.UserEmail ?? "");
                // "PREMIUM" is used only when PlanLabel is null. An empty label is passed through
                // as an empty value.
                string plan = System.Uri.EscapeDataString(_cfg.PlanLabel ?? "PREMIUM");
                // A null targetPromptId was stored as an empty string, so promptId is omitted in
                // that case.
                string promptQuery = !string.IsNullOrEmpty(_pendingPromptId)
                    ? "&promptId=" + System.Uri.EscapeDataString(_pendingPromptId)
                    : "";
                string finalUri =
                    new System.Uri(uiPath).AbsoluteUri
                    + "?email=" + email + "&plan=" + plan
                    + BuildApiQueryParams()
                    + promptQuery;
                _internalWebView.CoreWebView2.Navigate(finalUri);
            }
            else
            {
                _internalWebView.CoreWebView2.NavigateToString(
                    "<html><body style='background:#080c17;color:#fff;font-family:Segoe UI;padding:40px;'><h2>Prompt Library</h2><p>File prompt-library.html tidak ditemukan.</p></body></html>"
                );
            }
            _lblStatusOverlay.Visible = false;
            _internalWebView.Visible = true;
            _internalWebView.BringToFront();
        }

        public async Task OpenShopInAppAsync()
        {
            _cfg = ConfigStore.Load();
            SetActiveTopView("shop");
            _showingInternalPage = true;
            _accountStripBar.Visible = false;
            _appPlusRunnerBar.Visible = false;
            _sidebarVisible = true;
            _sidebarContainer.Visible = true;
            HideAllWebViews();
            await EnsureInternalWebViewAsync();
            if (_internalWebView.CoreWebView2 == null) return;

            string uiPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "shop.html"
            );
            // In the shop flow the sync starts only after the WebView is ready, while the tutorial
            // and prompt flows start it before the UI changes.
            _ = SyncCloudflareCatalogAsync(silent: true);
            if (System.IO.File.Exists(uiPath))
            {
                string email = System.Uri.EscapeDataString(_cfg.UserEmail ?? "");
                // When no WhatsApp number is configured, a fixed placeholder number is sent
                // instead.
                string wa = System.Uri.EscapeDataString(_cfg.WhatsAppNumber ?? "620000000000");
                string finalUri =
                    new System.Uri(uiPath).AbsoluteUri
                    + "?email=" + email + "&wa=" + wa
                    + BuildApiQueryParams();
                _internalWebView.CoreWebView2.Navigate(finalUri);
            }
            else
            {
                _internalWebView.CoreWebView2.NavigateToString(
                    "<html><body style='background:#0a0c13;color:#fff;font-family:Segoe UI;padding:40px;'><h2>Shop</h2><p>File shop.html tidak ditemukan.</p></body></html>"
                );
            }
            _lblStatusOverlay.Visible = false;
            _internalWebView.Visible = true;
            _internalWebView.BringToFront();
        }

        /// <summary>
        /// Unlike the other pages, this one neither reloads the config nor changes the active top
        /// view.
        /// </summary>
        public async Task OpenKnowledgeInAppAsync(string relativePath, string title)
        {
            _showingInternalPage = true;
            _accountStripBar.Visible = false;
            _appPlusRunnerBar.Visible = false;
            _sidebarVisible = true;
            _sidebarContainer.Visible = true;
            HideAllWebViews();
            await EnsureInternalWebViewAsync();
            if (_internalWebView.CoreWebView2 == null) return;

            // The root is the parent of the base directory. For example, C:\App\bin\ is trimmed to
            // C:\App\bin, giving C:\App.
            string uiRoot = System.IO.Directory.GetParent(
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\')
            ).FullName;
            // Forward slashes become backslashes, so "docs/a.html" under C:\App resolves to
            // C:\App\docs\a.html. relativePath must not be null.
            string uiPath = System.IO.Path.Combine(uiRoot, relativePath.Replace('/', '\\'));

            if (System.IO.File.Exists(uiPath))
            {
                _internalWebView.CoreWebView2.Navigate(new System.Uri(uiPath).AbsoluteUri);
            }
            else
            {
                // The fallback page shows the caller's title and the full path that was looked
                // for.
                _internalWebView.CoreWebView2.NavigateToString(
                    "<html><body style='background:#0a0b0f;color:#fff;font-family:Segoe UI;padding:40px;'><h2>" + title + "</h2><p>File tidak ditemukan: " + uiPath + "</p></body></html>"
                );
            }
            _lblStatusOverlay.Visible = false;
            _internalWebView.Visible = true;
            _internalWebView.BringToFront();
        }

        /// <summary>
        /// Deletion requested from the dialog removes the profile with no extra confirmation. OK
        /// copies four fields back and saves, and any other result changes nothing.
        /// </summary>
        private async Task OpenProfileOptionsAsync(WorkspaceSite site, ProfileItem prof)
        {
            using (var dlg = new EditProfileDialog(prof))
            {
                var res = dlg.ShowDialog(this);
                if (res == DialogResult.Abort && dlg.DeleteRequested)
                {
                    await RemoveProfileAsync(site, prof);
                }
                else if (res == DialogResult.OK)
                {
                    prof.Name = dlg.ProfileName;
                    prof.Email = dlg.ProfileEmail;
                    prof.TierBadge = dlg.TierBadge;
                    prof.QuotaBadge = dlg.QuotaBadge;
                    // The profile object belongs to _cfg, so saving the config persists the edited
                    // fields.
                    ConfigStore.Save(_cfg);
                    RebuildSidebarList();
                    RebuildAccountStrip();
                }
            }
        }

        private async Task ConfirmRemoveProfileAsync(WorkspaceSite site, ProfileItem prof)
        {
            var dr = MessageBox.Show(
                $"Hapus profil '{prof.Name}'?",
                "Jarvis AI Studio",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );
            if (dr == DialogResult.Yes)
            {
                await RemoveProfileAsync(site, prof);
            }
        }

        private async Task RemoveProfileAsync(WorkspaceSite site, ProfileItem prof)
        {
            // Whether the profile was active is captured before removal, because the id comparison
            // is needed after the profile is gone.
            bool wasActive = _activeProfileId == prof.Id;
            site.Profiles.Remove(prof);
            // The profile's WebView is disposed right after the profile leaves the site's list.
            DisposeProfileWebView(prof.Id);
            if (wasActive)
            {
                // Both the in-memory id and the saved config are cleared, so the removed profile
                // is not restored as active on the next load.
                _activeProfileId = "";
                _cfg.ActiveProfileId = "";
            }
            ConfigStore.Save(_cfg);
            RebuildSidebarList();
            RebuildAccountStrip();

            // A replacement is opened only for an active profile and only when no internal page is
            // showing. The site's first remaining profile is used, or the empty overlay is shown
            // if the site is current.
            if (wasActive && !_showingInternalPage)
            {
                if (site.Profiles.Count > 0)
                {
                    await OpenProfileAsync(site, site.Profiles[0]);
                }
                else if (_activeSiteId == site.Id)
                {
                    ShowEmptySiteOverlay(site);
                }
            }
        }

        /// <summary>
        /// Despite its name, this only confirms and deletes the site. The message also gives the
        /// number of accounts that will go with it.
        /// </summary>
        private async Task OpenSiteOptionsAsync(WorkspaceSite site)
        {
            string confirmMessage = site.Profiles.Count > 0
                ? $"Hapus site '{site.Name}' beserta {site.Profiles.Count} akun di dalamnya dari Workspace?"
                : $"Hapus site '{site.Name}' dari Workspace?";
            var dr = MessageBox.Show(confirmMessage, "Jarvis AI Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr != DialogResult.Yes) return;

            bool wasActive = _activeSiteId == site.Id;
            // The loop runs over a copy of the profile list. wasActive also becomes true when the
            // active profile was in this site, even if the site itself was not active.
            foreach (var p in new List<ProfileItem>(site.Profiles))
            {
                DisposeProfileWebView(p.Id);
                if (_activeProfileId == p.Id)
                {
                    _activeProfileId = "";
                    _cfg.ActiveProfileId = "";
                    wasActive = true;
                }
            }
            site.Profiles.Clear();
            // The site is removed from the config before a fallback is looked up.
            _cfg.Sites.Remove(site);

            var fallback = FindFallbackSite(site);
            if (_activeSiteId == site.Id || wasActive)
            {
                // When no fallback site exists, the active site id is set to "flow".
                _activeSiteId = fallback != null ? fallback.Id : "flow";
            }
            ConfigStore.Save(_cfg);
            RebuildSidebarList();
            RebuildAccountStrip();

            // If the fallback has profiles, its first profile is opened. An empty fallback shows
            // the overlay, and with no fallback all WebViews are hidden.
            if (wasActive && !_showingInternalPage)
            {
                if (fallback != null && fallback.Profiles.Count > 0)
                {
                    await OpenProfileAsync(fallback, fallback.Profiles[0]);
                }
                else if (fallback != null)
                {
                    ShowEmptySiteOverlay(fallback);
                }
                else
                {
                    HideAllWebViews();
                }
            }
        }
    }
}
