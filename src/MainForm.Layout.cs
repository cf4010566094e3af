/*
 * Builds the main window's control tree in one pass and wires every event handler in it. The left
 * sidebar holds a brand header, a scrolling middle and a footer with zoom, WhatsApp, TikTok and
 * account controls. The centre column holds a top bar with navigation and a user menu, two
 * optional strips, a right tab strip with its drawer, and the viewport host. Handlers change the
 * shared `_cfg` object and call `ConfigStore.Save` straight away, and they drive the studio page
 * through `_internalWebView` only after checking that its `CoreWebView2` exists. Docked layout
 * depends on the `BringToFront` calls at the end of `BuildLayout`, which set the z-order that
 * WinForms docks against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Assigns the layout fields, so any code that reads them must run after this; calling it
        /// again would add a second set of controls next to the first. Docked children are laid out
        /// back to front in z-order, so each group ends with explicit BringToFront calls rather
        /// than relying on the order of Controls.Add.
        /// </summary>
        private void BuildLayout()
        {
            // 1. Create Sidebar Container Panel (Dock: Left)
            _sidebarContainer = new Panel
            {
                Dock = DockStyle.Left,
                Width = 266,
                BackColor = UiTheme.BgSidebar
            };
            // Draws a one-pixel divider along the sidebar's right edge; it is redrawn on each
            // paint, so a resize keeps it in place.
            _sidebarContainer.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiTheme.BorderSubtle, 1))
                {
                    // X is Width - 1 because column Width itself is just outside the drawable
                    // area.
                    e.Graphics.DrawLine(pen, _sidebarContainer.Width - 1, 0, _sidebarContainer.Width - 1, _sidebarContainer.Height);
                }
            };
            // Added before the centre column; the BringToFront calls at the end of BuildLayout
            // still decide which of the two is docked first.
            Controls.Add(_sidebarContainer);

            // 1.1. Logo Header
            var logoPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 68,
                BackColor = UiTheme.BgSidebar
            };
            _sidebarContainer.Controls.Add(logoPanel);

            // When BrandName is null a fixed name is used, and the current app version is always
            // appended after " v".
            _lblBrandHeader = new Label
            {
                Text = (_cfg.BrandName ?? "Jarvis AI Studio") + " v" + ConfigStore.CurrentAppVersion,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(12, 10),
                Size = new Size(244, 22),
                AutoEllipsis = true
            };
            logoPanel.Controls.Add(_lblBrandHeader);

            var lblSub = new Label
            {
                Text = _cfg.Subtitle,
                Font = new Font("Segoe UI", 7.6f, FontStyle.Regular),
                ForeColor = UiTheme.TextMuted,
                Location = new Point(12, 39),
                Size = new Size(164, 18),
                AutoEllipsis = true
            };
            logoPanel.Controls.Add(lblSub);

            // The initial fill reflects the saved pinned state, so the button shows that state on
            // startup.
            _btnPin = new RoundedButton
            {
                Text = "PIN",
                FillColor = _cfg.SidebarPinned ? Color.FromArgb(26, 31, 44) : Color.FromArgb(18, 21, 30),
                HoverColor = Color.FromArgb(38, 45, 64),
                BorderColor = Color.FromArgb(40, 46, 66),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 7.6f, FontStyle.Bold),
                Location = new Point(182, 34),
                Size = new Size(72, 26),
                CornerRadius = 8
            };
            // Each click flips the persisted flag, recolours the button and writes the whole
            // config to disk at once.
            _btnPin.Click += (s, e) =>
            {
                _cfg.SidebarPinned = !_cfg.SidebarPinned;
                _btnPin.ForeColor = _cfg.SidebarPinned ? Color.White : UiTheme.TextDim;
                _btnPin.FillColor = _cfg.SidebarPinned ? Color.FromArgb(26, 31, 44) : Color.FromArgb(16, 18, 24);
                // The custom button's colours change without a repaint, so it is invalidated to
                // show them now.
                _btnPin.Invalidate();
                ConfigStore.Save(_cfg);
            };
            logoPanel.Controls.Add(_btnPin);

            // 1.2. Footer Container Panel (Dock: Bottom)
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 150,
                BackColor = UiTheme.BgSidebar
            };
            _sidebarContainer.Controls.Add(footer);

            // Starts from the saved zoom factor; its ValueChanged handler keeps config, the active
            // view and the file in step.
            _zoomSlider = new ModernZoomSlider
            {
                Location = new Point(12, 8),
                Size = new Size(242, 26),
                Value = _cfg.ZoomFactor
            };
            // Runs on every value change, so dragging the slider saves the config once per step,
            // not once at the end.
            _zoomSlider.ValueChanged += (s, e) =>
            {
                _cfg.ZoomFactor = _zoomSlider.Value;
                // The new zoom goes to whichever view is active now; views opened later take it
                // from `_cfg.ZoomFactor`.
                ApplyZoomToActiveWebView();
                ConfigStore.Save(_cfg);
            };
            footer.Controls.Add(_zoomSlider);

            var btnWa = new RoundedButton
            {
                Text = "",
                LeftImage = UiTheme.LoadAssetImage("whatsapp-logo.png"),
                ImageSize = 26,
                FillColor = UiTheme.AccentWhatsApp,
                HoverColor = Color.FromArgb(22, 163, 74),
                Location = new Point(12, 44),
                Size = new Size(46, 46),
                CornerRadius = 12
            };
            btnWa.Click += (s, e) =>
            {
                // The configured number is appended to the link as it is, and the message text is
                // already percent-encoded; the shell opens the link in the default handler.
                Process.Start("https://wa.me/" + _cfg.WhatsAppNumber + "?text=Halo%20Admin%20galveTro%2C%20saya%20butuh%20bantuan%20AI%20Studio");
            };
            footer.Controls.Add(btnWa);

            // TikTok Tooltip setup
            _tikTokTooltip = new ToolTip
            {
                InitialDelay = 250,
                AutoPopDelay = 6000
            };

            // TikTok Promo Card
            _tikTokCard = new TikTokPromoCard
            {
                HandleText = _cfg.SocialHandle,
                OnlineCount = _cfg.OnlineCount,
                Location = new Point(66, 44),
                Size = new Size(188, 46)
            };

            // TikTok Context Menu (Right-Click Support)
            var tiktokMenu = new ContextMenuStrip();
            // Switches the studio page to its dashboard and triggers a live check using whichever
            // of the two check functions the page defines.
            var miCheckLive = new ToolStripMenuItem("🔄 Cek Status LIVE Sekarang");
            miCheckLive.Click += async (s, e) =>
            {
                Log("Mengecek status LIVE @" + _cfg.SocialHandle + "...");
                // The tooltip is shown even when the web view is not ready, in which case no check
                // runs.
                _tikTokTooltip.Show("Mendeteksi status akun @" + _cfg.SocialHandle + "...", _tikTokCard, 14, 34, 2000);
                if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    // Each step is guarded with typeof checks and a try/catch, so a page missing
                    // these functions only writes a console warning.
                    await _internalWebView.ExecuteScriptAsync(@"
try {
  if (typeof nav === 'function') nav('dashboard');
  else { var db = document.getElementById('tab-dashboard'); if (db) db.click(); }
  if (typeof checkTiktokLive === 'function') checkTiktokLive(); else if (typeof detectTikTokStatus === 'function') detectTikTokStatus();
} catch(e) { console.warn(e); }");
                }
            };
            var miEditTiktok = new ToolStripMenuItem("✏️ Ganti Akun TikTok (@username)");
            miEditTiktok.Click += async (s, e) =>
            {
                // The dialog returns an empty string on Cancel or close, which the whitespace
                // check below treats as "no change".
                string newHandle = PromptTikTokHandle("Masukkan username TikTok tanpa simbol @ (contoh: tokosaya.id):", "Ganti Akun TikTok", _cfg.SocialHandle);
                if (!string.IsNullOrWhiteSpace(newHandle))
                {
                    // Surrounding spaces and any leading @ characters are removed, so " @shop " is
                    // stored as "shop".
                    _cfg.SocialHandle = newHandle.Trim().TrimStart('@');
                    _tikTokCard.HandleText = _cfg.SocialHandle;
                    _tikTokCard.Invalidate();
                    ConfigStore.Save(_cfg);
                    Log("Akun TikTok diupdate menjadi @" + _cfg.SocialHandle);
                    if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                    {
                        // JavaScriptSerializer.Serialize turns the handle into a quoted JavaScript
                        // string literal, so quotes in it cannot break out of the script; the link
                        // text becomes '@' plus that string.
                        var js = @"
(function(){
  const link = document.getElementById('tt-link') || document.querySelector('a[href*=""tiktok.com""]');
  if(link) link.textContent = '@' + " + new JavaScriptSerializer().Serialize(_cfg.SocialHandle) + @";
})()";
                        // Updates only the link text in the page already loaded; a page loaded
                        // later gets the handle from its own source.
                        await _internalWebView.ExecuteScriptAsync(js);
                    }
                }
            };
            var miSimLive = new ToolStripMenuItem("🟢 Simulasi Tampilan LIVE (Preview)");
            miSimLive.Click += (s, e) =>
            {
                // Flips the card between live and not live, keeping the configured online count.
                UpdateTikTokCardUi(!_tikTokCard.IsLive, _cfg.OnlineCount);
                // While the preview is on, the live-status timer leaves the card alone.
                _tikTokSimulateLive = _tikTokCard.IsLive;
                Log("Mock Preview LIVE TikTok Card: " + (_tikTokCard.IsLive ? "AKTIF" : "MATI"));
            };
            // The separator sets the preview toggle apart from the two actions that work on the
            // real account.
            tiktokMenu.Items.AddRange(new ToolStripItem[] { miCheckLive, miEditTiktok, new ToolStripSeparator(), miSimLive });
            _tikTokCard.ContextMenuStrip = tiktokMenu;

            // TikTok Left Click = Chat Dev Admin / Buka Profil TikTok
            _tikTokCard.Click += async (s, e) =>
            {
                // Both URLs are rebuilt on each click from the current handle, so a handle change
                // applies at once.
                string liveUrl = "https://www.tiktok.com/@" + _cfg.SocialHandle + "/live";
                string profileUrl = "https://www.tiktok.com/@" + _cfg.SocialHandle;

                // A card shown as live (including the preview state) opens the live page;
                // otherwise it opens the admin chat inside the app.
                if (_tikTokCard.IsLive)
                {
                    Log("Membuka Live @" + _cfg.SocialHandle + " di Browser...");
                    _tikTokTooltip.Show("Membuka Live @" + _cfg.SocialHandle + " di Browser...", _tikTokCard, 14, 34, 1800);
                    // The first attempt passes the URL straight to Process.Start; if that throws,
                    // it retries with UseShellExecute set explicitly so the shell opens the URL in
                    // the default browser.
                    try { Process.Start(liveUrl); } catch { Process.Start(new ProcessStartInfo { FileName = liveUrl, UseShellExecute = true }); }
                }
                else
                {
                    Log("Menyapa Admin/Dev via Embed Chat Dev...");
                    _tikTokTooltip.Show("Membuka embed chat dev @" + _cfg.SocialHandle + "...", _tikTokCard, 14, 34, 1800);
                    // Force switch to central column and instantly show embed chat dev overlay
                    await SwitchToCentralColumnTabAsync(profileUrl);
                    // This script goes to the studio page in `_internalWebView`, not to the view
                    // that just navigated, and it is not awaited.
                    ExecuteJarvisJsSafe(
                        "if(typeof focusAndScrollToAdminChat === 'function') focusAndScrollToAdminChat();" +
                        " else{var ov=document.getElementById('jv3-dev-chat-overlay'); if(ov) ov.classList.add('jv3-show');}");
                }
            };
            // The card always starts in the not-live state, whatever it last showed.
            UpdateTikTokCardUi(false, _cfg.OnlineCount);
            footer.Controls.Add(_tikTokCard);

            // Premium Aktif / Change Account button
            var btnAcc = new RoundedButton
            {
                Text = "Premium Aktif",
                FillColor = UiTheme.AccentPurple,
                HoverColor = UiTheme.AccentPurpleBright,
                ForeColor = Color.FromArgb(226, 218, 250),
                Font = new Font("Segoe UI", 9.2f, FontStyle.Bold),
                Location = new Point(12, 100),
                Size = new Size(242, 38),
                CornerRadius = 10
            };
            // Only opens the account dialog; the label "Premium Aktif" is fixed here and is not
            // updated from this handler.
            btnAcc.Click += (s, e) => OpenAccountDialog();
            footer.Controls.Add(btnAcc);

            // 2. Scrollable Sidebar
            _sidebarScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = UiTheme.BgSidebar
            };
            // Filled last: once logo (Top) and footer (Bottom) are brought forward before it, the
            // Fill panel takes only the height between them.
            _sidebarContainer.Controls.Add(_sidebarScroll);
            logoPanel.BringToFront();
            footer.BringToFront();
            // As the front-most Fill child it is docked last; without this it could sit under the
            // header or footer.
            _sidebarScroll.BringToFront();

            // 3. Central Column Panel (Dock: Fill)
            _centerColumn = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.BgWindow
            };
            Controls.Add(_centerColumn);

            // 3.1. Top Bar
            _topBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 62,
                BackColor = UiTheme.BgTopBar
            };
            // Draws a one-pixel bottom border at Height - 1 to divide the top bar from the content
            // below.
            _topBar.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiTheme.BorderSubtle, 1))
                {
                    e.Graphics.DrawLine(pen, 0, _topBar.Height - 1, _topBar.Width, _topBar.Height - 1);
                }
            };
            _centerColumn.Controls.Add(_topBar);

            // The Padding of 7 top and bottom makes the card inside it 48 pixels tall in the
            // 62-pixel bar, and 6 left plus 14 right leave it 230 pixels wide.
            _userPill = new Panel
            {
                Dock = DockStyle.Right,
                Width = 250,
                BackColor = Color.Transparent,
                Padding = new Padding(6, 7, 14, 7),
                Cursor = Cursors.Hand
            };
            _userCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(18, 21, 30),
                Cursor = Cursors.Hand
            };
            // Paints a rounded card, a round avatar with a person glyph and a chevron; the Panel's
            // square background stays visible outside the rounded path.
            _userCard.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // One pixel is taken off each size so the 1-pixel border path lies fully inside
                // the control.
                var outer = new Rectangle(0, 0, _userCard.Width - 1, _userCard.Height - 1);
                using (var path = UiTheme.CreateRoundRect(outer, 22))
                {
                    using (var fillBrush = new SolidBrush(Color.FromArgb(18, 21, 30)))
                    {
                        e.Graphics.FillPath(fillBrush, path);
                    }
                    using (var borderPen = new Pen(Color.FromArgb(44, 50, 68), 1f))
                    {
                        e.Graphics.DrawPath(borderPen, path);
                    }
                }

                // Centred vertically: with the 48-pixel card height the avatar's top is (48 - 30)
                // / 2 = 9.
                var avatarR = new Rectangle(9, (_userCard.Height - 30) / 2, 30, 30);
                using (var br = new SolidBrush(Color.FromArgb(28, 33, 46)))
                {
                    e.Graphics.FillEllipse(br, avatarR);
                }
                using (var pen = new Pen(Color.FromArgb(62, 72, 96), 1f))
                {
                    e.Graphics.DrawEllipse(pen, avatarR);
                }

                using (var avatarFont = new Font("Segoe UI", 9.5f))
                {
                    TextRenderer.DrawText(e.Graphics, "👤", avatarFont, avatarR, Color.FromArgb(180, 192, 210),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                // The chevron sits 16 pixels from the right edge, at x = 214 for a 230-pixel card,
                // clear of the labels, which end at x = 202.
                UiTheme.DrawChevron(e.Graphics, _userCard.Width - 16, _userCard.Height / 2f, true, UiTheme.TextMuted);
            };
            _userPill.Controls.Add(_userCard);
            _topBar.Controls.Add(_userPill);

            // The three text labels are stacked at y 4, 17 and 30 beside the avatar and cut off
            // with an ellipsis when the text is too long.
            _lblUserEmail = new Label
            {
                Text = _cfg.UserEmail,
                Font = new Font("Segoe UI", 7.6f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(46, 4),
                Size = new Size(156, 14),
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            _userCard.Controls.Add(_lblUserEmail);

            _lblUserPlan = new Label
            {
                Text = _cfg.PlanLabel,
                Font = new Font("Segoe UI", 6.8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240),
                BackColor = Color.Transparent,
                Location = new Point(46, 17),
                Size = new Size(156, 13),
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            _userCard.Controls.Add(_lblUserPlan);

            _lblUserExpiry = new Label
            {
                Text = _cfg.ExpiryText,
                Font = new Font("Segoe UI", 6.6f, FontStyle.Regular),
                ForeColor = UiTheme.TextMuted,
                BackColor = Color.Transparent,
                Location = new Point(46, 30),
                Size = new Size(156, 13),
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            _userCard.Controls.Add(_lblUserExpiry);

            // A fixed-size dark menu with one entry; AutoSize is off so the given 228x42 size is
            // kept.
            var userMenu = new ContextMenuStrip
            {
                Renderer = new DarkLogoutMenuRenderer(),
                ShowImageMargin = false,
                BackColor = Color.FromArgb(20, 23, 33),
                AutoSize = false,
                Size = new Size(228, 42),
                Padding = new Padding(4)
            };
            var miLogout = new ToolStripMenuItem("Logout")
            {
                ForeColor = Color.FromArgb(248, 113, 113),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = false,
                Size = new Size(218, 32),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0)
            };
            // Logout goes through ConfirmAndLogout, which presumably asks for confirmation first.
            miLogout.Click += (s, e) => ConfirmAndLogout();
            userMenu.Items.Add(miLogout);

            // Opens the menu at a fixed spot near the top-right of the working area of the monitor
            // that holds the form, not under the card.
            EventHandler userTriggerHandler = (s, e) =>
            {
                var screen = Screen.FromControl(this);
                // For example, a working area whose right edge is 1920 puts the menu at x = 1920 -
                // 228 - 48 = 1644, and at y = top + 8.
                int x = screen.WorkingArea.Right - userMenu.Width - 48;
                int y = screen.WorkingArea.Top + 8;
                userMenu.Show(new Point(x, y));
            };
            // The labels cover most of the card, so the same handler is attached to each of them;
            // otherwise clicks on the text would open nothing.
            _userCard.Click += userTriggerHandler;
            _lblUserEmail.Click += userTriggerHandler;
            _lblUserPlan.Click += userTriggerHandler;
            _lblUserExpiry.Click += userTriggerHandler;

            // WrapContents is false, so the buttons and site label stay on one row, and anything
            // past the bar's width is cut off instead of wrapping.
            _navFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(12, 13, 0, 0),
                BackColor = Color.Transparent
            };
            _topBar.Controls.Add(_navFlow);
            // Brought in front of the right-docked user pill so the Fill panel is docked last and
            // takes only the space to its left.
            _navFlow.BringToFront();

            _topNavTip = new ToolTip();

            // Toggle Sidebar Button [☰]
            _btnTopToggle = CreateTopNavBtn("☰", Color.FromArgb(20, 24, 34), UiTheme.BgCardHover, 38);
            _topNavTip.SetToolTip(_btnTopToggle, "Tampilkan / Sembunyikan Sidebar Kiri");
            // Shows or hides the sidebar. In a narrow window the choice is saved as a compact-mode
            // override; in a wide window both auto flags are cleared.
            _btnTopToggle.Click += (s, e) =>
            {
                _sidebarVisible = !_sidebarVisible;
                _sidebarContainer.Visible = _sidebarVisible;
                // 960 is the client-width cutoff used here to tell compact from full layout.
                if (ClientSize.Width < 960)
                {
                    // For example, showing the sidebar at a width of 800 sets the manual flag true
                    // and the auto-collapsed flag false, so the responsive layout keeps it
                    // visible.
                    _manualSidebarInCompact = _sidebarVisible;
                    _autoSidebarCollapsed = !_sidebarVisible;
                }
                else
                {
                    _autoSidebarCollapsed = false;
                    _manualSidebarInCompact = false;
                }
                // Called after the flags are set, so the layout is recomputed from the new state.
                ApplyResponsiveChromeLayout();
            };
            _navFlow.Controls.Add(_btnTopToggle);

            // Nav group (PROMT+, App+, TUTORIAL, SHOP, RESELLER)
            _btnTopPrompt = CreateTopNavBtn("📚 PROMT+", Color.FromArgb(20, 24, 34), UiTheme.BgCardHover, 96);
            // Each nav button passes a fixed key to SwitchSourceSmoothAsync, and the keys must
            // match its string checks exactly.
            _topNavTip.SetToolTip(_btnTopPrompt, "PROMT+");
            _btnTopPrompt.Click += async (s, e) => await SwitchSourceSmoothAsync("promts");
            _navFlow.Controls.Add(_btnTopPrompt);

            _btnTopAppPlus = CreateTopNavBtn("App+", Color.FromArgb(20, 24, 34), UiTheme.BgCardHover, 68);
            _topNavTip.SetToolTip(_btnTopAppPlus, "App+");
            _btnTopAppPlus.Click += async (s, e) => await SwitchSourceSmoothAsync("tools");
            _navFlow.Controls.Add(_btnTopAppPlus);

            _btnTopKelas = CreateTopNavBtn("📖 TUTORIAL", Color.FromArgb(20, 24, 34), UiTheme.BgCardHover, 110);
            _topNavTip.SetToolTip(_btnTopKelas, "TUTORIAL");
            _btnTopKelas.Click += async (s, e) => await SwitchSourceSmoothAsync("tutorial");
            _navFlow.Controls.Add(_btnTopKelas);

            _btnTopShop = CreateTopNavBtn("🛒 SHOP", Color.FromArgb(20, 24, 34), UiTheme.BgCardHover, 84);
            _topNavTip.SetToolTip(_btnTopShop, "SHOP");
            _btnTopShop.Click += async (s, e) => await SwitchSourceSmoothAsync("shop");
            _navFlow.Controls.Add(_btnTopShop);

            _btnTopReseller = CreateTopNavBtn("🤝 RESELLER", Color.FromArgb(20, 24, 34), UiTheme.BgCardHover, 114);
            _topNavTip.SetToolTip(_btnTopReseller, "RESELLER");
            _btnTopReseller.Click += async (s, e) => await SwitchSourceSmoothAsync("reseller");
            _navFlow.Controls.Add(_btnTopReseller);

            // Active workspace header ("Site · Profile" or the open page's title).
            _lblSite = new Label
            {
                AutoSize = true,
                Font = UiTheme.FontSmallBold,
                ForeColor = UiTheme.TextMuted,
                BackColor = Color.Transparent,
                Margin = new Padding(12, 10, 0, 0)
            };
            // Added last so it follows the buttons; it starts empty, and
            // UpdateActiveWorkspaceHeader sets its text.
            _navFlow.Controls.Add(_lblSite);

            // Account strip (dock TOP on page, below top bar)
            _accountStripBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 58,
                BackColor = Color.FromArgb(12, 15, 23),
                Visible = IsProfileBarLayout()
            };
            _accountStripBar.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiTheme.BorderSubtle, 1))
                {
                    e.Graphics.DrawLine(pen, 0, _accountStripBar.Height - 1, _accountStripBar.Width, _accountStripBar.Height - 1);
                }
            };
            // Fills the strip with its controls before it is added to the column.
            BuildAccountStripChrome();
            _centerColumn.Controls.Add(_accountStripBar);

            // App+ workspace bar (shown above viewport)
            _appPlusRunnerBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(12, 14, 21),
                Visible = false
            };
            _appPlusRunnerBar.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiTheme.BorderSubtle, 1)) { e.Graphics.DrawLine(pen, 0, _appPlusRunnerBar.Height - 1, _appPlusRunnerBar.Width, _appPlusRunnerBar.Height - 1); }
            };
            BuildAppPlusRunnerBar();
            _centerColumn.Controls.Add(_appPlusRunnerBar);

            // 3.2. Right Tab Strip
            _rightTabStrip = new Panel
            {
                Dock = DockStyle.Right,
                Width = 28,
                BackColor = Color.Black
            };
            // A 28-pixel black strip that holds the vertical tabs and the drawer's close button;
            // it is positioned by its Resize handler, not by docking.
            _centerColumn.Controls.Add(_rightTabStrip);

            // Hidden at first; the X glyph is drawn by the Paint handler below, since Text is
            // empty.
            _btnCloseDrawer = new RoundedButton
            {
                Text = "",
                FillColor = Color.FromArgb(24, 28, 40),
                HoverColor = Color.FromArgb(52, 60, 84),
                BorderColor = Color.FromArgb(110, 122, 152),
                ForeColor = Color.White,
                Size = new Size(24, 24),
                CornerRadius = 12,
                HorizontalPadding = 0,
                Visible = false
            };
            _btnCloseDrawer.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Centre of a 24-pixel button: (24 - 1) / 2 = 11.5, so each arm runs from 7.3 to
                // 15.7 on both axes.
                float cx = (_btnCloseDrawer.Width - 1) / 2.0f;
                float cy = (_btnCloseDrawer.Height - 1) / 2.0f;
                float armLen = 4.2f;
                using (var xPen = new Pen(Color.White, 2.0f))
                {
                    // Round caps keep the short strokes from looking clipped at their ends.
                    xPen.StartCap = LineCap.Round;
                    xPen.EndCap = LineCap.Round;
                    e.Graphics.DrawLine(xPen, cx - armLen, cy - armLen, cx + armLen, cy + armLen);
                    e.Graphics.DrawLine(xPen, cx + armLen, cy - armLen, cx - armLen, cy + armLen);
                }
            };
            _btnCloseDrawer.Click += (s, e) => CloseRightDrawer();
            _rightTabStrip.Controls.Add(_btnCloseDrawer);

            _tabAvatar = new VerticalTabButton
            {
                Text = "GALERI",
                TabColor = UiTheme.AccentPink,
                TabHoverColor = Color.FromArgb(236, 72, 153),
                Size = new Size(28, 86),
                AllowDrop = true
            };
            // Opens or closes the drawer on its AVATAR view.
            _tabAvatar.Click += async (s, e) =>
            {
                await ToggleRightDrawerAsync("AVATAR");
            };
            _tabAvatar.DragEnter += (s, e) =>
            {
                // Accepts files, HTML, text and bitmaps. For any other data Effect stays None, so
                // Windows shows a no-drop cursor and DragDrop never fires.
                if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Html) ||
                    e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Bitmap))
                {
                    e.Effect = DragDropEffects.Copy;
                    // Turns the tab lighter while something droppable hovers over it, as a drop
                    // hint.
                    _tabAvatar.TabColor = Color.FromArgb(244, 114, 182);
                    _tabAvatar.Invalidate();
                }
            };
            _tabAvatar.DragLeave += (s, e) =>
            {
                _tabAvatar.TabColor = UiTheme.AccentPink;
                _tabAvatar.Invalidate();
            };
            _tabAvatar.DragDrop += async (s, e) =>
            {
                // The colour is reset here too, because a finished drop raises DragDrop instead of
                // DragLeave.
                _tabAvatar.TabColor = UiTheme.AccentPink;
                _tabAvatar.Invalidate();
                // The dropped data object is handed on as it is; HandleTabAvatarDropAsync picks
                // the format.
                await HandleTabAvatarDropAsync(e.Data);
            };
            _rightTabStrip.Controls.Add(_tabAvatar);

            _tabAiStudio = new VerticalTabButton
            {
                Text = "AI STUDIO",
                TabColor = UiTheme.AccentPurpleBright,
                TabHoverColor = Color.FromArgb(157, 118, 252),
                Size = new Size(28, 94)
            };
            _tabAiStudio.Click += async (s, e) =>
            {
                Log("Opening AI Studio Composer...");
                // The toast notifier may not exist yet, so it is called with ?. and skipped when
                // null.
                _toastNotifier?.Show("Membuka composer AI Studio...", UiTheme.AccentPurpleBright, 1800);

                if (_internalWebView != null && _internalWebView.CoreWebView2 != null)
                {
                    // Uses the page's nav function when there is one; otherwise it clicks the
                    // loader tab found by attribute (case-insensitive match) or by id.
                    await _internalWebView.ExecuteScriptAsync(@"
try {
  if (typeof nav === 'function') {
    nav('aistudio');
  } else {
    var tab = document.querySelector('[data-roy-tab=""loader"" i], #tabLoaderBtn');
    if (tab) tab.click();
  }
} catch(e) { console.warn(e); }");
                }
                // The drawer is closed whether or not the script ran, so the composer is not
                // hidden behind it.
                CloseRightDrawer();
            };
            _rightTabStrip.Controls.Add(_tabAiStudio);

            _tabTools = new VerticalTabButton
            {
                Text = "TOOLS",
                TabColor = UiTheme.AccentTeal,
                TabHoverColor = Color.FromArgb(20, 184, 166),
                Size = new Size(28, 84),
                AllowDrop = true
            };
            _tabTools.Click += async (s, e) =>
            {
                await ToggleRightDrawerAsync("TOOLS");
            };
            _tabTools.DragEnter += (s, e) =>
            {
                // Unlike the gallery tab, Tools does not accept bitmap data, only files, text and
                // HTML.
                if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.UnicodeText) || e.Data.GetDataPresent(DataFormats.Html))
                {
                    e.Effect = DragDropEffects.Copy;
                    _tabTools.TabColor = Color.FromArgb(45, 212, 191);
                    _tabTools.Invalidate();
                }
            };
            _tabTools.DragLeave += (s, e) =>
            {
                _tabTools.TabColor = UiTheme.AccentTeal;
                _tabTools.Invalidate();
            };
            _tabTools.DragDrop += async (s, e) =>
            {
                _tabTools.TabColor = UiTheme.AccentTeal;
                _tabTools.Invalidate();
                // Resets the highlight before awaiting the handler, so the tab looks normal while
                // the drop is processed.
                await HandleTabToolsDropAsync(e.Data);
            };
            _rightTabStrip.Controls.Add(_tabTools);

            // The two JSON tabs are built by a shared helper; the last argument differs per tab.
            _tabProject = CreateRightJsonTab("PROJECT", "PROJECT", Color.FromArgb(16, 185, 129), Color.FromArgb(52, 211, 153), 86, "project");
            _rightTabStrip.Controls.Add(_tabProject);

            _tabScene = CreateRightJsonTab("HASIL SCENE", "SCENE", Color.FromArgb(220, 38, 38), Color.FromArgb(239, 68, 68), 102, "scene");
            _rightTabStrip.Controls.Add(_tabScene);

            // Stacks the five tabs 5 pixels apart, centred vertically, with the close button 28
            // pixels above the first. This runs only on Resize, so it needs a size change after
            // docking.
            _rightTabStrip.Resize += (s, e) =>
            {
                var tabs = new VerticalTabButton[] { _tabAvatar, _tabAiStudio, _tabTools, _tabProject, _tabScene };
                int totalTabsHeight = 0;
                // Total height adds every tab plus one 5-pixel gap before each tab after the
                // first.
                for (int i = 0; i < tabs.Length; i++) totalTabsHeight += tabs[i].Height + (i > 0 ? 5 : 0);
                // The stack's top never goes above 36, leaving room for the close button; for
                // example, 400 pixels of tabs on a 500-pixel strip start at 50, while on a
                // 420-pixel strip the computed 10 is raised to 36.
                int startY = Math.Max(36, (_rightTabStrip.Height - totalTabsHeight) / 2);
                // The close button sits 28 pixels above the stack but never higher than y = 6: 50
                // gives 22, and 36 gives 8.
                _btnCloseDrawer.Location = new Point(2, Math.Max(6, startY - 28));
                int currentY = startY;
                for (int i = 0; i < tabs.Length; i++)
                {
                    tabs[i].Location = new Point(0, currentY);
                    currentY += tabs[i].Height + 5;
                }
            };

            // 3.3. Right Drawer Panel
            _rightDrawer = new Panel
            {
                Dock = DockStyle.Right,
                Width = 370,
                BackColor = Color.White,
                Visible = false
            };
            _rightDrawer.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240), 1))
                {
                    // A light one-pixel line on the drawer's left edge divides it from the dark
                    // viewport.
                    e.Graphics.DrawLine(pen, 0, 0, 0, _rightDrawer.Height);
                }
            };
            _centerColumn.Controls.Add(_rightDrawer);

            // 3.4. Viewport Host Panel (Dock: Fill)
            _viewportHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black
            };
            _centerColumn.Controls.Add(_viewportHost);
            // Called after the viewport host exists, since the notice bar is presumably placed in
            // or relative to it.
            EnsureWorkspaceNoticeBar();

            // Fills the viewport host with a loading message until the web content is shown.
            _lblStatusOverlay = new Label
            {
                Text = "Memuat Jarvis AI Studio Engine (Chromium WebView2)...",
                ForeColor = UiTheme.TextMuted,
                Font = UiTheme.FontNormal,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = UiTheme.BgWindow
            };
            _viewportHost.Controls.Add(_lblStatusOverlay);

            // Sets the centre column's z-order from back to front, so docking runs top bar,
            // account strip, App+ bar, drawer, tab strip and then the Fill viewport. The three
            // strips span the full width, the drawer takes the right edge, and the tab strip sits
            // just left of it.
            _topBar.BringToFront();
            _accountStripBar.BringToFront();
            _appPlusRunnerBar.BringToFront();
            _rightDrawer.BringToFront();
            _rightTabStrip.BringToFront();
            // The viewport is front-most among its siblings, so it is docked last and fills only
            // what remains.
            _viewportHost.BringToFront();
            _sidebarContainer.BringToFront();
            // Centre column in front of sidebar: the sidebar takes the left edge first, and the
            // Fill column takes the rest of the form.
            _centerColumn.BringToFront();
        }

        /// <summary>
        /// The top navigation: each key opens its internal page.
        /// </summary>
        private async Task SwitchSourceSmoothAsync(string source)
        {
            // Keys are matched exactly and case-sensitively; any other key falls through every
            // branch and does nothing. The prompt and tutorial openers get an empty string.
            if (source == "promts") await OpenPromptLibraryInAppAsync("");
            else if (source == "tools") await ShowAppPlusTabAsync();
            else if (source == "tutorial") await OpenKelasInAppAsync("");
            else if (source == "shop") await OpenShopInAppAsync();
            else if (source == "reseller") await OpenResellerInAppAsync();
        }

        /// <summary>
        /// Shows the workspace column and opens the URL in its current view, or in the browser
        /// when no view is ready.
        /// </summary>
        private async Task SwitchToCentralColumnTabAsync(string url)
        {
            // Shows the workspace column first, so the view picked next is the one the user sees.
            ShowActiveOrHome();
            WebView2 wv = GetCurrentWebView();
            if (wv != null && wv.CoreWebView2 != null)
            {
                // Navigate only starts loading; the method returns at once without waiting for the
                // page.
                wv.CoreWebView2.Navigate(url);
                return;
            }
            // Without a ready view the URL is handed to the shell, and any failure to start it is
            // ignored.
            try { Process.Start(url); } catch { }
            // Reached only on the browser path; the Navigate path returns before any await.
            await Task.Yield();
        }

        /// <summary>Runs a script in the studio's own page; failures are ignored.</summary>
        private void ExecuteJarvisJsSafe(string js)
        {
            // Does nothing until the studio view's CoreWebView2 has been created.
            if (_internalWebView == null || _internalWebView.CoreWebView2 == null) return;
            // The task is discarded, so only exceptions thrown while starting the call are caught;
            // the script's result and any later failure are not observed.
            try { _ = _internalWebView.CoreWebView2.ExecuteScriptAsync(js); } catch { }
        }

        /// <summary>
        /// Sets the header label in the top nav; a null title clears it, and before BuildLayout has
        /// run the call does nothing.
        /// </summary>
        private void UpdateActiveWorkspaceHeader(string title)
        {
            if (_lblSite != null) _lblSite.Text = title ?? "";
        }

        /// <summary>
        /// Shows a small modal input dialog owned by the main form and returns the typed text on
        /// OK, or an empty string on Cancel or close. The text is not trimmed; the caller does
        /// that.
        /// </summary>
        private string PromptTikTokHandle(string prompt, string title, string defaultValue)
        {
            // The using block disposes the dialog and its child controls after ShowDialog returns,
            // once the text has been read.
            using (var dlg = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(360, 120)
            })
            {
                var lbl = new Label { Text = prompt, Location = new Point(12, 10), Size = new Size(336, 34) };
                var txt = new TextBox { Text = defaultValue ?? "", Location = new Point(12, 48), Size = new Size(336, 22) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 82), Size = new Size(75, 26) };
                var cancel = new Button { Text = "Batal", DialogResult = DialogResult.Cancel, Location = new Point(273, 82), Size = new Size(75, 26) };
                dlg.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
                // Enter triggers OK and Esc triggers Cancel through these two properties.
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // txt.Text is read before the using block disposes the dialog.
                return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text : "";
            }
        }
    }
}
