/*
 * Builds and runs the account strip above the embedded browser views. It has a right-hand group of
 * navigation buttons and a collapse toggle. When expanded, it also has a search box, an
 * add-account button and a scrolling row of account pills for the active site.
 * BuildAccountStripChrome creates the fixed controls, and RebuildAccountStrip refills the pills
 * from the active site's profiles, filtered by the search text. Both read shared form state
 * (_activeSiteId, _activeProfileId, _showingInternalPage, _accountStripCollapsed), and pill clicks
 * change that state and then rebuild. A second runner bar holds session and navigation controls
 * for flow sessions, while the remaining methods keep the user badge in step with the saved config
 * and hide the form behind a license login dialog on logout or when access is no longer valid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Must run before RebuildAccountStrip whenever the collapsed state changes, because only
        /// an expanded build creates a new _accountPillsFlow. RebuildAccountStrip returns early
        /// while collapsed, so the pill panel field is read only after an expanded build.
        /// </summary>
        private void BuildAccountStripChrome()
        {
            // Every child is recreated on each call, and fields such as _btnCollapseStrip are
            // reassigned each time. Controls.Clear does not dispose, so the old ones are disposed.
            foreach (Control old in new System.Collections.ArrayList(_accountStripBar.Controls)) old.Dispose();
            _accountStripBar.Controls.Clear();
            // Width follows the contents. Expanded, five 32px nav buttons sit at lefts 4, 38, 72,
            // 106 and 140, and the toggle sits at 176, so the group ends at 208 inside 216.
            // Collapsed, only the toggle at left 6 remains.
            var rightWrap = new Panel { Dock = DockStyle.Right, Width = _accountStripCollapsed ? 48 : 216, BackColor = Color.Transparent };

            if (!_accountStripCollapsed)
            {
                // The tooltip is created once and kept across rebuilds. Each new button registers
                // its tip on the same instance.
                if (_stripNavTip == null) _stripNavTip = new ToolTip();

                // Applies the shared nav-button style and places the button on the 34px grid at
                // y=12 inside rightWrap.
                Action<RoundedButton, string, int, string> addNavBtn = (b, text, left, tip) =>
                {
                    b.Text = text;
                    b.FillColor = Color.FromArgb(20, 24, 36);
                    b.HoverColor = Color.FromArgb(30, 36, 54);
                    b.BorderColor = Color.FromArgb(40, 48, 68);
                    b.ForeColor = UiTheme.TextMuted;
                    b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                    b.Location = new Point(left, 12);
                    b.Size = new Size(32, 34);
                    b.CornerRadius = 8;
                    _stripNavTip.SetToolTip(b, tip);
                    rightWrap.Controls.Add(b);
                };

                var btnBack = new RoundedButton();
                addNavBtn(btnBack, "←", 4, "Kembali ke halaman sebelumnya");
                btnBack.Click += (s, e) =>
                {
                    // Each nav handler looks up the view for _activeProfileId at click time, so it
                    // follows whichever profile is active rather than the one active when the
                    // strip was built. CoreWebView2 is null until the control has finished
                    // initialising, and the internal page has no browser history of its own, so
                    // both cases do nothing.
                    if (!_showingInternalPage && !string.IsNullOrEmpty(_activeProfileId) && _webViews.TryGetValue(_activeProfileId, out WebView2 wv) && wv != null && wv.CoreWebView2 != null && wv.CoreWebView2.CanGoBack)
                    {
                        wv.CoreWebView2.GoBack();
                    }
                };

                var btnRefresh = new RoundedButton();
                addNavBtn(btnRefresh, "↻", 38, "Muat ulang halaman (Refresh)");
                btnRefresh.Click += (s, e) =>
                {
                    // Same guard as the back button, but without the history check.
                    if (!_showingInternalPage && !string.IsNullOrEmpty(_activeProfileId) && _webViews.TryGetValue(_activeProfileId, out WebView2 wv) && wv != null && wv.CoreWebView2 != null)
                    {
                        wv.CoreWebView2.Reload();
                    }
                };

                var btnHome = new RoundedButton();
                addNavBtn(btnHome, "⌂", 72, "Kembali ke Halaman Utama Site ini");
                btnHome.Click += (s, e) =>
                {
                    var site = GetActiveSite();
                    var profile = !string.IsNullOrEmpty(_activeProfileId) ? FindProfileById(_activeProfileId) : null;
                    // Home URL priority is the profile's CustomUrl, then the active site's Url,
                    // then empty. For example, a profile with no CustomUrl on a site whose Url is
                    // set goes to that Url. With neither set, the empty string skips navigation
                    // below.
                    string homeUrl = (profile != null && !string.IsNullOrEmpty(profile.CustomUrl)) ? profile.CustomUrl : (site != null ? site.Url : "");
                    if (!_showingInternalPage && !string.IsNullOrEmpty(_activeProfileId) && _webViews.TryGetValue(_activeProfileId, out WebView2 wv) && wv != null && wv.CoreWebView2 != null)
                    {
                        if (!string.IsNullOrEmpty(homeUrl))
                        {
                            wv.CoreWebView2.Navigate(homeUrl);
                        }
                    }
                };

                var btnReset = new RoundedButton();
                addNavBtn(btnReset, "🧹", 106, "Reset Cache & Cookie profil ini");
                btnReset.Click += async (s, e) =>
                {
                    if (!_showingInternalPage && !string.IsNullOrEmpty(_activeProfileId) && _webViews.TryGetValue(_activeProfileId, out WebView2 wv) && wv != null && wv.CoreWebView2 != null)
                    {
                        try
                        {
                            // Clears all browsing data except downloads for this view's WebView2
                            // profile, then reloads so the page runs again without the cleared
                            // cookies and cache. Errors are swallowed because this is an async
                            // event handler, where an escaping exception would surface unhandled.
                            await wv.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.EverythingExceptDownloads);
                            wv.CoreWebView2.Reload();
                        }
                        catch { }
                    }
                };

                var btnOpenExt = new RoundedButton();
                addNavBtn(btnOpenExt, "🌐", 140, "Buka halaman ini di browser Chrome / Edge Windows");
                btnOpenExt.Click += (s, e) => OpenActiveWorkspaceInExternalBrowser();
            }

            // Collapse toggle button (tetap di kanan rapi)
            _btnCollapseStrip = new RoundedButton
            {
                Text = _accountStripCollapsed ? "⌃" : "⌄",
                FillColor = Color.FromArgb(20, 24, 36),
                HoverColor = Color.FromArgb(30, 36, 54),
                BorderColor = Color.FromArgb(40, 48, 68),
                ForeColor = UiTheme.TextMuted,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Location = new Point(_accountStripCollapsed ? 6 : 176, _accountStripCollapsed ? 4 : 12),
                Size = new Size(32, _accountStripCollapsed ? 22 : 34),
                CornerRadius = 8
            };
            // Flips the state and sets the bar height (30 collapsed, 58 expanded) before
            // rebuilding so the new layout uses the new height. The chrome is rebuilt first
            // because RebuildAccountStrip needs the _accountPillsFlow that an expanded build
            // creates. This rebuild also disposes the button whose click is being handled.
            _btnCollapseStrip.Click += (s, e) =>
            {
                _accountStripCollapsed = !_accountStripCollapsed;
                _accountStripBar.Height = _accountStripCollapsed ? 30 : 58;
                BuildAccountStripChrome(); // Rebuild the strip's chrome
                RebuildAccountStrip(); // Redraw pills
            };
            rightWrap.Controls.Add(_btnCollapseStrip);
            _accountStripBar.Controls.Add(rightWrap);

            // The collapsed label names the active site and its profile count. When no site
            // exists, it falls back to the word Workspace and a count of 0.
            if (_accountStripCollapsed)
            {
                var site = GetActiveSite();
                var collapsedLabel = new Label
                {
                    Text = "👤  Daftar Akun " + (site != null ? site.Name : "Workspace") + " (" + (site != null ? site.Profiles.Count : 0) + ") — klik panah kanan untuk menampilkan strip akun",
                    Font = new Font("Segoe UI", 7.8f, FontStyle.Regular),
                    ForeColor = UiTheme.TextMuted,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(14, 0, 0, 0),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                _accountStripBar.Controls.Add(collapsedLabel);
                // WinForms docks controls from the back of the z-order to the front. Bringing the
                // Fill label to the front makes it dock last, so it takes only the space left of
                // rightWrap.
                collapsedLabel.BringToFront();
            }
            else
            {
                // Width 278 holds the search box (x 12 to 188) and the add button (x 196 to 270).
                _acctLeftWrap = new Panel
                {
                    Dock = DockStyle.Left,
                    Width = 278,
                    BackColor = Color.Transparent,
                };
                _accountStripBar.Controls.Add(_acctLeftWrap);

                // Search box + [+ Akun] bergerak bersama area kiri.
                _acctSearchBox = new Panel
                {
                    Location = new Point(12, 11),
                    Size = new Size(176, 36),
                    BackColor = Color.FromArgb(22, 26, 38),
                };
                // Draws the rounded background, the border and the magnifier icon in the x 8 to 28
                // band. The text box is inset at x=30 so it starts to the right of the icon.
                _acctSearchBox.Paint += (s, e) =>
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var path = UiTheme.CreateRoundRect(new Rectangle(0, 0, _acctSearchBox.Width - 1, _acctSearchBox.Height - 1), 9))
                    {
                        using (var b = new SolidBrush(Color.FromArgb(22, 26, 38))) e.Graphics.FillPath(b, path);
                        using (var p = new Pen(Color.FromArgb(40, 48, 68), 1)) e.Graphics.DrawPath(p, path);
                    }
                    using (var font = new Font("Segoe UI", 8.5f)) TextRenderer.DrawText(e.Graphics, "🔍", font, new Rectangle(8, 0, 20, _acctSearchBox.Height), UiTheme.TextDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };
                _acctLeftWrap.Controls.Add(_acctSearchBox);

                // _accountSearchQuery outlives rebuilds, so the new box is seeded from it. An
                // empty query shows the dim placeholder "Cari akun..." instead.
                _txtSearchAccount = new TextBox
                {
                    Location = new Point(30, 9),
                    Size = new Size(138, 20),
                    BackColor = Color.FromArgb(22, 26, 38),
                    ForeColor = string.IsNullOrEmpty(_accountSearchQuery) ? UiTheme.TextDim : Color.White,
                    BorderStyle = BorderStyle.None,
                    Font = new Font("Segoe UI", 8.5f),
                    Text = string.IsNullOrEmpty(_accountSearchQuery) ? "Cari akun..." : _accountSearchQuery
                };
                // Removes the placeholder on focus. Setting Text to empty fires TextChanged, which
                // yields an empty query.
                _txtSearchAccount.GotFocus += (s, e) =>
                {
                    if (_txtSearchAccount.Text == "Cari akun...")
                    {
                        _txtSearchAccount.Text = "";
                        _txtSearchAccount.ForeColor = Color.White;
                    }
                };
                // Restores the placeholder when the box loses focus while blank or whitespace
                // only. The resulting TextChanged maps the placeholder back to an empty query.
                _txtSearchAccount.LostFocus += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(_txtSearchAccount.Text))
                    {
                        _txtSearchAccount.Text = "Cari akun...";
                        _txtSearchAccount.ForeColor = UiTheme.TextDim;
                    }
                };
                // Runs on every keystroke and refills the pills. The exact placeholder text counts
                // as an empty query, and anything else is trimmed. For example, " ana " becomes
                // "ana".
                _txtSearchAccount.TextChanged += (s, e) =>
                {
                    string q = _txtSearchAccount.Text;
                    _accountSearchQuery = (q == "Cari akun...") ? "" : q.Trim();
                    RebuildAccountStrip();
                };
                _acctSearchBox.Controls.Add(_txtSearchAccount);

                // Add account button (+ Akun)
                _btnAddAkun = new RoundedButton
                {
                    Text = "+ Akun",
                    FillColor = Color.FromArgb(26, 31, 46),
                    HoverColor = Color.FromArgb(38, 46, 68),
                    BorderColor = Color.FromArgb(46, 55, 80),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
                    Location = new Point(196, 11),
                    Size = new Size(74, 36),
                    CornerRadius = 9
                };
                // Uses the site that is active at click time. With no sites configured,
                // GetActiveSite returns null and the click does nothing.
                _btnAddAkun.Click += async (s, e) =>
                {
                    var site = GetActiveSite();
                    if (site != null)
                    {
                        await PromptAddProfileForSiteAsync(site);
                    }
                };
                _acctLeftWrap.Controls.Add(_btnAddAkun);

                // Horizontal scroll list of profile pill buttons
                _accountPillsFlow = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    AutoScroll = true,
                    Padding = new Padding(4, 7, 4, 0),
                    BackColor = Color.Transparent
                };
                // WrapContents false together with AutoScroll gives a single row of pills that
                // scrolls horizontally instead of wrapping.
                _accountStripBar.Controls.Add(_accountPillsFlow);

                // The order matters for docking: rightWrap, then the left wrap, then the Fill
                // panel last. This way the pill row only takes the middle space between the two
                // side panels.
                rightWrap.BringToFront();
                _acctLeftWrap.BringToFront();
                _accountPillsFlow.BringToFront();

                ApplyResponsiveChromeLayout();
            }
        }

        /// <summary>
        /// Scans for _activeSiteId. An unknown id falls back to the first site, and an empty site
        /// list returns null, so callers must handle null. For example, with Sites [a, b] and id
        /// "c", site a is returned.
        /// </summary>
        private WorkspaceSite GetActiveSite()
        {
            foreach (var s in _cfg.Sites) if (s.Id == _activeSiteId) return s;
            return _cfg.Sites.Count > 0 ? _cfg.Sites[0] : null;
        }

        /// <summary>
        /// Does nothing while collapsed or before an expanded build has created the pill panel.
        /// SuspendLayout and ResumeLayout batch the layout passes while the old pills are disposed
        /// and new ones are added.
        /// </summary>
        private void RebuildAccountStrip()
        {
            if (_accountStripCollapsed || _accountPillsFlow == null) return;
            _accountPillsFlow.SuspendLayout();
            foreach (Control old in new System.Collections.ArrayList(_accountPillsFlow.Controls)) old.Dispose();
            _accountPillsFlow.Controls.Clear();

            var site = GetActiveSite();
            if (site != null)
            {
                // Filtering is a case-insensitive substring test on name or email, with null
                // fields treated as empty. For example, query "Ana" lowers to "ana" and matches a
                // profile named "Diana" or an email containing "ana".
                string q = (_accountSearchQuery ?? "").ToLowerInvariant();
                int shown = 0;

                foreach (var profile in site.Profiles)
                {
                    if (!string.IsNullOrEmpty(q))
                    {
                        bool nameMatch = (profile.Name ?? "").ToLowerInvariant().Contains(q);
                        bool emailMatch = (profile.Email ?? "").ToLowerInvariant().Contains(q);
                        if (!nameMatch && !emailMatch) continue;
                    }

                    var currentSite = site;
                    var currentProfile = profile;
                    
                    // A pill is marked active only for the active profile and only while the
                    // internal page is not showing.
                    bool isAct = (profile.Id == _activeProfileId && !_showingInternalPage);
                    var pill = new HorizontalAccountPill
                    {
                        ProfileName = profile.Name,
                        ProfileEmail = profile.Email,
                        TierBadge = profile.TierBadge,
                        QuotaBadge = profile.QuotaBadge,
                        IsActive = isAct
                    };

                    // The state is set before RebuildAccountStrip, which reads _activeProfileId
                    // and _showingInternalPage to choose the active pill. The rebuild also removes
                    // and disposes this clicked pill.
                    pill.PillClicked += async (s, e) =>
                    {
                        _showingInternalPage = false;
                        _activeSiteId = currentSite.Id;
                        _activeProfileId = currentProfile.Id;
                        _lblSite.Text = currentSite.Name + "  ·  " + currentProfile.Name;
                        // The site id "flow" is compared case-insensitively here. Such sites show
                        // the runner bar, using this profile's full URL as the initial URL and its
                        // Id as the session. Any other site hides the bar.
                        if (string.Equals(currentSite.Id, "flow", StringComparison.OrdinalIgnoreCase))
                        {
                            RefreshAppPlusRunnerBar("Flow Suite", currentProfile.GetFullUrl(currentSite), currentProfile.Id);
                        }
                        else
                        {
                            _appPlusRunnerBar.Visible = false;
                        }
                        RebuildAccountStrip();
                        UpdateUserBadgeFromConfig();

                        // Web and app embed modes with an existing WebView2 are brought
                        // forward. An account that has no view yet is opened.
                        if ((currentSite.EmbedMode == "web" || currentSite.EmbedMode == "app") && _webViews.TryGetValue(currentProfile.Id, out WebView2 wv) && wv != null)
                        {
                            HideAllWebViews(); wv.Visible = true; wv.BringToFront();
                        }
                        else if (!_webViews.ContainsKey(currentProfile.Id))
                        {
                            // Reached only when no view exists for this profile. An existing view
                            // on a site whose embed mode is neither web nor app takes neither
                            // branch and is left as it is.
                            await OpenProfileAsync(currentSite, currentProfile);
                        }
                    };

                    pill.EditClicked += (s, e) =>
                    {
                        // The callback refills the strip after the dialog so edited names, emails
                        // and badges show on the pills.
                        EditWorkspaceDialog.ShowForProfile(this, _cfg, currentSite, currentProfile, () =>
                        {
                            RebuildAccountStrip();
                        });
                    };

                    pill.DeleteClicked += async (s, e) =>
                    {
                        if (MessageBox.Show(this, "Hapus akun '" + currentProfile.Name + "' beserta history sesinya?", "Konfirmasi Hapus Akun", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            try
                            {
                                // The WebView2 user-data folder is named by the profile Id, which
                                // is why a new profile's Id below is built to be distinct. Delete
                                // failures are ignored, and the profile is still removed.
                                string userDir = Path.Combine(ConfigStore.ProfilesRootDir, currentProfile.Id);
                                if (Directory.Exists(userDir)) Directory.Delete(userDir, true);
                            }
                            catch { }

                            // Runs after the folder removal whether or not that deletion
                            // succeeded.
                            await RemoveProfileAsync(currentSite, currentProfile);
                        }
                    };

                    _accountPillsFlow.Controls.Add(pill);
                    shown++;
                }

                // Shows an empty-state label in place of pills. Without a query it says the site
                // has no accounts, and with a query it says the searched account was not found.
                if (shown == 0)
                {
                    var lblEmpty = new Label
                    {
                        Text = string.IsNullOrEmpty(q) ? "Belum ada akun di " + site.Name + ". Klik '+ Akun' untuk menambahkan." : "Akun '" + _accountSearchQuery + "' tidak ditemukan.",
                        ForeColor = UiTheme.TextDim,
                        Font = new Font("Segoe UI", 8.2f, FontStyle.Italic),
                        AutoSize = true,
                        Padding = new Padding(8, 12, 0, 0)
                    };
                    _accountPillsFlow.Controls.Add(lblEmpty);
                }
            }

            _accountPillsFlow.ResumeLayout();
        }

        /// <summary>
        /// The dialog hands the entered name and email back through the callback, and they are used
        /// only when it returns OK.
        /// </summary>
        private async System.Threading.Tasks.Task PromptAddProfileForSiteAsync(WorkspaceSite site)
        {
            string name = null;
            string email = "";
            DialogResult addResult = EditWorkspaceDialog.ShowForNewProfile(
                this,
                _cfg,
                site,
                (profileName, profileEmail) =>
                {
                    name = profileName;
                    email = profileEmail;
                });
            if (addResult != DialogResult.OK) return;
            // An empty name stops here with a warning. A whitespace-only name passes and receives
            // a generated name further down.
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(this, "Masukkan nama akun!", "Input Kosong", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Internal and app embed modes store a start URL in CustomUrl for the new profile. Web
            // mode does not get the trailing-slash handling.
            bool isAppMode = (site.EmbedMode == "internal" || site.EmbedMode == "app");
            bool reachedLimit = false;
            // Internal sites use their own MaxProfiles. Other sites use TrialMaxAccounts in trial
            // mode, or otherwise ConfigStore.GetVisualMaxAccounts. A limit of zero or less means
            // no limit. For example, a limit of 3 with 3 profiles is reached, while 2 profiles may
            // add one more.
            if (site.EmbedMode == "internal")
            {
                if (site.MaxProfiles > 0)
                {
                    if (site.Profiles.Count >= site.MaxProfiles)
                    {
                        reachedLimit = true;
                    }
                }
            }
            else
            {
                int maxAccounts = _cfg.TrialMode ? _cfg.TrialMaxAccounts : ConfigStore.GetVisualMaxAccounts(_cfg, site);
                if (maxAccounts > 0)
                {
                    if (site.Profiles.Count >= maxAccounts)
                    {
                        reachedLimit = true;
                    }
                }
            }

            if (reachedLimit)
            {
                // Recomputes the same limit for the message and words it as accounts in trial mode
                // and sub-accounts otherwise.
                string limitMsg = site.EmbedMode == "internal"
                    ? "Anda sudah mencapai batas maksimal akun untuk '" + site.Name + "' pada paket looker trial saat ini. Klik Tambah Fitur, Aktivasi Lisensi, atau Beli Akun untuk menambah kuota akun."
                    : "Anda sudah mencapai batas maksimal " + (_cfg.TrialMode ? _cfg.TrialMaxAccounts : ConfigStore.GetVisualMaxAccounts(_cfg, site)) +
                      (_cfg.TrialMode ? " akun" : " sub-akun") +
                      " untuk '" + site.Name + "'. Upgrade paket untuk menambah kapasitas akun!";
                MessageBox.Show(
                    this,
                    limitMsg,
                    "Batas Akun Tercapai",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string newProfName = name;
            // Whitespace-only names become the site name plus the next ordinal. For example, site
            // "Alpha" with 2 profiles gives "Alpha 3".
            if (string.IsNullOrWhiteSpace(newProfName)) newProfName = site.Name + " " + (site.Profiles.Count + 1);
            var newProf = new ProfileItem
            {
                Id = site.Id + "_user_" + DateTime.Now.Ticks.ToString(),
                Name = newProfName,
                Email = email,
                CustomUrl = (isAppMode && site.Id == "flow" ? AppPaths.FlowLabsFlowToolUrl : (isAppMode ? site.Url + (site.Url.EndsWith("/") ? "" : "/") : site.Url))
            };
            
            // The new Id is the site id, "_user_" and the current tick count, which also names the
            // profile's user-data folder. CustomUrl is AppPaths.FlowLabsFlowToolUrl for an
            // app-mode "flow" site, the site Url with a guaranteed trailing slash for other app
            // modes, and the plain site Url otherwise. The config is saved before the strip is
            // refilled.
            site.Profiles.Add(newProf);
            ConfigStore.Save(_cfg);

            RebuildAccountStrip();
        }
        
        // ===== APP+ PAKET BAR =====

        private void BuildAppPlusRunnerBar()
        {
            // Fixed left-to-right layout: App+ at x 10, reload at 94, home at 194, the label at
            // 316, the session list at 390 and the info text at 618.
            _appPlusRunnerBar.Controls.Clear();
            _btnAppPlusRunnerBack = new RoundedButton
            {
                Text = "App+",
                FillColor = Color.FromArgb(26, 31, 44),
                HoverColor = Color.FromArgb(38, 46, 66),
                BorderColor = Color.FromArgb(44, 52, 74),
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(10, 9),
                Size = new Size(76, 32),
                CornerRadius = 8
            };
            // The target is chosen from the current session id. "flow_kie" (case-insensitive) goes
            // to the kie site and its profile "flow_kie_1", and anything else goes to the flow
            // site and profile "flow_1". If either the site or the profile is missing, the click
            // does nothing.
            _btnAppPlusRunnerBack.Click += async (s, e) =>
            {
                WorkspaceSite site;
                ProfileItem targetProf;
                bool isKie = string.Equals(_activeAppPlusSessionId, "flow_kie", StringComparison.OrdinalIgnoreCase);
                if (isKie)
                {
                    site = CodeGenerWorkspace.FindKieSite(_cfg);
                    targetProf = site != null ? site.Profiles.Find(p => p.Id == "flow_kie_1") : null;
                }
                else
                {
                    site = AppPlusToolInjector.FindFlowSite(_cfg);
                    targetProf = site != null ? site.Profiles.Find(p => p.Id == "flow_1") : null;
                }
                if (site == null || targetProf == null) return;
                _activeSiteId = site.Id;
                _activeProfileId = targetProf.Id;
                _showingInternalPage = false;
                _lblSite.Text = site.Name + "  ·  " + targetProf.Name;
                // This call overwrites _activeAppPlusSessionId with targetProf.Id, so the title
                // and the script below read the session test kept in isKie.
                RefreshAppPlusRunnerBar(
                    isKie ? CodeGenerWorkspace.WorkspaceTitle : "Flow Suite",
                    targetProf.GetFullUrl(site),
                    targetProf.Id);
                // Loads the profile's content first, so the view looked up next may be the one
                // this call opened.
                await LoadContentAndNavigateAsync(site, targetProf);
                if (_webViews.TryGetValue(targetProf.Id, out WebView2 wv) && wv != null && wv.CoreWebView2 != null)
                {
                    // Waits a fixed 500 ms before running the injection script. Page readiness is
                    // not checked beyond CoreWebView2 being non-null.
                    await System.Threading.Tasks.Task.Delay(500);
                    string injectJs = isKie
                        ? CodeGenerWorkspace.BuildInjectJs()
                        : AppPlusToolInjector.BuildInjectJs(this._cfg);
                    await wv.CoreWebView2.ExecuteScriptAsync(injectJs);
                }
            };
            _appPlusRunnerBar.Controls.Add(_btnAppPlusRunnerBack);

            var btnReload = new RoundedButton
            {
                Text = "Muat ulang",
                FillColor = Color.FromArgb(26, 31, 44),
                HoverColor = Color.FromArgb(38, 46, 66),
                BorderColor = Color.FromArgb(44, 52, 74),
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(94, 9),
                Size = new Size(92, 32),
                CornerRadius = 8
            };
            btnReload.Click += (s, e) =>
            {
                // Reload and home both act on GetCurrentWebView rather than on a captured view.
                // Home uses the initial URL most recently stored by RefreshAppPlusRunnerBar.
                var wv = GetCurrentWebView();
                if (wv?.CoreWebView2 != null) wv.CoreWebView2.Reload();
            };
            _appPlusRunnerBar.Controls.Add(btnReload);

            var btnHome = new RoundedButton
            {
                Text = "Buka URL awal",
                FillColor = Color.FromArgb(26, 31, 44),
                HoverColor = Color.FromArgb(38, 46, 66),
                BorderColor = Color.FromArgb(44, 52, 74),
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(194, 9),
                Size = new Size(112, 32),
                CornerRadius = 8
            };
            btnHome.Click += (s, e) =>
            {
                var wv = GetCurrentWebView();
                if (wv?.CoreWebView2 != null && !string.IsNullOrEmpty(_activeAppPlusInitialUrl))
                {
                    wv.CoreWebView2.Navigate(_activeAppPlusInitialUrl);
                }
            };
            _appPlusRunnerBar.Controls.Add(btnHome);

            var lblSess = new Label
            {
                Text = "Sesi Google",
                Font = new Font("Segoe UI", 8.2f, FontStyle.Regular),
                ForeColor = UiTheme.TextMuted,
                Location = new Point(316, 16),
                AutoSize = true
            };
            _appPlusRunnerBar.Controls.Add(lblSess);

            _cmbAppPlusSession = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(20, 26, 42),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
                Location = new Point(390, 12),
                Size = new Size(216, 26)
            };
            // RefreshAppPlusRunnerBar sets _updatingAppSessionCombo while it refills this list and
            // sets its selection.
            _cmbAppPlusSession.SelectedIndexChanged += CmbAppPlusSession_SelectedIndexChanged;
            _appPlusRunnerBar.Controls.Add(_cmbAppPlusSession);

            _lblAppPlusInfo = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240),
                Location = new Point(618, 16),
                Size = new Size(400, 20),
                AutoEllipsis = true
            };
            _appPlusRunnerBar.Controls.Add(_lblAppPlusInfo);
        }

        /// <summary>
        /// Stores the title, the initial URL and the session id, with an empty id defaulting to
        /// "flow_1". It then lists every profile of sites whose id is exactly "flow", labelled by
        /// email or else by name. For example, with profiles flow_1 and flow_2 (named "B", no
        /// email) and session flow_2, index 1 is selected and the info reads "Flow Suite · B". An
        /// unmatched session selects index 0 but keeps the fixed default label in the info text.
        /// </summary>
        private void RefreshAppPlusRunnerBar(string title, string initialUrl, string sessionId)
        {
            _activeAppPlusTitle = title;
            _activeAppPlusInitialUrl = initialUrl;
            _activeAppPlusSessionId = string.IsNullOrEmpty(sessionId) ? "flow_1" : sessionId;

            // The flag stays raised from before Items.Clear until after SelectedIndex is set,
            // covering the selection changes that repopulation causes.
            _updatingAppSessionCombo = true;
            _cmbAppPlusSession.Items.Clear();
            string accountLabel = "Google (Flow) 1";
            int selIdx = 0;
            int i = 0;

            foreach (var site in _cfg.Sites)
            {
                if (site.Id == "flow")
                {
                    foreach (var p in site.Profiles)
                    {
                        string label = !string.IsNullOrEmpty(p.Email) ? p.Email : p.Name;
                        _cmbAppPlusSession.Items.Add(new SessionDropdownItem { Id = p.Id, Label = label });
                        if (p.Id == _activeAppPlusSessionId)
                        {
                            selIdx = i;
                            accountLabel = label;
                        }
                        i++;
                    }
                }
            }

            // An empty list gets one default "flow_1" entry, so SelectedIndex 0 below always has
            // an item.
            if (_cmbAppPlusSession.Items.Count == 0)
            {
                _cmbAppPlusSession.Items.Add(new SessionDropdownItem { Id = "flow_1", Label = "Google (Flow) 1" });
            }

            _cmbAppPlusSession.SelectedIndex = selIdx;
            _updatingAppSessionCombo = false;

            _lblAppPlusInfo.Text = title + " · " + accountLabel;
            _appPlusRunnerBar.Visible = true;
        }

        // ===== ALERT USER AKUN =====
        private void OpenAccountDialog()
        {
            // On OK, the badge labels are copied straight from the config fields, without the
            // access evaluation that UpdateUserBadgeFromConfig performs.
            using (var f = new ActivationDialog(_cfg))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    _lblUserEmail.Text = _cfg.UserEmail;
                    _lblUserPlan.Text = _cfg.PlanLabel;
                    _lblUserExpiry.Text = _cfg.ExpiryText;
                }
            }
        }

        private void ConfirmAndLogout()
        {
            DialogResult r = MessageBox.Show(
                this,
                "Logout dari lisensi pada aplikasi ini?\n\n" +
                "Email dan kode lisensi terakhir tetap ditampilkan di halaman masuk. " +
                "Profil akun/browser tidak dihapus dan lisensi tetap terikat pada perangkat ini.",
                "Konfirmasi Logout",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            // The logged-out state is saved before the form hides, so it persists even if the app
            // ends while the login dialog is open.
            _cfg.LoggedOut = true;
            _cfg.LicenseVerifiedEmail = "";
            ConfigStore.Save(_cfg);

            // While _showingLockGate is true, CheckLiveAccessValidity returns at once, so a second
            // login dialog cannot open over this one. The finally block clears the flag on every
            // exit path.
            _showingLockGate = true;
            Hide();
            try
            {
                using (var dlg = new LicenseLoginForm(_cfg))
                {
                    // Shown without an owner because this form is hidden. On OK, the config is
                    // reloaded from disk to pick up what the dialog saved and pushed to the
                    // internal pages. Cancelling closes the main form.
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _cfg = ConfigStore.Load();
                        UpdateUserBadgeFromConfig();
                        PushAppPlusToolsToInternalWeb();
                        PushShopModulesToInternalWeb();
                        PushResellerDataToInternalWeb();
                        Show();
                        Activate();
                    }
                    else
                    {
                        Close();
                    }
                }
            }
            finally
            {
                _showingLockGate = false;
            }
        }

        /// <summary>
        /// The labels are null-checked because this can run before they are created. Verified users
        /// get "PAKET &lt;plan&gt;" in upper case and an expiry shown green when the plan id is
        /// "lt" or more than 7 days remain, otherwise amber. For example, 7 days gives amber and 8
        /// gives green.
        /// </summary>
        private void UpdateUserBadgeFromConfig()
        {
            if (_cfg == null) return;
            var check = ConfigStore.EvaluateLocalMemberAccess(_cfg, _cfg.UserEmail, "", DateTime.UtcNow);
            if (_lblUserEmail != null) _lblUserEmail.Text = _cfg.UserEmail ?? "";
            if (check.Verified)
            {
                if (_lblUserPlan != null) _lblUserPlan.Text = ("PAKET " + check.PlanName).ToUpperInvariant();
                if (_lblUserExpiry != null)
                {
                    _lblUserExpiry.Text = check.ExpiryDisplay;
                    _lblUserExpiry.ForeColor = (check.PlanId == "lt" || check.DaysLeft > 7) ? Color.FromArgb(52, 211, 153) : Color.FromArgb(251, 191, 36);
                }
            }
            else
            {
                // When not verified, the plan falls back to "AKSES" and the expiry turns red. Its
                // text is the config's ExpiryText (or "Nonaktif") when days remain or no display
                // value exists, and otherwise the computed expiry display.
                if (_lblUserPlan != null) _lblUserPlan.Text = _cfg.PlanLabel ?? "AKSES";
                if (_lblUserExpiry != null)
                {
                    _lblUserExpiry.Text = check.DaysLeft > 0 || string.IsNullOrEmpty(check.ExpiryDisplay) ? _cfg.ExpiryText ?? "Nonaktif" : check.ExpiryDisplay;
                    _lblUserExpiry.ForeColor = Color.FromArgb(248, 113, 113);
                }
            }
        }

        private void CheckLiveAccessValidity()
        {
            // Skipped while a lock dialog is already up or the form is disposed or hidden. Each
            // call reloads the config from disk and returns early while the current session is
            // still valid.
            if (_showingLockGate || IsDisposed || !Visible) return;
            try
            {
                _cfg = ConfigStore.Load();
                UpdateUserBadgeFromConfig();
                if (ConfigStore.IsCurrentSessionAccessValid(_cfg, DateTime.UtcNow)) return;
                _showingLockGate = true;

                AccessCheckResult check = ConfigStore.EvaluateLocalMemberAccess(_cfg, _cfg.UserEmail, "", DateTime.UtcNow);
                Hide();
                // The evaluation result is passed to the login form only when it is not verified.
                // Accepting restores the form after reloading and pushing the config, and
                // declining closes it. Any exception is swallowed, and the finally block clears
                // _showingLockGate.
                using (var locker = new LicenseLoginForm(_cfg, check.Verified ? null : check))
                {
                    if (locker.ShowDialog() == DialogResult.OK)
                    {
                        _cfg = ConfigStore.Load();
                        UpdateUserBadgeFromConfig();
                        PushAppPlusToolsToInternalWeb();
                        PushShopModulesToInternalWeb();
                        PushResellerDataToInternalWeb();
                        Show();
                        Activate();
                    }
                    else
                    {
                        Close();
                    }
                }
            }
            catch { }
            finally
            {
                _showingLockGate = false;
            }
        }

        // ===== HELPERS =====
        private RoundedButton CreateTopNavBtn(string text, Color fill, Color hover, int width)
        {
            // Fills darker than R 35, G 35 and B 50 get a visible border so they stand out from
            // the dark bar, and others get none. For example, (20, 24, 36) gets the border, while
            // (59, 130, 246) does not.
            bool autoBorder = fill.R < 35 && fill.G < 35 && fill.B < 50;
            return new RoundedButton
            {
                Text = text,
                FillColor = fill,
                HoverColor = hover,
                BorderColor = autoBorder ? Color.FromArgb(42, 48, 66) : Color.Transparent,
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Size = new Size(width, 32),
                CornerRadius = 9,
                Margin = new Padding(0, 0, 7, 0)
            };
        }
    }
}
