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
        private AppConfig _cfg;
        private Panel _sidebarContainer, _sidebarScroll, _centerColumn, _accountStripBar, _appPlusRunnerBar, _viewportHost, _rightDrawer;
        private Label _lblUserEmail, _lblUserPlan, _lblUserExpiry;
        private FlowLayoutPanel _navFlow;
        private Panel _userPill, _userCard, _acctLeftWrap, _acctSearchBox;
        private TextBox _txtSearchAccount;
        private RoundedButton _btnAddAkun;
        private RoundedButton _btnTopToggle, _btnTopPrompt, _btnTopAppPlus, _btnTopKelas, _btnTopShop, _btnTopReseller;
        private Panel _wsNoticeBar;
        private Label _wsNoticeLabel;
        private Panel _appUpdateBar;
        private Label _appUpdateLabel;
        private RoundedButton _btnAppUpdateDownload;
        private string _pendingUpdateUrl = "";
        private string _dismissedUpdateVersion = "";
        private string _activeSiteId = null;
        private string _activeProfileId = null;
        private bool _accountStripCollapsed = false;
        private bool _showingInternalPage = false;
        private bool _sidebarVisible = true;
        private bool _autoSidebarCollapsed = false;
        private bool _manualSidebarInCompact = false;
        private bool _isAutoAdjustingChrome = false;
        private bool _workspaceExpanded = true;
        private bool _sosmedExpanded = true;
        private bool _risetExpanded = true;

        private void ApplyResponsiveChromeLayout()
        {
            if (_isAutoAdjustingChrome || IsDisposed) return;
            _isAutoAdjustingChrome = true;
            try
            {
                int fw = ClientSize.Width;
                if (fw <= 0) return;

                if (!_showingInternalPage && _sidebarContainer != null)
                {
                    if (fw < 960)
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

                int cw = (_centerColumn != null && _centerColumn.ClientSize.Width > 0)
                    ? _centerColumn.ClientSize.Width
                    : Math.Max(360, fw - (_sidebarVisible && _sidebarContainer != null ? _sidebarContainer.Width : 0));

                if (_userPill != null)
                {
                    int pillW = 250;
                    bool showEmailLbl = true;
                    int lblW = 156;
                    Padding target = new Padding(6, 7, 14, 7);

                    if (cw < 540)
                    {
                        pillW = 66;
                        showEmailLbl = false;
                        target = new Padding(4, 7, 8, 7);
                    }
                    else if (cw < 780)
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

                if (_navFlow != null && _btnTopToggle != null && _btnTopPrompt != null && _btnTopAppPlus != null && _btnTopKelas != null && _btnTopShop != null && _btnTopReseller != null)
                {
                    int pillW = _userPill != null ? _userPill.Width : 0;
                    int availableNav = cw - pillW - 16;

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

                if (!_accountStripCollapsed && _acctLeftWrap != null && _acctSearchBox != null && _txtSearchAccount != null && _btnAddAkun != null)
                {
                    if (cw < 620)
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
                    int prefW = Math.Min(370, Math.Max(260, cw - 60));
                    if (_rightDrawer.Width != prefW) _rightDrawer.Width = prefW;
                }
            }
            catch { }
            finally { _isAutoAdjustingChrome = false; }
        }

        private static void SetNavBtnSpec(RoundedButton btn, string text, int width, int rightMargin)
        {
            if (btn == null) return;
            bool changed = btn.Text != text || btn.Width != width || btn.Margin.Right != rightMargin;
            if (!changed) return;
            btn.Text = text;
            btn.Size = new Size(width, 32);
            btn.Margin = new Padding(0, 0, rightMargin, 0);
            btn.Invalidate();
        }

        private void ArrangeSplitWindows(Form popup, double leftRatio)
        {
            if (popup == null || popup.IsDisposed || IsDisposed) return;
            try
            {
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
                if (popup.WindowState == FormWindowState.Maximized) popup.WindowState = FormWindowState.Normal;

                int minMain = Math.Max(460, MinimumSize.Width);
                int leftW = Math.Max(minMain, Math.Min(wa.Width - 460, (int)Math.Round(wa.Width * leftRatio)));
                int rightW = wa.Width - leftW;

                SetBounds(wa.Left, wa.Top, leftW, wa.Height);
                popup.SetBounds(wa.Left + leftW, wa.Top, rightW, wa.Height);

                ApplyResponsiveChromeLayout();
            }
            catch { }
        }

        private bool IsProfileBarLayout() => _cfg == null || !string.Equals(_cfg.WorkspaceLayoutMode, "sidebar", StringComparison.OrdinalIgnoreCase);

        private void OpenWorkspaceLayoutDialog()
        {
            using (WorkspaceLayoutDialog wd = new WorkspaceLayoutDialog(_cfg.WorkspaceLayoutMode))
            {
                if (wd.ShowDialog(this) == DialogResult.OK)
                {
                    _cfg.WorkspaceLayoutMode = wd.SelectedMode;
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
            _sidebarScroll.SuspendLayout();
            _sidebarScroll.Controls.Clear();
            int y = 6;
            int fullW = 240;

            var wsBtn = new SectionAccordionButton { Text = "WORKSPACE", AccentColor = UiTheme.AccentVioletBar, IconKind = "grid", Expanded = _workspaceExpanded, Location = new Point(10, y), Size = new Size(192, 46) };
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
                    var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var st in _cfg.Sites) { if (st.Group == "WORKSPACE") ids.Add(st.Id); }
                    using (var ad = new AddSiteDialog(ids, _cfg.WhatsAppNumber))
                    {
                        if (ad.ShowDialog(this) == DialogResult.OK)
                        {
                            var ns = new WorkspaceSite { Id = ad.SiteId, Name = ad.SiteName, Url = ad.SiteUrl, Group = "WORKSPACE", IconFile = ad.SiteIcon ?? "", BadgeColor = ad.SiteBadgeColor ?? "#60A5FA", Expanded = false };
                            _cfg.Sites.Add(ns);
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

            _sidebarScroll.Controls.Add(new Panel { Location = new Point(0, y), Size = new Size(10, 14) });
            _sidebarScroll.ResumeLayout();
        }

        private int AddSiteBlock(WorkspaceSite site, int y, int fullW)
        {
            Color badgeCol = UiTheme.ParseHex(site.BadgeColor, UiTheme.AccentBlueBright);
            Image iconImg = UiTheme.LoadAssetImage(site.IconFile);
            bool isActiveSite = (site.Id == _activeSiteId);
            bool highlightRow = (site.Group == "WORKSPACE") && isActiveSite;
            bool showThreeDots = (site.Group == "WORKSPACE" && site.Id != "flow");

            Panel row = new Panel { Location = new Point(10, y), Size = new Size(fullW, 42), BackColor = Color.Transparent, Cursor = Cursors.Hand };
            var capSite = site;
            ContextMenuStrip siteMenu = null;
            if (showThreeDots)
            {
                siteMenu = new ContextMenuStrip();
                var itemAdd = new ToolStripMenuItem("+ Tambah Akun " + site.Name);
                itemAdd.Click += (s, e) => AddProfileToSite(capSite);
                var itemDelete = new ToolStripMenuItem("Hapus Site '" + site.Name + "' dari Workspace");
                itemDelete.Click += (s, e) =>
                {
                    var r = MessageBox.Show("Yakin ingin menghapus " + capSite.Name + " dari Workspace?", "Hapus Site", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r == DialogResult.Yes)
                    {
                        _cfg.Sites.RemoveAll(x => x.Id == capSite.Id && x.Group == "WORKSPACE");
                        ConfigStore.Save(_cfg);
                        RebuildSidebarList();
                    }
                };
                siteMenu.Items.Add(itemAdd);
                siteMenu.Items.Add(itemDelete);
                row.ContextMenuStrip = siteMenu;
            }
            Rectangle dotsRect = new Rectangle(fullW - 34, 8, 26, 26);
            row.Paint += (s, e) => {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(14, 16, 23));
                Rectangle rc = new Rectangle(0, 0, row.Width - 1, row.Height - 1);
                using (GraphicsPath path = RoundedButton.GetRoundedPath(rc, 11))
                {
                    if (highlightRow)
                    {
                        using (var b = new SolidBrush(Color.FromArgb(34, 38, 60))) { g.FillPath(b, path); }
                        using (var p = new Pen(Color.FromArgb(167, 139, 250), 1f)) { g.DrawPath(p, path); }
                    }
                    else
                    {
                        using (var b = new SolidBrush(Color.FromArgb(18, 21, 31))) { g.FillPath(b, path); }
                        using (var p = new Pen(Color.FromArgb(38, 42, 60), 1f)) { g.DrawPath(p, path); }
                    }
                }
                int badgeSize = 30, badgeX = 9, badgeY = (42 - 30) / 2;
                Rectangle badgeRect = new Rectangle(badgeX, badgeY, badgeSize, badgeSize);
                if (iconImg != null)
                {
                    g.DrawImage(iconImg, badgeX, badgeY, badgeSize, badgeSize);
                }
                else
                {
                    using (var bBg = new SolidBrush(Color.FromArgb(6, 8, 14))) { g.FillRectangle(bBg, badgeRect); }
                    using (var pBr = new Pen(badgeCol, 1.5f)) { g.DrawRectangle(pBr, badgeRect.X, badgeRect.Y, badgeRect.Width - 1, badgeRect.Height - 1); }
                    using (var fF = new Font("Consolas", 7f, FontStyle.Bold)) using (var bT = new SolidBrush(badgeCol))
                    {
                        string al = site.BadgeLabel ?? "IT";
                        var sz = g.MeasureString(al, fF);
                        g.DrawString(al, fF, bT, badgeX + (badgeSize - sz.Width) / 2f, badgeY + (badgeSize - sz.Height) / 2f);
                    }
                }
                int tx = 48;
                using (var nF = new Font("Segoe UI", 9.5f, FontStyle.Bold)) using (var nB = new SolidBrush(highlightRow ? Color.White : Color.FromArgb(185, 190, 205)))
                {
                    string name = site.Name.Length > 9 ? site.Name.Substring(0, 8) + "." : site.Name;
                    g.DrawString(name, nF, nB, tx, 4);
                }
                if (showThreeDots)
                {
                    using (var dF = new Font("Segoe UI", 14f, FontStyle.Bold)) using (var dB = new SolidBrush(Color.FromArgb(165, 170, 185)))
                    {
                        var lfs = g.MeasureString("⋮", dF);
                        g.DrawString("⋮", dF, dB, dotsRect.Left + (dotsRect.Width - lfs.Width) / 2f, dotsRect.Top + (dotsRect.Height - lfs.Height) / 2f);
                    }
                }
                var arrF = new Font("Segoe UI", 11f, FontStyle.Bold);
                var arrB = new SolidBrush(highlightRow ? Color.FromArgb(167, 139, 250) : Color.FromArgb(165, 170, 185));
                g.DrawString(site.Expanded ? "˅" : "›", arrF, arrB, fullW - 32, 7); arrF.Dispose(); arrB.Dispose();
            };
            row.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && showThreeDots && dotsRect.Contains(e.Location))
                {
                    siteMenu.Show(row, e.X, e.Y);
                    return;
                }
                _activeSiteId = capSite.Id;
                _activeProfileId = null;
                if (IsProfileBarLayout() && capSite.Group == "WORKSPACE")
                {
                    RebuildSidebarList();
                    if (!_appPlusRunnerBar.Visible) _accountStripBar.Visible = true;
                }
                else
                {
                    _cfg.AccordionOpen = capSite.Id;
                    capSite.Expanded = false;
                    ConfigStore.Save(_cfg);
                    RebuildSidebarList();
                }
                if (_showingInternalPage) ShowPage("workspace");
            };
            _sidebarScroll.Controls.Add(row);
            y += 46;

            if (site.Expanded && (site.Group != "WORKSPACE" || !IsProfileBarLayout()))
            {
                foreach (var prof in site.Profiles)
                {
                    bool isProfileActive = prof.Id == _activeProfileId && !_showingInternalPage;
                    string pName = prof.Name;
                    var capProf = prof;

                    bool hasEmail = !string.IsNullOrEmpty(prof.Email);
                    bool hasTierQuota = !string.IsNullOrEmpty(prof.TierBadge) || !string.IsNullOrEmpty(prof.QuotaBadge);
                    int cardH = (hasEmail && hasTierQuota) ? 74 : (hasEmail || hasTierQuota) ? 56 : 44;

                    var profCard = new FlowProfileCard
                    {
                        ProfileName = pName,
                        ProfileEmail = prof.Email,
                        TierBadge = prof.TierBadge,
                        QuotaBadge = prof.QuotaBadge,
                        IsActive = isProfileActive,
                        Location = new Point(20, y),
                        Size = new Size(fullW - 10, cardH)
                    };
                    profCard.CardClicked += async (s, e) => { await OpenProfileAsync(capSite, capProf); };
                    profCard.EditClicked += (s, e) =>
                    {
                        using (var ed = new AddAccountDialog(capProf.Name, capProf.Email, "", capProf.AvatarLetter))
                        {
                            ed.Text = "Edit Akun " + capProf.Name + " - PRODUCSTUDIO v5.5.9";
                            if (ed.ShowDialog(this) == DialogResult.OK)
                            {
                                capProf.Name = ed.AccountName;
                                capProf.Email = ed.AccountEmail;
                                if (!string.IsNullOrEmpty(ed.AccountRawJson)) capProf.RawJson = ed.AccountRawJson;
                                ConfigStore.Save(_cfg);
                                RebuildSidebarList();
                                _ = OpenProfileAsync(capSite, capProf);
                            }
                        }
                    };
                    profCard.DeleteClicked += (s, e) =>
                    {
                        var r = MessageBox.Show("Hapus akun '" + capProf.Name + "'?", "Hapus Akun", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (r == DialogResult.Yes)
                        {
                            capSite.Profiles.RemoveAll(pr => pr.Id == capProf.Id);
                            ConfigStore.Save(_cfg);
                            RebuildSidebarList();
                        }
                    };
                    _sidebarScroll.Controls.Add(profCard);
                    y += profCard.Height + 8;
                }
                var btnAddProf = new RoundedButton { Text = "+ Tambah Akun " + site.Name, FillColor = Color.FromArgb(24, 28, 42), HoverColor = Color.FromArgb(34, 40, 62), BorderColor = Color.FromArgb(38, 46, 70), ForeColor = Color.FromArgb(129, 140, 248), Font = new Font("Segoe UI", 8.4f, FontStyle.Bold), Location = new Point(20, y), Size = new Size(fullW - 10, 36), CornerRadius = 10 };
                btnAddProf.Click += (s, e) => AddProfileToSite(capSite);
                _sidebarScroll.Controls.Add(btnAddProf);
                y += 46;
            }
            return y;
        }

        private async Task OpenInitialWorkspaceAsync()
        {
            _accountStripCollapsed = false;
            if (_accountStripBar != null) _accountStripBar.Height = 52;

            if (!WebViewManager.IsRunning() && !string.IsNullOrEmpty(_activeSiteId))
            {
                var cfg = ConfigStore.Load();
                foreach (var s in cfg.Sites)
                {
                    if (s.Id == _activeSiteId)
                    {
                        using (var loading = new LoadingForm($"🚀 Memulihkan sesi aktif {s.Name}...\nMenyiapkan ruang kerja terakhir Anda..."))
                        {
                            loading.Show(this);
                            await Task.Delay(280);
                            try
                            {
                                await WebViewManager.OpenAsync(s.Url, s.Name + " - PRODUCSTUDIO v5.5.9", _cfg.ChromeProfileMode, _cfg.ChromeProfileDir);
                                if (s.Profiles.Count > 0)
                                {
                                    _activeProfileId = s.Profiles[0].Id;
                                }
                            }
                            catch { }
                            loading.Close();
                        }
                        break;
                    }
                }
            }
            await DetectActiveFlowAccountAsync();
            RebuildSidebarList();
            RebuildAccountStrip();
            ShowPage("workspace");
            ApplyResponsiveChromeLayout();
        }

        private async Task OpenProfileAsync(WorkspaceSite site, ProfileItem profile)
        {
            _activeSiteId = site.Id;
            _activeProfileId = profile.Id;
            var capProfile = profile;

            _accountStripCollapsed = false;
            if (_accountStripBar != null) _accountStripBar.Height = 52;

            string url = profile.GetFullUrl(site);
            string title = profile.Name + " - " + profile.Email + " - PRODUCSTUDIO v5.5.9";

            using (var loading = new LoadingForm($"🚀 Memuat Mesin Browser...\nMengaktifkan lingkungan aman & cookies akun " + profile.Name + "...\n\nJendela kredensial otomatis terpusat."))
            {
                loading.Show(this);
                await Task.Delay(420);
                try { await WebViewManager.OpenAsync(url, title, _cfg.ChromeProfileMode, _cfg.ChromeProfileDir); } catch { }
                if (!string.IsNullOrEmpty(capProfile.RawJson))
                {
                    string safeRaw = new JavaScriptSerializer().Serialize(capProfile.RawJson);
                    string fillCode = "setTimeout(function(){var raw=" + safeRaw + ";var r=document.querySelector('textarea')||document.querySelector('input[placeholder*=\"authorization\"],input[placeholder*=\"Auth\"],input[placeholder*=\"credential\"]');if(r){r.value=raw;r.dispatchEvent(new Event('input',{bubbles:true}));}},1500);";
                    await WebViewManager.ExecuteScript(fillCode);
                }
                loading.Close();
            }
            await DetectActiveFlowAccountAsync();
            RebuildSidebarList();
            RebuildAccountStrip();
            ShowPage("workspace");
            ApplyResponsiveChromeLayout();
        }

        private async Task DetectActiveFlowAccountAsync()
        {
            if (!WebViewManager.IsRunning()) return;
            try
            {
                string code = "(function(){var target=null;document.querySelectorAll('div,span,button').forEach(function(el){ if(['ACTIVE NOW','ACTIVE NOWNOW'].includes((el.textContent||'').trim())){ target=el; } });if(target){var curr=target;while(curr){var email=((curr.innerText||curr.textContent||'').match(/[\\w\\.-]+@[\\w\\.-]+\\.\\w+/i)||[])[0];if(email)return (email.toLowerCase().trim());curr=curr.parentElement;if(!curr||curr.tagName==='BODY')break;}}return '';})()";
                string detectedEmail = await WebViewManager.ExecuteScriptResult(code);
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
            foreach (var s in _cfg.Sites)
                foreach (var p in s.Profiles) { if (p.Id == id) return p; }
            return null;
        }

        private void EnsureWorkspaceNoticeBar()
        {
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
                btnReset.Enabled = false;
                try
                {
                    await WebViewManager.ResetProfileSessionAsync();
                    MessageBox.Show("Sesi lama berhasil dihapus dari database mesin Workspace.\n\nKlik kembali menu akun di sidebar untuk membuat mesin sesi baru yang kebal blokir Shopee.", "Reset Sesi Berhasil - PRODUCSTUDIO v5.5.9", MessageBoxButtons.OK, MessageBoxIcon.Information);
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
                if (ApiClient.CompareSemVer("5.5.13", remoteVersion) >= 0)
                {
                    HideUpdateNoticeBar();
                    return;
                }
                if (string.Equals(_dismissedUpdateVersion, remoteVersion, StringComparison.OrdinalIgnoreCase))
                    return;

                EnsureUpdateNoticeBar();
                if (_appUpdateBar == null) return;

                _pendingUpdateUrl = (downloadUrl ?? "").Trim();
                _appUpdateBar.Tag = remoteVersion;
                
                string vDisplay = remoteVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? remoteVersion : "v" + remoteVersion;
                string noteS = !string.IsNullOrWhiteSpace(notes) ? " — " + notes.Trim() : " — Jalankan Setup.exe ke folder yang sama, akun Google & data tetap aman.";
                _appUpdateLabel.Text = "🚀 Update Baru Tersedia (" + vDisplay + ")" + noteS;

                _appUpdateBar.Visible = true;
                _appUpdateBar.SendToBack();
            }
            catch { }
        }

        private async Task OpenPendingUpdateDownloadAsync()
        {
            try
            {
                string remoteVer = _appUpdateBar != null && _appUpdateBar.Tag != null ? _appUpdateBar.Tag.ToString() : null;
                if (string.IsNullOrWhiteSpace(_pendingUpdateUrl))
                {
                    using (LoadingForm loading = new LoadingForm("📡 Mencari tautan Setup.exe terbaru...\nMohon tunggu sebentar..."))
                    {
                        loading.Show(this);
                        await Task.Delay(250);
                        UpdateInfo info = await UpdateChecker.CheckForNewRelease();
                        loading.Close();
                        if (info != null && info.IsNewer)
                        {
                            _pendingUpdateUrl = info.DownloadUrl;
                            remoteVer = info.RemoteVersion;
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(_pendingUpdateUrl)) return;

                string sourceExeName = Path.GetFileName(_pendingUpdateUrl);
                if (string.IsNullOrWhiteSpace(sourceExeName) || !sourceExeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    sourceExeName = "DigitalPro_Shopee_Setup.exe";

                string installDir = AppDomain.CurrentDomain.BaseDirectory;
                string tempDir = Path.Combine(installDir, "updates", "temp");
                Directory.CreateDirectory(tempDir);
                string dest = Path.Combine(tempDir, sourceExeName);

                string vTxt = string.IsNullOrWhiteSpace(remoteVer) ? "" : " (v" + remoteVer.TrimStart('v', 'V') + ")";
                
                using (LoadingForm dLoad = new LoadingForm("⬇ Mengunduh Template Pembaru Software" + vTxt + "...\nMohon tunggu sebentar..."))
                {
                    dLoad.Show(this);
                    try
                    {
                        await UpdateChecker.DownloadExeTemplateAsync(_pendingUpdateUrl, dest, null, null);
                    }
                    catch (OperationCanceledException) { dLoad.Close(); return; }
                    catch (Exception dex)
                    {
                        dLoad.Close();
                        if (MessageBox.Show("Gagal mengunduh pembaruan:\n\n" + dex.Message + "\n\nBuka halaman Releases di browser sebagai cadangan?", "PRODUCSTUDIO Auto Update", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                        {
                            try { Process.Start(new ProcessStartInfo("https://github.com/sample-owner/sample-app/releases") { UseShellExecute = true }); } catch { }
                        }
                        return;
                    }
                    dLoad.Close();
                }

                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                if (string.IsNullOrEmpty(exePath)) exePath = Path.Combine(installDir, "JarvisAIStudio.exe");
                string oldExeName = Path.GetFileNameWithoutExtension(exePath) + "_old.exe";
                string oldExePath = Path.Combine(installDir, oldExeName);

                string batPath = Path.Combine(tempDir, "update_main_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bat");
                string batContent =
                    "@echo off\r\n" +
                    "setlocal enabledelayedexpansion\r\n" +
                    "cd /d \"" + installDir + "\"\r\n" +
                    "\r\n" +
                    ":: 1. Tunggu sampai APP ini benar-benar ditutup (maksimal 15 detik)\r\n" +
                    "set WAIT_COUNT=0\r\n" +
                    ":WAIT_LOOP\r\n" +
                    "tasklist /FI \"PID eq " + Process.GetCurrentProcess().Id + "\" 2>NUL | find \"" + Process.GetCurrentProcess().Id + "\" >NUL\r\n" +
                    "if !ERRORLEVEL! EQU 0 (\r\n" +
                    "  set /a WAIT_COUNT+=1\r\n" +
                    "  if !WAIT_COUNT! LEQ 15 ( ping -n 2 127.0.0.1 >NUL & goto WAIT_LOOP )\r\n" +
                    ")\r\n" +
                    "ping -n 3 127.0.0.1 >NUL\r\n" +
                    "\r\n" +
                    ":: 2. Backup run.ps1 lama melalui backups utama dan siapkan script pembaru run.ps1\r\n" +
                    "if not exist \"backups\" mkdir \"backups\"\r\n" +
                    "if exist \"run.ps1\" copy /Y \"run.ps1\" \"backups\\run_backup_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".ps1\" >NUL\r\n" +
                    "if exist \"run_new.ps1\" ren \"run_new.ps1\" \"run.ps1\" >NUL 2>&1\r\n" +
                    "\r\n" +
                    ":: 3. Eksekusi aplikasi lewat Launcher\r\n" +
                    "start \"\" \"" + install_vbs_js_safe(installDir) + "\"\r\n" +
                    "\r\n" +
                    ": Hapus pembersih file sementara\r\n" +
                    "del /f /q \"%~f0\" >nul 2>&1\r\n";

                File.WriteAllText(batPath, batContent, System.Text.Encoding.Default);

                try
                {
                    ProcessStartInfo si = new ProcessStartInfo
                    {
                        FileName = batPath,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = installDir
                    };
                    Process.Start(si);
                    Application.Exit();
                }
                catch (Exception sex)
                {
                    MessageBox.Show("Gagal menjalankan file pembaruan:\n" + sex.Message, "Error Pembaruan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex) { MessageBox.Show("Gagal mengunduh installer baru:\n" + ex.Message, "PRODUCSTUDIO Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private static string install_vbs_js_safe(string installDir)
        {
            string js_path = Path.Combine(installDir, "assets", "desktop-app", "native-packager", "src", "ps1Launcher.js");
            string vbs_path = Path.Combine(installDir, "assets", "run-hidden.vbs");
            if (File.Exists(js_path)) return js_path;
            if (File.Exists(vbs_path)) return vbs_path;
            return Path.Combine(installDir, "run.ps1");
        }
    }
}
