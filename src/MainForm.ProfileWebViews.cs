/*
 * Opens a workspace profile in its own WebView2 browser view and manages what depends on that
 * view: session reset, a traffic-block notice bar and the app's self-update download.
 * LoadContentAndNavigateAsync resets the window chrome and saves the chosen profile as active. It
 * then reuses the cached view for that profile id, or builds a new one over a per-profile
 * user-data folder, and finally shows the view and runs the traffic check. The _webViews and _envs
 * dictionaries, keyed by profile id, are the shared state that the detect, reset and notice
 * methods read back through _activeProfileId. The update download is guarded by
 * _isDownloadingAppUpdate so that only one runs at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The order of steps matters. The active ids and config are saved, and the sidebar and
        /// account strip rebuilt, before any view work, so the lists already highlight the new
        /// profile while a first-time view is still initialising. Every view is hidden first so
        /// that only the chosen one ends up visible.
        /// </summary>
        private async Task LoadContentAndNavigateAsync(WorkspaceSite site, ProfileItem profile)
        {
            SetActiveTopView("home");
            _showingInternalPage = false;

            _appPlusRunnerBar.Visible = false;

            // The sidebar stays open at 960 pixels or wider, or when the user opened it by hand in
            // compact mode. Otherwise it is hidden and flagged as auto-collapsed, so
            // ApplyResponsiveChromeLayout can reopen it once the window widens again.
            if (ClientSize.Width >= 960 || _manualSidebarInCompact)
            {
                _sidebarVisible = true;
                _sidebarContainer.Visible = true;
            }
            else
            {
                _sidebarVisible = false;
                _sidebarContainer.Visible = false;
                _autoSidebarCollapsed = true;
            }

            ApplyResponsiveChromeLayout();

            // The site only becomes active when it has a non-empty id other than
            // "tiktok_official". For that id the profile still opens, but _activeSiteId and the
            // account strip stay as they were.
            if (site != null && !string.IsNullOrEmpty(site.Id) && site.Id != "tiktok_official")
            {
                _activeSiteId = site.Id;
                _accountStripBar.Visible = IsProfileBarLayout();
            }

            _activeProfileId = profile.Id;
            _cfg.ActiveProfileId = profile.Id;

            ConfigStore.Save(_cfg);

            RebuildSidebarList();
            RebuildAccountStrip();
            HideAllWebViews();

            WebView2 wv;

            // A view is built only once per profile id and then cached, so later opens skip
            // straight to showing it with its session and current page intact.
            if (!_webViews.TryGetValue(profile.Id, out wv))
            {
                _lblStatusOverlay.Text = "Menyiapkan sesi Chromium terisolasi untuk " + profile.Name + "...";
                _lblStatusOverlay.Visible = true;
                _lblStatusOverlay.BringToFront();

                wv = new WebView2
                {
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = UiTheme.BgWindow
                };

                _viewportHost.Controls.Add(wv);
                // The view is cached before initialisation finishes, so a failure below has to
                // remove it again; the catch does this through DisposeProfileWebView.
                _webViews[profile.Id] = wv;

                // Each profile gets its own user-data folder under ProfilesRootDir, named by its
                // id, which keeps cookies and storage apart between profiles.
                var profileFolder = Path.Combine(ConfigStore.ProfilesRootDir, profile.Id);

                if (!Directory.Exists(profileFolder))
                    Directory.CreateDirectory(profileFolder);

                try
                {
                    // A null browser folder and null options mean the installed runtime and
                    // default options are used; only the user-data folder differs per profile.
                    var env = await CoreWebView2Environment.CreateAsync(
                        null,
                        profileFolder,
                        null
                    );

                    // The environment is stored under the same key as the view, so both can be
                    // found again by profile id.
                    _envs[profile.Id] = env;

                    await wv.EnsureCoreWebView2Async(env);

                    wv.CoreWebView2.Settings.AreDevToolsEnabled = true;
                    wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                    wv.CoreWebView2.Settings.IsZoomControlEnabled = true;

                    // One context and handler set per profile view: popups open on this
                    // environment, and each navigation runs the traffic check and Flow detection.
                    var context = new WebViewProfileContext { wv = wv, owner = this, profile = profile };
                    var handlers = new WebViewEventHandlers { context = context, env = env, profile = profile };
                    wv.CoreWebView2.NewWindowRequested += handlers.OnNewWindowRequested;

                    // Avatar capture is labelled with the site name when a site is given, and with
                    // the profile name otherwise.
                    AttachAvatarCaptureHandlers(
                        wv.CoreWebView2,
                        site != null ? site.Name : profile.Name,
                        ""
                    );

                    // The cleaner is attached only for the two listed site ids, or for a site Url
                    // containing the listed marker. The Url match ignores case.
                    if (
                        site != null
                        && (
                            site.Id == "gemini"
                            || site.Id == "studio"
                            || (site.Url != null && site.Url.IndexOf("gemini", StringComparison.OrdinalIgnoreCase) >= 0)
                        )
                    )
                    {
                        await CanvasHelper.AttachCleanerAsync(wv);
                    }

                    // The completion handler is attached before Navigate is called, so the
                    // completion of the very first navigation is also handled.
                    wv.CoreWebView2.NavigationCompleted += handlers.OnNavigationCompleted;

                    wv.ZoomFactor = _cfg.ZoomFactor;

                    var url = profile.GetFullUrl(site);

                    wv.CoreWebView2.Navigate(url);
                }
                catch (Exception ex)
                {
                    // The failed view leaves the cache, so the next open starts it afresh.
                    DisposeProfileWebView(profile.Id);
                    _lblStatusOverlay.Visible = false;
                    MessageBox.Show(
                        "Gagal menginisialisasi WebView2:\n" + ex.Message,
                        "Jarvis AI Studio",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    return;
                }
            }

            // This runs for both a freshly built view and a cached one. The overlay is only shown
            // on the build path, and hiding it here covers both.
            _lblStatusOverlay.Visible = false;

            wv.Visible = true;
            wv.BringToFront();

            ApplyZoomToActiveWebView();

            // This runs once on every open, whether the view is cached or new, and checks whatever
            // page the view holds at this point.
            await CheckWorkspaceTrafficErrorNoticeAsync(wv);
        }
        private async Task RunDetectCurrentAsync()
        {
            // Does nothing while a detection is already running, while an internal page is shown,
            // or when no profile is active. It also needs both a cached view and a matching
            // profile in config.
            if (_isDetectingFlow || _showingInternalPage || string.IsNullOrEmpty(_activeProfileId)) return;
            WebView2 wv;
            if (!_webViews.TryGetValue(_activeProfileId, out wv)) return;

            var profile = FindProfileById(_activeProfileId);
            if (profile == null) return;

            await DetectFlowProfileEmailAsync(wv, profile);
        }
        private async void OnResetProfileSessionClick(object s, EventArgs e)
        {
            await ResetActiveWorkspaceProfileSessionAsync();
        }

        private async Task ResetActiveWorkspaceProfileSessionAsync()
        {
            // Returns early unless a workspace profile with an initialised browser core is on
            // screen.
            if (_showingInternalPage
                || string.IsNullOrEmpty(_activeProfileId)
                || !_webViews.TryGetValue(_activeProfileId, out WebView2 wv)
                || wv == null
                || wv.CoreWebView2 == null)
            {
                return;
            }

            var site = GetActiveSite();
            var profile = FindProfileById(_activeProfileId);
            // The confirmation names the profile, falls back to the site name, and finally to a
            // generic phrase.
            var label = profile != null ? profile.Name : (site != null ? site.Name : "profil ini");

            var confirm = MessageBox.Show(
                "Bersihkan cache & cookie sesi untuk '" + label + "' lalu muat ulang halaman utama?\n(Akun di profil ini mungkin perlu login ulang.)",
                "Reset Sesi Browser - Jarvis AI Studio",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );
            if (confirm != DialogResult.Yes) return;

            try
            {
                // Clears all site data and the disk cache for the view's own profile. Because
                // every profile has its own user-data folder, other profiles keep their sessions.
                await wv.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.AllSite
                    | CoreWebView2BrowsingDataKinds.DiskCache
                );

                // The profile's custom URL takes precedence over the site URL; when neither is
                // set, the current page is simply reloaded.
                var url = (profile != null && !string.IsNullOrEmpty(profile.CustomUrl))
                    ? profile.CustomUrl
                    : (site != null ? site.Url : "");

                if (!string.IsNullOrEmpty(url))
                {
                    wv.CoreWebView2.Navigate(url);
                }
                else
                {
                    wv.CoreWebView2.Reload();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Gagal membersihkan cache sesi:\n" + ex.Message,
                    "Jarvis AI Studio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }
        }

        private async Task CheckWorkspaceTrafficErrorNoticeAsync(WebView2 wv)
        {
            try
            {
                // Any failure in this method is swallowed, so the check never interrupts opening a
                // profile. With no usable view the bar is just hidden.
                if (_showingInternalPage || wv == null || wv.IsDisposed || wv.CoreWebView2 == null)
                {
                    HideWorkspaceNoticeBar();
                    return;
                }

                var source = wv.CoreWebView2.Source ?? "";
                // A page counts as blocked when its URL contains the traffic-error path, on any
                // host.
                var blocked = source.IndexOf("/verify/traffic/error", StringComparison.OrdinalIgnoreCase) >= 0;

                // The page text is checked only for URLs containing the shop host marker that are
                // not already flagged. ExecuteScriptAsync returns JSON, so a match comes back as
                // the string "true".
                if (!blocked && source.IndexOf("shopee.", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var script = "(function(){ var t=(document.body?document.body.innerText:''); return t.indexOf('Halaman Tidak Tersedia')>=0 || t.indexOf('Masuk Diperlukan')>=0; })();";
                    var result = await wv.CoreWebView2.ExecuteScriptAsync(script);
                    if (result == "true") blocked = true;
                }

                // The bar is created lazily on first use. EnsureWorkspaceNoticeBar can still leave
                // it null when there is no viewport host, hence the second check.
                if (_wsNoticeBar == null) EnsureWorkspaceNoticeBar();
                if (_wsNoticeBar != null)
                {
                    // The bar only shows for a view that is visible; a check on a hidden view just
                    // clears it.
                    if (blocked && wv.Visible)
                    {
                        _wsNoticeLabel.Text = "Shopee membatasi akses halaman ini di WebView2 (/verify/traffic/error). Login Shopee / buka langsung di Chrome/Edge.";
                        _wsNoticeBar.Visible = true;
                    }
                    else
                    {
                        _wsNoticeBar.Visible = false;
                    }
                }
            }
            catch { }
        }

        private async void OnDownloadAppUpdateFromPillClick(object s, EventArgs e)
        {
            await OpenPendingUpdateDownloadAsync();
        }

        private async Task OpenPendingUpdateDownloadAsync()
        {
            // A second click while a download is running returns here. The flag stays set on
            // success because the app exits, and it is cleared only in the catch.
            if (_isDownloadingAppUpdate) return;

            // The URL from the update notice takes precedence; the landing download URL in config
            // is the fallback.
            var url = (_pendingUpdateUrl ?? "").Trim();
            if (string.IsNullOrEmpty(url) && _cfg != null && _cfg.Landing != null)
                url = (_cfg.Landing.DownloadFileUrl ?? "").Trim();

            // Without an http or https URL nothing is downloaded. A wa.me chat link asking for the
            // download link is opened through the shell instead, using the configured number or a
            // fixed default.
            if (string.IsNullOrEmpty(url) || (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                var whNumber = (_cfg != null && !string.IsNullOrEmpty(_cfg.WhatsAppNumber)) ? _cfg.WhatsAppNumber.Trim() : "6280000000000";
                var message = Uri.EscapeDataString("Halo Admin, saya ingin link download update terbaru Jarvis AI Studio Desktop.");
                var waLink = "https://wa.me/" + whNumber + "?text=" + message;
                Process.Start(new ProcessStartInfo
                {
                    FileName = waLink,
                    UseShellExecute = true
                });
                return;
            }

            _isDownloadingAppUpdate = true;
            // The installer always goes to the same temp file name. Any leftover from an earlier
            // run is deleted first, and a failed delete is ignored.
            var installerPath = Path.Combine(Path.GetTempPath(), "Jarvis-AI-Studio-Setup.exe");

            try
            {
                if (File.Exists(installerPath)) File.Delete(installerPath);
            }
            catch { }

            if (_btnAppUpdateDownload != null)
            {
                _btnAppUpdateDownload.Enabled = false;
                _btnAppUpdateDownload.Text = "⏳ Mengunduh 0%";
            }

            try
            {
                using (WebClient wc = new WebClient())
                {
                    // The button shows the reported percentage, e.g. "⏳ Mengunduh 42%". It is not
                    // updated once the form has been disposed.
                    wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                    {
                        if (_btnAppUpdateDownload != null && !IsDisposed)
                            _btnAppUpdateDownload.Text = "⏳ Mengunduh " + e.ProgressPercentage + "%";
                    };

                    await wc.DownloadFileTaskAsync(new Uri(url), installerPath);
                }

                // The file must pass two checks before it runs: it must be at least 500000 bytes,
                // and its first two bytes must be 0x4D 0x5A. Either failure throws into the catch
                // below.
                var fi = new FileInfo(installerPath);
                if (!fi.Exists || fi.Length < 500000)
                {
                    throw new InvalidOperationException("Ukuran file installer tidak valid.");
                }

                byte[] header = new byte[2];
                using (FileStream fs = File.OpenRead(installerPath))
                {
                    if (fs.Read(header, 0, 2) < 2 || header[0] != 0x4D || header[1] != 0x5A)
                    {
                        throw new InvalidOperationException("File yang diunduh bukan installer .exe yang valid.");
                    }
                }

                if (_appUpdateLabel != null) _appUpdateLabel.Text = "✅ Installer siap! Menutup aplikasi untuk memasang update terbaru...";

                // The installer is started through the shell with the close and restart switches.
                // After 350 ms the app quits by posting Application.Exit to the UI thread.
                var psi = new ProcessStartInfo();
                psi.FileName = installerPath;
                psi.Arguments = "/CLOSEAPPLICATIONS /RESTARTAPPLICATIONS";
                psi.UseShellExecute = true;
                Process.Start(psi);

                await Task.Delay(350);

                if (!IsDisposed) BeginInvoke(new Action(() => Application.Exit()));
            }
            catch
            {
                // Any failure, including the size and header checks, re-enables the button. The
                // code then opens the download URL in the default browser, choosing it with the
                // same precedence as above.
                _isDownloadingAppUpdate = false;
                if (_btnAppUpdateDownload != null && !IsDisposed)
                {
                    _btnAppUpdateDownload.Enabled = true;
                    _btnAppUpdateDownload.Text = "⬇ Download Setup .exe";
                }

                try
                {
                    string fallbackUrl = (_pendingUpdateUrl ?? "").Trim();
                    if (string.IsNullOrEmpty(fallbackUrl) && _cfg != null && _cfg.Landing != null)
                        fallbackUrl = (_cfg.Landing.DownloadFileUrl ?? "").Trim();

                    if (!string.IsNullOrEmpty(fallbackUrl) && (fallbackUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || fallbackUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = fallbackUrl,
                            UseShellExecute = true
                        });
                    }
                }
                catch { }
            }
        }
    }
}
