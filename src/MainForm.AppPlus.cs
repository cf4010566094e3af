/*
 * Drives the App+ area. It shows an internal page built from the Flow sessions and App+ tools in
 * the config, runs each tool in a WebView2 view cached by session and URL, and can open a tool in
 * a separate window with split and full-size buttons. The internal page gets its data through the
 * query string of a local HTML file. Launched views share the `_webViews` cache with the rest of
 * the form. Popup views are kept in `_appPlusPopups`, ordered so that the most recently loaded or
 * activated window is last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Threading.Tasks;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        private async Task ShowAppPlusTabAsync()
        {
            SetActiveTopView("app");
            // The discarded task starts the catalog sync without awaiting it, so the page below is
            // built from whatever the config holds at this moment.
            _ = SyncCloudflareCatalogAsync(true);
            _showingInternalPage = true;
            _accountStripBar.Visible = false;
            _appPlusRunnerBar.Visible = false;
            _sidebarVisible = true;
            _sidebarContainer.Visible = true;

            HideAllWebViews();
            await EnsureInternalWebViewAsync();
            // A view whose start is still running (or failed) has no core to navigate yet.
            if (_internalWebView.CoreWebView2 == null) return;

            // Only profiles of the site whose Id is "flow" become sessions. Each session has an id
            // and a label, and the label is the email or, if the email is empty, the name.
            var flowSessions = new List<Dictionary<string, string>>();
            foreach (var site in _cfg.Sites)
            {
                if (site.Id != "flow") continue;
                foreach (var p in site.Profiles)
                {
                    var item = new Dictionary<string, string>();
                    item["id"] = p.Id;
                    item["label"] = !string.IsNullOrEmpty(p.Email) ? p.Email : p.Name;
                    flowSessions.Add(item);
                }
            }

            // With no Flow profiles the page still gets one entry, a default "flow_1" session.
            if (flowSessions.Count == 0)
            {
                var placeholder = new Dictionary<string, string>();
                placeholder["id"] = "flow_1";
                placeholder["label"] = "Google (Flow) 1";
                flowSessions.Add(placeholder);
            }

            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-plus.html");
            if (File.Exists(filePath))
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Both JSON payloads are percent-encoded so that characters such as & or = inside
                // labels or tool data cannot split the query string. For example, a label "a&b"
                // travels as "a%26b".
                string sessionsJson = Uri.EscapeDataString(serializer.Serialize(flowSessions));
                string toolsJson = Uri.EscapeDataString(serializer.Serialize(_cfg.AppPlusTools ?? new List<AppPlusToolItem>()));
                // The result of BuildApiQueryParams is appended as-is after the tools parameter,
                // and no separator is added here.
                string localUri =
                    new Uri(filePath).AbsoluteUri +
                    "?sessions=" + sessionsJson + "&tools=" + toolsJson + BuildApiQueryParams();
                _internalWebView.CoreWebView2.Navigate(localUri);
            }
            else
            {
                // If app-plus.html is missing from the application folder, an inline message page
                // is shown instead.
                _internalWebView.CoreWebView2.NavigateToString(
                    "<html><body style='background:#080b12;color:#fff;font-family:Segoe UI;padding:40px;'><h2>App+</h2><p>File app-plus.html tidak ditemukan.</p></body></html>");
            }

            // The internal view is brought in front of any tool views hidden earlier.
            _lblStatusOverlay.Visible = false;
            _internalWebView.Visible = true;
            _internalWebView.BringToFront();
        }

        public async Task LaunchAppPlusToolAsync(string title, string url, string sessionId)
        {
            // Launches from App+ always run with the "app" source key.
            await LaunchCanvasHereAsync("app", title, url, sessionId);
        }

        public async Task LaunchCanvasHereAsync(string sourceKey, string title, string url, string sessionId)
        {
            // Any source key other than "shop" is treated as "app". This choice sets the
            // back-button text and the highlighted top view.
            _activeRunnerSource = sourceKey == "shop" ? "shop" : "app";
            if (_btnAppPlusRunnerBack != null)
            {
                _btnAppPlusRunnerBack.Text = (_activeRunnerSource == "shop" ? "← SHOP" : "App+");
            }
            SetActiveTopView(_activeRunnerSource);
            _showingInternalPage = false;
            _accountStripBar.Visible = false;
            _sidebarVisible = false;
            _sidebarContainer.Visible = false;

            RefreshAppPlusRunnerBar(title, url, sessionId);
            HideAllWebViews();

            string targetUrl = url;
            if (!targetUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !targetUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !targetUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, targetUrl);
                if (File.Exists(localPath))
                {
                    targetUrl = new Uri(localPath).AbsoluteUri;
                }
            }

            // The cache key joins the session id with the absolute hash of the resolved URL.
            // Launching the same URL under the same session reuses one view, while a different URL
            // or session gets its own view.
            string profileKey = "appplus_" + sessionId + "_" + Math.Abs(targetUrl.GetHashCode());
            _activeProfileId = profileKey;

            WebView2 webView;

            // The new view is stored in the cache before its async start, so a second launch
            // during the start finds it and takes the else-branch.
            if (!_webViews.TryGetValue(profileKey, out webView))
            {
                _lblStatusOverlay.Text = "Memuat " + title + "...";
                _lblStatusOverlay.Visible = true;
                _lblStatusOverlay.BringToFront();

                webView = new WebView2();
                webView.Dock = DockStyle.Fill;
                webView.DefaultBackgroundColor = UiTheme.BgWindow;
                _viewportHost.Controls.Add(webView);
                _webViews[profileKey] = webView;

                // The browser environment is looked up by session id before the core is started.
                CoreWebView2Environment env = await GetOrCreateProfileEnvAsync(sessionId);
                try
                {
                    await webView.EnsureCoreWebView2Async(env);
                }
                catch
                {
                    // A view that failed to start leaves the cache, so the next launch starts afresh.
                    DisposeProfileWebView(profileKey);
                    throw;
                }
                // Settings and handlers can only be attached once the core exists. They are set
                // before the first navigation so that they apply to it.
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Pages this tool opens in a new window stay in the studio: they open in App+ here.
                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                AttachCanvasContextMenuGuard(webView.CoreWebView2);
                AttachAvatarCaptureHandlers(webView.CoreWebView2, title, targetUrl);
                await CanvasHelper.AttachCleanerAsync(webView);
                // Zoom comes from the config once, at creation. Reused views keep the zoom they
                // already have.
                webView.ZoomFactor = _cfg.ZoomFactor;

                webView.CoreWebView2.Navigate(targetUrl);
            }
            else if (webView.CoreWebView2 != null)
            {
                // A view still starting navigates to this same URL once its start completes.
                webView.CoreWebView2.Navigate(targetUrl);
            }

            // The view is shown even if it is still starting, and the overlay is cleared here in
            // both branches.
            _lblStatusOverlay.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
        }

        private async Task OpenAppPlusSplitWindow(string title, string url, string sessionId)
        {
            // The environment is resolved before the form is built, so every handler below
            // captures the same env.
            CoreWebView2Environment env = await GetOrCreateProfileEnvAsync(sessionId);
            var popup = new Form();
            popup.Text = title + " — Jarvis AI Studio";
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Width is 62% of the working area, clamped to 540–1280, and height is the area height
            // minus 40, clamped to 520–820. For example, a 1920×1040 area gives 1190×820, and an
            // 800-wide area gives 540 because 496 is below the minimum.
            int popupW = Math.Min(Math.Max(540, (int)(area.Width * 0.62)), 1280);
            int popupH = Math.Min(Math.Max(520, area.Height - 40), 820);
            popup.Size = new Size(popupW, popupH);
            popup.MinimumSize = new Size(360, 420);
            popup.StartPosition = FormStartPosition.CenterScreen;
            popup.BackColor = UiTheme.BgWindow;
            
            try
            {
                // Any error while loading the icon is swallowed, and the window keeps its default
                // icon.
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "galvetro.ico");
                if (File.Exists(icoPath)) popup.Icon = new Icon(icoPath);
            }
            catch { }

            UiTheme.EnableDarkTitleBar(popup.Handle);

            var splitBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.FromArgb(12, 15, 23),
                Padding = new Padding(8, 5, 8, 5)
            };
            // The bar draws a one-pixel border along its own bottom edge.
            splitBar.Paint += (s, e) =>
            {
                using (var p = new Pen(UiTheme.BorderSubtle, 1))
                {
                    e.Graphics.DrawLine(p, 0, splitBar.Height - 1, splitBar.Width, splitBar.Height - 1);
                }
            };

            var barRight = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent
            };

            var btnSplit40 = new RoundedButton
            {
                Text = "Split 40% : 60%",
                FillColor = Color.FromArgb(16, 185, 129),
                HoverColor = Color.FromArgb(5, 150, 105),
                BorderColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                Size = new Size(124, 26),
                CornerRadius = 7,
                Margin = new Padding(0, 0, 6, 0)
            };
            // Each split button passes this popup and the left-hand fraction to
            // ArrangeSplitWindows.
            btnSplit40.Click += (s, e) => ArrangeSplitWindows(popup, 0.40);

            var btnSplit50 = new RoundedButton
            {
                Text = "Split 50% : 50%",
                FillColor = Color.FromArgb(24, 30, 44),
                HoverColor = Color.FromArgb(36, 44, 64),
                BorderColor = Color.FromArgb(52, 62, 86),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                Size = new Size(124, 26),
                CornerRadius = 7,
                Margin = new Padding(0, 0, 6, 0)
            };
            btnSplit50.Click += (s, e) => ArrangeSplitWindows(popup, 0.50);

            var btnFull = new RoundedButton
            {
                Text = "Penuh",
                FillColor = Color.FromArgb(24, 30, 44),
                HoverColor = Color.FromArgb(36, 44, 64),
                BorderColor = Color.FromArgb(52, 62, 86),
                ForeColor = Color.FromArgb(203, 213, 225),
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                Size = new Size(72, 26),
                CornerRadius = 7,
                Margin = new Padding(0, 0, 0, 0)
            };
            btnFull.Click += (s, e) =>
            {
                // Toggles between maximized and normal, so a second click restores the earlier
                // size.
                popup.WindowState = popup.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            };

            barRight.Controls.Add(btnSplit40);
            barRight.Controls.Add(btnSplit50);
            barRight.Controls.Add(btnFull);

            splitBar.Controls.Add(barRight);
            popup.Controls.Add(splitBar);

            var popWv = new WebView2();
            popWv.Dock = DockStyle.Fill;
            popWv.DefaultBackgroundColor = UiTheme.BgWindow;
            popup.Controls.Add(popWv);

            // Docking is applied in reverse z-order, so the Fill web view must be frontmost to
            // take only the space below the 36-pixel bar.
            splitBar.BringToFront();
            popWv.BringToFront();

            // The core is started in Load, after the window exists. Any failure is swallowed,
            // which leaves a blank view that is never registered.
            popup.Load += async delegate
            {
                try
                {
                    await popWv.EnsureCoreWebView2Async(env);
                    popWv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    popWv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    // New-window requests from this popup go to HandleWebViewPopup with the same
                    // title and environment.
                    popWv.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args)
                    {
                        HandleWebViewPopup(title, env, args);
                    };
                    AttachCanvasContextMenuGuard(popWv.CoreWebView2);
                    AttachAvatarCaptureHandlers(popWv.CoreWebView2, title, url);
                    await CanvasHelper.AttachCleanerAsync(popWv);

                    // Remove-then-add moves the view to the end of the list, so it appears exactly
                    // once and marks the newest window. The lock guards the list against
                    // concurrent access.
                    lock (_appPlusPopups)
                    {
                        _appPlusPopups.Remove(popWv);
                        _appPlusPopups.Add(popWv);
                    }

                    // The URL is navigated as given. Unlike in-place launches, no local-path
                    // resolution happens here.
                    popWv.CoreWebView2.Navigate(url);
                }
                catch { }
            };

            popup.Activated += delegate
            {
                lock (_appPlusPopups)
                {
                    // Activation moves a view to the end only if it is already registered, so a
                    // window whose Load has not finished stays out of the list.
                    if (_appPlusPopups.Remove(popWv)) _appPlusPopups.Add(popWv);
                }
            };

            popup.FormClosed += delegate
            {
                lock (_appPlusPopups)
                {
                    // Closing the window drops its view from the list.
                    _appPlusPopups.Remove(popWv);
                }
            };

            // Show is modeless, so this method returns before Load has started the web view.
            popup.Show();
        }
    }
}
