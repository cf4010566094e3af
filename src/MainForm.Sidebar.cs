/*
 * Lays out the main window's chrome for the current width, builds the sidebar's site and profile
 * list, and runs the flows that open profiles and show notice bars above the browser viewport.
 * ApplyResponsiveChromeLayout is the single width-driven pass: it collapses or restores the
 * sidebar around a 960 pixel breakpoint, then sizes the user pill, top nav buttons, account strip
 * and right drawer by the center column's width. RebuildSidebarList throws away and recreates
 * every sidebar control from _cfg.Sites and the expanded flags, so any change to sites, profiles
 * or the active ids only shows after a rebuild. OpenInitialWorkspaceAsync and OpenProfileAsync
 * both load through LoadContentAndNavigateAsync. Both then re-detect the active account from the
 * page and rebuild the lists and layout in the same order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        private void ApplyResponsiveChromeLayout()
        {
            // This is a reentrancy guard: a call made while a pass is running returns at once, and
            // the finally always clears the flag, including on the early return below.
            if (_isAutoAdjustingChrome || IsDisposed) return;
            _isAutoAdjustingChrome = true;
            try
            {
                int formW = ClientSize.Width;
                // A zero or negative width skips all the work.
                if (formW <= 0) return;

                if (!_showingInternalPage && _sidebarContainer != null)
                {
                    // Below 960 pixels an open sidebar is auto-collapsed, unless the user opened
                    // it by hand in compact mode. At 960 or wider the manual flag is cleared and
                    // only an auto-collapsed sidebar comes back, so a sidebar closed by hand stays
                    // closed.
                    if (formW < 960)
                    {
                        if (_sidebarVisible && !_manualSidebarInCompact)
                        {
                            _sidebarVisible = false;
                            _sidebarContainer.Visible = false;
                            _autoSidebarCollapsed = true;
                        }
                    }
                    else
                    {
                        _manualSidebarInCompact = false;
                        if (_autoSidebarCollapsed)
                        {
                            _sidebarVisible = true;
                            _sidebarContainer.Visible = true;
                            _autoSidebarCollapsed = false;
                        }
                    }
                }

                // Center width comes from the real column once it has a width. Otherwise it is
                // estimated as form width minus the visible sidebar, never below 360; e.g. a 900
                // wide form with a 260 sidebar gives 640.
                int centerW = (_centerColumn != null && _centerColumn.ClientSize.Width > 0)
                    ? _centerColumn.ClientSize.Width
                    : Math.Max(360, formW - (_sidebarVisible && _sidebarContainer != null ? _sidebarContainer.Width : 0));

                if (_userPill != null)
                {
                    int pillW = 250;
                    bool showEmailLbl = true;
                    int lblW = 156;
                    Padding target = new Padding(6, 7, 14, 7);

                    // There are three pill sizes by center width. Under 540 the pill is 66 pixels,
                    // icon-only, with the labels hidden; from 540 to 779 it is 166 with 88 pixel
                    // labels; at 780 and up it is 250 with 156 pixel labels.
                    if (centerW < 540)
                    {
                        pillW = 66;
                        showEmailLbl = false;
                        target = new Padding(4, 7, 8, 7);
                    }
                    else if (centerW < 780)
                    {
                        pillW = 166;
                        lblW = 88;
                        target = new Padding(4, 7, 8, 7);
                    }

                    if (_userPill.Width != pillW) _userPill.Width = pillW;
                    _userPill.Padding = target;

                    if (_lblUserEmail != null) { _lblUserEmail.Visible = showEmailLbl; _lblUserEmail.Width = lblW; }
                    if (_lblUserPlan != null) { _lblUserPlan.Visible = showEmailLbl; _lblUserPlan.Width = lblW; }
                    if (_lblUserExpiry != null) { _lblUserExpiry.Visible = showEmailLbl; _lblUserExpiry.Width = lblW; }
                    if (_userCard != null) _userCard.Invalidate();
                }

                // The nav buttons get the center width minus the pill and 16 pixels. E.g. center
                // 900 with a 250 pill leaves 634, which is at least 565, so the full labels are
                // used. At 425 to 564 the labels are shortened, and below 425 the buttons are
                // icon-only. Layout is suspended so all six resizes reflow once.
                if (_navFlow != null && _btnTopToggle != null && _btnTopPrompt != null && _btnTopAppPlus != null && _btnTopKelas != null && _btnTopShop != null && _btnTopReseller != null)
                {
                    int pillW = _userPill != null ? _userPill.Width : 0;
                    int availableNav = centerW - pillW - 16;

                    _navFlow.SuspendLayout();
                    if (availableNav >= 565)
                    {
                        _navFlow.Padding = new Padding(12, 13, 0, 0);
                        SetNavBtnSpec(_btnTopToggle, "☰", 38, 7);
                        SetNavBtnSpec(_btnTopPrompt, "📚 PROMT+", 96, 7);
                        SetNavBtnSpec(_btnTopAppPlus, "App+", 68, 7);
                        SetNavBtnSpec(_btnTopKelas, "📖 TUTORIAL", 110, 7);
                        SetNavBtnSpec(_btnTopShop, "🛒 SHOP", 84, 7);
                        SetNavBtnSpec(_btnTopReseller, "🤝 RESELLER", 114, 0);
                    }
                    else if (availableNav >= 425)
                    {
                        _navFlow.Padding = new Padding(8, 13, 0, 0);
                        SetNavBtnSpec(_btnTopToggle, "☰", 34, 4);
                        SetNavBtnSpec(_btnTopPrompt, "📚 PROMT+", 82, 4);
                        SetNavBtnSpec(_btnTopAppPlus, "App+", 56, 4);
                        SetNavBtnSpec(_btnTopKelas, "📖 TUTOR", 76, 4);
                        SetNavBtnSpec(_btnTopShop, "🛒 SHOP", 72, 4);
                        SetNavBtnSpec(_btnTopReseller, "🤝 RESEL", 78, 0);
                    }
                    else
                    {
                        _navFlow.Padding = new Padding(6, 13, 0, 0);
                        SetNavBtnSpec(_btnTopToggle, "☰", 34, 4);
                        SetNavBtnSpec(_btnTopPrompt, "📚", 38, 4);
                        SetNavBtnSpec(_btnTopAppPlus, "App+", 52, 4);
                        SetNavBtnSpec(_btnTopKelas, "📖", 38, 4);
                        SetNavBtnSpec(_btnTopShop, "🛒", 38, 4);
                        SetNavBtnSpec(_btnTopReseller, "🤝", 38, 0);
                    }
                    _navFlow.ResumeLayout();
                }

                // Account strip controls are resized only while the strip is expanded. Under 620
                // the search box shrinks and the add button moves to x 116, so its 56 pixel width
                // still ends inside the 178 pixel wrap.
                if (!_accountStripCollapsed && _acctLeftWrap != null && _acctSearchBox != null && _txtSearchAccount != null && _btnAddAkun != null)
                {
                    if (centerW < 620)
                    {
                        if (_acctLeftWrap.Width != 178) _acctLeftWrap.Width = 178;
                        _acctSearchBox.Size = new Size(98, 36);
                        _txtSearchAccount.Size = new Size(60, 20);
                        _btnAddAkun.Location = new Point(116, 11);
                        _btnAddAkun.Size = new Size(56, 36);
                        _btnAddAkun.Text = "+Akun";
                    }
                    else
                    {
                        if (_acctLeftWrap.Width != 278) _acctLeftWrap.Width = 278;
                        _acctSearchBox.Size = new Size(176, 36);
                        _txtSearchAccount.Size = new Size(138, 20);
                        _btnAddAkun.Location = new Point(196, 11);
                        _btnAddAkun.Size = new Size(74, 36);
                        _btnAddAkun.Text = "+ Akun";
                    }
                    _acctSearchBox.Invalidate();
                    _btnAddAkun.Invalidate();
                }

                if (_rightDrawer != null)
                {
                    // The drawer width is the center width minus 60, clamped to 260 through 370.
                    // E.g. center 640 gives 370, and center 300 gives 260.
                    int prefW = Math.Min(370, Math.Max(260, centerW - 60));
                    if (_rightDrawer.Width != prefW) _rightDrawer.Width = prefW;
                }
            }
            catch { }
            finally { _isAutoAdjustingChrome = false; }
        }

        private static void SetNavBtnSpec(RoundedButton btn, string text, int width, int rightMargin)
        {
            if (btn == null) return;
            // When text, width and right margin already match, nothing is set or repainted, so
            // repeated layout passes leave unchanged buttons alone. Height is always 32.
            bool changed = btn.Text != text || btn.Width != width || btn.Margin.Right != rightMargin;
            if (!changed) return;
            btn.Text = text;
            btn.Size = new Size(width, 32);
            btn.Margin = new Padding(0, 0, rightMargin, 0);
            btn.Invalidate();
        }

        private void ArrangeSplitWindows(Form popup, double leftRatio)
        {
            // Places this form on the left and the popup on the right across the working area of
            // this form's screen, un-maximising both first.
            if (popup == null || popup.IsDisposed || IsDisposed) return;
            try
            {
                Rectangle workArea = Screen.FromControl(this).WorkingArea;
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
                if (popup.WindowState == FormWindowState.Maximized) popup.WindowState = FormWindowState.Normal;

                int minMain = Math.Max(460, MinimumSize.Width);
                // The left width is the ratio share, capped so the popup keeps at least 460 pixels
                // and floored at the larger of 460 and the form's minimum width. E.g. a 1920 wide
                // area at 0.6 gives 1152 left and 768 right. When the floor exceeds the cap, the
                // floor wins.
                int leftW = Math.Max(minMain, Math.Min(workArea.Width - 460, (int)Math.Round(workArea.Width * leftRatio)));
                int rightW = workArea.Width - leftW;

                SetBounds(workArea.Left, workArea.Top, leftW, workArea.Height);
                popup.SetBounds(workArea.Left + leftW, workArea.Top, rightW, workArea.Height);

                ApplyResponsiveChromeLayout();
            }
            catch { }
        }

        /// <summary>
        /// Profile-bar layout is the default: any mode other than "sidebar", compared
        /// case-insensitively, counts as profile-bar, and so does a null config.
        /// </summary>
        private bool IsProfileBarLayout() => _cfg == null || !string.Equals(_cfg.WorkspaceLayoutMode, "sidebar", StringComparison.OrdinalIgnoreCase);

        private void OpenWorkspaceLayoutDialog()
        {
            using (WorkspaceLayoutDialog dialog = new WorkspaceLayoutDialog(_cfg.WorkspaceLayoutMode))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Switching to sidebar layout hides the account strip and expands the active
                    // workspace site. Switching back collapses every workspace site and shows the
                    // strip again only when no internal page or runner bar is showing.
                    _cfg.WorkspaceLayoutMode = dialog.SelectedMode;
                    if (!IsProfileBarLayout())
                    {
                        _accountStripBar.Visible = false;
                        foreach (var s in _cfg.Sites) { if (s.Group == "WORKSPACE" && s.Id == _activeSiteId) s.Expanded = true; }
                    }
                    else
                    {
                        foreach (var s in _cfg.Sites) { if (s.Group == "WORKSPACE") s.Expanded = false; }
                        if (!_showingInternalPage && !_appPlusRunnerBar.Visible)
                        {
                            _accountStripBar.Visible = true;
                        }
                    }
                    ConfigStore.Save(_cfg);
                    RebuildSidebarList();
                    RebuildAccountStrip();
                }
            }
        }

        private void RebuildSidebarList()
        {
            // Controls are stacked by hand starting from y = 6. Each section header adds 56,
            // AddSiteBlock returns the y after its block, and the add-site button adds 46.
            _sidebarScroll.SuspendLayout();
            // Controls.Clear does not dispose, so the old rows and their menus are disposed here.
            foreach (Control old in new System.Collections.ArrayList(_sidebarScroll.Controls)) { old.ContextMenuStrip?.Dispose(); old.Dispose(); }
            _sidebarScroll.Controls.Clear();
            int y = 6;
            int fullW = 240;

            var wsBtn = new SectionAccordionButton { Text = "WORKSPACE", AccentColor = UiTheme.AccentVioletBar, IconKind = "grid", Expanded = _workspaceExpanded, Location = new Point(10, y), Size = new Size(192, 46) };
            // A header click flips its flag and rebuilds the whole list, because the y of every
            // later control depends on which sections above it are expanded.
            wsBtn.Click += (s, e) => { _workspaceExpanded = !_workspaceExpanded; RebuildSidebarList(); };
            _sidebarScroll.Controls.Add(wsBtn);

            var btnLayout = new RoundedButton { Text = "⚙", FillColor = Color.FromArgb(14, 16, 23), HoverColor = Color.FromArgb(26, 30, 44), BorderColor = Color.FromArgb(40, 44, 62), ForeColor = Color.FromArgb(167, 139, 250), Font = new Font("Segoe UI", 13), Location = new Point(208, y + 3), Size = new Size(40, 40), CornerRadius = 11 };
            btnLayout.Click += (s, e) => OpenWorkspaceLayoutDialog();
            _sidebarScroll.Controls.Add(btnLayout);
            y += 56;

            if (_workspaceExpanded)
            {
                foreach (var site in _cfg.Sites)
                {
                    if (site.Group != "WORKSPACE") continue;
                    y = AddSiteBlock(site, y, fullW);
                }
                var btnAdd = new RoundedButton { Text = "+ Tambah Site", FillColor = Color.FromArgb(24, 28, 42), HoverColor = Color.FromArgb(34, 40, 60), BorderColor = Color.FromArgb(38, 45, 68), ForeColor = Color.FromArgb(129, 140, 248), Font = new Font("Segoe UI", 8.6f, FontStyle.Bold), Location = new Point(10, y), Size = new Size(fullW, 38), CornerRadius = 10 };
                btnAdd.Click += (s, e) =>
                {
                    // Existing workspace ids are collected case-insensitively and handed to the
                    // dialog. On OK the new site is appended to config, saved, and the list
                    // rebuilt.
                    var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var st in _cfg.Sites) { if (st.Group == "WORKSPACE") ids.Add(st.Id); }
                    using (var dialog = new AddSiteDialog(ids, _cfg.WhatsAppNumber))
                    {
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            var newSite = new WorkspaceSite { Id = dialog.SiteId, Name = dialog.SiteName, Url = dialog.SiteUrl, Group = "WORKSPACE", IconFile = dialog.SiteIcon ?? "", BadgeColor = dialog.SiteBadgeColor ?? "#60A5FA", Expanded = false };
                            _cfg.Sites.Add(newSite);
                            ConfigStore.Save(_cfg);
                            RebuildSidebarList();
                        }
                    }
                };
                _sidebarScroll.Controls.Add(btnAdd);
                y += 46;
            }

            var smBtn = new SectionAccordionButton { Text = "SOSMED", AccentColor = UiTheme.AccentBlue, IconKind = "people", Expanded = _sosmedExpanded, Location = new Point(10, y), Size = new Size(fullW, 46) };
            smBtn.Click += (s, e) => { _sosmedExpanded = !_sosmedExpanded; RebuildSidebarList(); };
            _sidebarScroll.Controls.Add(smBtn);
            y += 56;

            if (_sosmedExpanded)
            {
                foreach (var site in _cfg.Sites)
                {
                    if (site.Group != "SOSMED") continue;
                    y = AddSiteBlock(site, y, fullW);
                }
            }

            var rsBtn = new SectionAccordionButton { Text = "RISET PRODUK", AccentColor = UiTheme.AccentGreen, IconKind = "search", Expanded = _risetExpanded, Location = new Point(10, y), Size = new Size(fullW, 46) };
            rsBtn.Click += (s, e) => { _risetExpanded = !_risetExpanded; RebuildSidebarList(); };
            _sidebarScroll.Controls.Add(rsBtn);
            y += 56;

            if (_risetExpanded)
            {
                foreach (var site in _cfg.Sites)
                {
                    if (site.Group != "RISET PRODUK") continue;
                    y = AddSiteBlock(site, y, fullW);
                }
            }

            // An empty 14 pixel panel below the last control extends the scrollable area past it.
            _sidebarScroll.Controls.Add(new Panel { Location = new Point(0, y), Size = new Size(10, 14) });
            _sidebarScroll.ResumeLayout();
        }

        private int AddSiteBlock(WorkspaceSite site, int y, int fullW)
        {
            // Adds one site row at y and, when the site is expanded, its profile cards and an
            // add-account button. It returns the y where the next control goes.
            Color badgeCol = UiTheme.ParseHex(site.BadgeColor, UiTheme.AccentBlueBright);
            Image iconImg = UiTheme.LoadAssetImage(site.IconFile);
            bool isActiveSite = (site.Id == _activeSiteId);
            bool highlightRow = (site.Group == "WORKSPACE") && isActiveSite;
            // Only workspace rows other than "flow" get the three-dot menu, and only the active
            // workspace site is highlighted.
            bool showThreeDots = (site.Group == "WORKSPACE" && site.Id != "flow");

            Panel row = new Panel { Location = new Point(10, y), Size = new Size(fullW, 42), BackColor = Color.Transparent, Cursor = Cursors.Hand };
            ContextMenuStrip siteMenu = null;
            Rectangle dotsRect = new Rectangle(fullW - 34, 8, 26, 26);
            // One SiteRow per row paints it and takes its clicks and its menu's "+ Tambah Akun".
            var rowState = new SiteRow { owner = this, site = site, row = row, highlightRow = highlightRow, iconImg = iconImg, badgeCol = badgeCol, showThreeDots = showThreeDots, dotsRect = dotsRect };
            if (showThreeDots)
            {
                siteMenu = new ContextMenuStrip();
                var itemAdd = new ToolStripMenuItem("+ Tambah Akun " + site.Name);
                itemAdd.Click += rowState.OnAddProfileClick;
                var itemDelete = new ToolStripMenuItem("Hapus Site '" + site.Name + "' dari Workspace");
                itemDelete.Click += async (s, e) => await OpenSiteOptionsAsync(site);
                siteMenu.Items.Add(itemAdd);
                siteMenu.Items.Add(itemDelete);
                row.ContextMenuStrip = siteMenu;
            }
            rowState.siteMenu = siteMenu;
            row.Paint += rowState.PaintRow;
            row.MouseClick += rowState.OnRowMouseClick;
            _sidebarScroll.Controls.Add(row);
            y += 46;

            // Profiles show under a row only when the site is expanded, and not for a workspace
            // site while profile-bar layout is in use.
            if (site.Expanded && (site.Group != "WORKSPACE" || !IsProfileBarLayout()))
            {
                foreach (var prof in site.Profiles)
                {
                    bool isProfileActive = prof.Id == _activeProfileId && !_showingInternalPage;

                    bool hasEmail = !string.IsNullOrEmpty(prof.Email);
                    bool hasTierQuota = !string.IsNullOrEmpty(prof.TierBadge) || !string.IsNullOrEmpty(prof.QuotaBadge);
                    // Card height follows content: 74 with an email and a tier or quota badge, 56
                    // with only one of them, and 44 with neither. The next y is the card height
                    // plus 8.
                    int cardH = (hasEmail && hasTierQuota) ? 74 : (hasEmail || hasTierQuota) ? 56 : 44;

                    var profCard = new HorizontalAccountPill
                    {
                        ProfileName = prof.Name,
                        ProfileEmail = prof.Email,
                        TierBadge = prof.TierBadge,
                        QuotaBadge = prof.QuotaBadge,
                        IsActive = isProfileActive,
                        Location = new Point(20, y),
                        Size = new Size(fullW - 10, cardH)
                    };
                    // The card and its menu share one ProfileMenuActions: open, edit, remove.
                    var actions = new ProfileMenuActions { siteRow = rowState, profile = prof };
                    var profMenu = new ContextMenuStrip();
                    var miOpen = new ToolStripMenuItem("Buka Akun");
                    miOpen.Click += actions.OnOpenClick;
                    var miEdit = new ToolStripMenuItem("Edit Akun");
                    miEdit.Click += actions.OnEditClick;
                    var miRemove = new ToolStripMenuItem("Hapus Akun");
                    miRemove.Click += actions.OnRemoveClick;
                    profMenu.Items.AddRange(new ToolStripItem[] { miOpen, miEdit, miRemove });
                    profCard.ContextMenuStrip = profMenu;
                    profCard.PillClicked += actions.OnOpenClick;
                    profCard.EditClicked += actions.OnEditClick;
                    profCard.DeleteClicked += actions.OnRemoveClick;
                    _sidebarScroll.Controls.Add(profCard);
                    y += profCard.Height + 8;
                }
                var btnAddProf = new RoundedButton { Text = "+ Tambah Akun " + site.Name, FillColor = Color.FromArgb(24, 28, 42), HoverColor = Color.FromArgb(34, 40, 62), BorderColor = Color.FromArgb(38, 46, 70), ForeColor = Color.FromArgb(129, 140, 248), Font = new Font("Segoe UI", 8.4f, FontStyle.Bold), Location = new Point(20, y), Size = new Size(fullW - 10, 36), CornerRadius = 10 };
                btnAddProf.Click += rowState.OnAddProfileClick;
                _sidebarScroll.Controls.Add(btnAddProf);
                y += 46;
            }
            return y;
        }

        private async Task OpenInitialWorkspaceAsync()
        {
            _accountStripCollapsed = false;
            if (_accountStripBar != null) _accountStripBar.Height = 52;

            // The last session is restored only when no views exist yet and an active site id is
            // set. The first site with that id is used and the loop stops there.
            if (_webViews.Count == 0 && !string.IsNullOrEmpty(_activeSiteId))
            {
                foreach (var s in _cfg.Sites)
                {
                    if (s.Id == _activeSiteId)
                    {
                        using (var loading = new LoadingForm($"🚀 Memulihkan sesi aktif {s.Name}...\nMenyiapkan ruang kerja terakhir Anda..."))
                        {
                            loading.Show(this);
                            await Task.Delay(280);
                            try
                            {
                                // The saved active profile comes back, else the site's first one.
                                var p = s.Profiles.Find(x => x.Id == _cfg.ActiveProfileId) ?? (s.Profiles.Count > 0 ? s.Profiles[0] : null);
                                if (p != null)
                                {
                                    await LoadContentAndNavigateAsync(s, p);
                                }
                            }
                            catch { }
                            loading.Close();
                        }
                        break;
                    }
                }
            }
            // The loaded page may show a different active account. Detection can move the active
            // ids, and the rebuilds that follow reflect any such change.
            await DetectActiveFlowAccountAsync();
            RebuildSidebarList();
            RebuildAccountStrip();
            ShowActiveOrHome();
            ApplyResponsiveChromeLayout();
        }

        private async Task OpenProfileAsync(WorkspaceSite site, ProfileItem profile)
        {
            // The active ids are set before the load, so they are in place even when the load
            // throws, and that exception is swallowed.
            _activeSiteId = site.Id;
            _activeProfileId = profile.Id;

            _accountStripCollapsed = false;
            if (_accountStripBar != null) _accountStripBar.Height = 52;


            using (var loading = new LoadingForm($"🚀 Memuat Mesin Browser...\nMengaktifkan lingkungan aman & cookies akun " + profile.Name + "...\n\nJendela kredensial otomatis terpusat."))
            {
                loading.Show(this);
                await Task.Delay(420);
                try { await LoadContentAndNavigateAsync(site, profile); } catch { }
                // When the profile holds raw JSON, it is serialized into a JavaScript string
                // literal so its quotes are escaped. After 1.5 s the script writes it into the
                // page's first textarea or credential-looking input and fires an input event, so
                // the page's handlers see the value.
                if (!string.IsNullOrEmpty(profile.RawJson))
                {
                    string safeRaw = new JavaScriptSerializer().Serialize(profile.RawJson);
                    string fillCode = "setTimeout(function(){var raw=" + safeRaw + ";var r=document.querySelector('textarea')||document.querySelector('input[placeholder*=\"authorization\"],input[placeholder*=\"Auth\"],input[placeholder*=\"credential\"]');if(r){r.value=raw;r.dispatchEvent(new Event('input',{bubbles:true}));}},1500);";
                    // The script runs in whichever view is current after the load, which is the
                    // profile's view only if the load succeeded.
                    var fillView = GetCurrentWebView();
                    if (fillView != null && fillView.CoreWebView2 != null) await fillView.CoreWebView2.ExecuteScriptAsync(fillCode);
                }
                loading.Close();
            }
            await DetectActiveFlowAccountAsync();
            RebuildSidebarList();
            RebuildAccountStrip();
            ShowActiveOrHome();
            ApplyResponsiveChromeLayout();
        }

        /// <summary>
        /// Finds an element whose trimmed text is exactly one of the two "ACTIVE NOW" strings, then
        /// walks up its ancestors until one's text contains an email-shaped match, stopping at
        /// body. The first profile in any site with that email, trimmed and lowercased, becomes
        /// active.
        /// </summary>
        private async Task DetectActiveFlowAccountAsync()
        {
            var wv = GetCurrentWebView();
            if (wv == null || wv.CoreWebView2 == null) return;
            try
            {
                string code = "(function(){var target=null;document.querySelectorAll('div,span,button').forEach(function(el){ if(['ACTIVE NOW','ACTIVE NOWNOW'].includes((el.textContent||'').trim())){ target=el; } });if(target){var curr=target;while(curr){var email=((curr.innerText||curr.textContent||'').match(/[\\w\\.-]+@[\\w\\.-]+\\.\\w+/i)||[])[0];if(email)return (email.toLowerCase().trim());curr=curr.parentElement;if(!curr||curr.tagName==='BODY')break;}}return '';})()";
                string detectedEmail = await wv.CoreWebView2.ExecuteScriptAsync(code);
                if (!string.IsNullOrEmpty(detectedEmail))
                {
                    detectedEmail = detectedEmail.Trim().Trim('"').ToLowerInvariant();
                    foreach (var site in _cfg.Sites)
                    {
                        foreach (var prof in site.Profiles)
                        {
                            if (prof.Email != null && prof.Email.ToLowerInvariant().Trim() == detectedEmail)
                            {
                                _activeSiteId = site.Id;
                                _activeProfileId = prof.Id;
                                return;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private ProfileItem FindProfileById(string id)
        {
            // Searches every site in order and returns the first profile with this id, or null
            // when none matches.
            foreach (var s in _cfg.Sites)
                foreach (var p in s.Profiles) { if (p.Id == id) return p; }
            return null;
        }

        private void EnsureWorkspaceNoticeBar()
        {
            // The bar is built once, and only when the viewport host exists; later calls return at
            // once. It starts hidden, and CheckWorkspaceTrafficErrorNoticeAsync decides when it
            // shows.
            if (_viewportHost == null || _wsNoticeBar != null) return;

            _wsNoticeBar = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(46, 29, 10), Visible = false };
            _wsNoticeBar.Paint += (s, e) => {
                using (var pen = new Pen(Color.FromArgb(217, 119, 6), 1f))
                {
                    e.Graphics.DrawLine(pen, 0, _wsNoticeBar.Height - 1, _wsNoticeBar.Width, _wsNoticeBar.Height - 1);
                }
            };

            var btnClose = new RoundedButton { Text = "✕", FillColor = Color.FromArgb(69, 43, 18), HoverColor = Color.FromArgb(120, 53, 15), BorderColor = Color.FromArgb(180, 83, 9), ForeColor = Color.FromArgb(253, 230, 138), Font = UiTheme.FontSmallBold, Dock = DockStyle.Right, Width = 34, CornerRadius = 6 };
            btnClose.Click += (s, e) => HideWorkspaceNoticeBar();

            var rightActions = new Panel { Dock = DockStyle.Right, Width = 286, BackColor = Color.Transparent, Padding = new Padding(0, 6, 6, 6) };

            var btnReset = new RoundedButton
            {
                Text = "🧹 Reset Sesi",
                FillColor = Color.FromArgb(120, 53, 15),
                HoverColor = Color.FromArgb(146, 64, 14),
                BorderColor = Color.FromArgb(217, 119, 6),
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(4, 6),
                Size = new Size(108, 29),
                CornerRadius = 7
            };
            btnReset.Click += async (s, e) =>
            {
                // The button stays disabled during the reset so a second click cannot start
                // another. It is re-enabled whether or not the reset threw.
                btnReset.Enabled = false;
                try
                {
                    await ResetActiveWorkspaceProfileSessionAsync();
                }
                catch (Exception ex) { MessageBox.Show("Gagal reset sesi: " + ex.Message, "PRODUCSTUDIO Shopee", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                btnReset.Enabled = true;
            };

            var btnExternal = new RoundedButton
            {
                Text = "🌐 Buka di Chrome / Edge",
                FillColor = Color.FromArgb(30, 64, 175),
                HoverColor = Color.FromArgb(37, 99, 235),
                BorderColor = Color.FromArgb(96, 165, 250),
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(118, 6),
                Size = new Size(162, 29),
                CornerRadius = 7
            };
            btnExternal.Click += (s, e) => OpenActiveWorkspaceInExternalBrowser();

            rightActions.Controls.Add(btnReset);
            rightActions.Controls.Add(btnExternal);

            _wsNoticeLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(254, 240, 138),
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 6, 0),
                Text = "Shopee membatasi akses halaman ini di browser bawaan aplikasi."
            };

            _wsNoticeBar.Controls.Add(_wsNoticeLabel);
            _wsNoticeBar.Controls.Add(rightActions);
            _wsNoticeBar.Controls.Add(btnClose);

            _viewportHost.Controls.Add(_wsNoticeBar);
        }

        private void HideWorkspaceNoticeBar()
        {
            if (_wsNoticeBar != null) _wsNoticeBar.Visible = false;
        }

        private void EnsureUpdateNoticeBar()
        {
            // The bar is built once, and only when the viewport host exists. It starts hidden
            // until ShowUpdateNotificationBar fills in the text and shows it.
            if (_viewportHost == null || _appUpdateBar != null) return;

            _appUpdateBar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(12, 39, 64), Visible = false };
            _appUpdateBar.Paint += (s, e) => {
                using (var pen = new Pen(Color.FromArgb(56, 189, 248), 1f))
                {
                    e.Graphics.DrawLine(pen, 0, _appUpdateBar.Height - 1, _appUpdateBar.Width, _appUpdateBar.Height - 1);
                }
            };

            var actionsPanel = new Panel { Dock = DockStyle.Right, Width = 252, BackColor = Color.Transparent, Padding = new Padding(0, 5, 8, 5) };
            
            _btnAppUpdateDownload = new RoundedButton
            {
                Text = "⬇ Download Setup .exe",
                FillColor = Color.FromArgb(2, 132, 199),
                HoverColor = Color.FromArgb(14, 165, 233),
                BorderColor = Color.FromArgb(125, 211, 252),
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(4, 5),
                Size = new Size(172, 29),
                CornerRadius = 7
            };
            _btnAppUpdateDownload.Click += async (s, e) => await OpenPendingUpdateDownloadAsync();

            var btnLater = new RoundedButton
            {
                Text = "Nanti",
                FillColor = Color.FromArgb(23, 52, 84),
                HoverColor = Color.FromArgb(30, 68, 108),
                BorderColor = Color.FromArgb(71, 130, 180),
                ForeColor = Color.FromArgb(186, 230, 253),
                Font = UiTheme.FontSmallBold,
                Location = new Point(182, 5),
                Size = new Size(62, 29),
                CornerRadius = 7
            };
            btnLater.Click += (s, e) => 
            {
                // Stores the version kept in the bar's Tag, so ShowUpdateNotificationBar stays
                // silent for that same version while _dismissedUpdateVersion holds it.
                if (_appUpdateBar != null && _appUpdateBar.Tag != null)
                    _dismissedUpdateVersion = _appUpdateBar.Tag.ToString();
                HideUpdateNoticeBar();
            };

            actionsPanel.Controls.Add(_btnAppUpdateDownload);
            actionsPanel.Controls.Add(btnLater);

            _appUpdateLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(224, 242, 254),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 6, 0),
                Text = "Update versi terbaru tersedia."
            };

            _appUpdateBar.Controls.Add(_appUpdateLabel);
            _appUpdateBar.Controls.Add(actionsPanel);

            _viewportHost.Controls.Add(_appUpdateBar);
        }

        private void HideUpdateNoticeBar()
        {
            if (_appUpdateBar != null) _appUpdateBar.Visible = false;
        }

        private void ShowUpdateNotificationBar(string remoteVersion, string downloadUrl, string notes)
        {
            try
            {
                if (string.IsNullOrEmpty(remoteVersion)) return;
                // The bar shows only when CompareSemVer ranks the remote version above the running
                // one; an equal or older version hides it. A version the user dismissed is
                // skipped.
                if (ApiClient.CompareSemVer(ConfigStore.CurrentAppVersion, remoteVersion) >= 0)
                {
                    HideUpdateNoticeBar();
                    return;
                }
                if (string.Equals(_dismissedUpdateVersion, remoteVersion, StringComparison.OrdinalIgnoreCase))
                    return;

                EnsureUpdateNoticeBar();
                if (_appUpdateBar == null) return;

                // The download URL is kept for OpenPendingUpdateDownloadAsync, and the version is
                // stored in Tag for the Later button.
                _pendingUpdateUrl = (downloadUrl ?? "").Trim();
                _appUpdateBar.Tag = remoteVersion;
                
                // E.g. "2.3.1" is shown as v2.3.1, while "v2.3.1" stays as it is. Blank notes are
                // replaced by the fixed install hint.
                string vDisplay = remoteVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? remoteVersion : "v" + remoteVersion;
                string noteS = !string.IsNullOrWhiteSpace(notes) ? " — " + notes.Trim() : " — Jalankan Setup.exe ke folder yang sama, akun Google & data tetap aman.";
                _appUpdateLabel.Text = "🚀 Update Baru Tersedia (" + vDisplay + ")" + noteS;

                _appUpdateBar.Visible = true;
                _appUpdateBar.SendToBack();
            }
            catch { }
        }

        private static string GetLauncherScriptPath(string installDir)
        {
            // Returns the first launcher that exists: the JS launcher under assets, then the VBS
            // script. Otherwise it returns run.ps1 in the install folder without checking that it
            // exists.
            string jsPath = Path.Combine(installDir, "assets", "desktop-app", "native-packager", "src", "ps1Launcher.js");
            string vbsPath = Path.Combine(installDir, "assets", "run-hidden.vbs");
            if (File.Exists(jsPath)) return jsPath;
            if (File.Exists(vbsPath)) return vbsPath;
            return Path.Combine(installDir, "run.ps1");
        }
    }
}
