/*
 * Hosts a right-side drawer panel in a WebView2 control. Toggling a tab opens or closes the
 * drawer, and the first open creates the browser with its own data folder and loads a local HTML
 * page. _drawerReady is set when navigation completes, and the toggle and refresh methods skip
 * their scripts until then. The completion handler then replays the active tab, key count, saved
 * stores and any pending avatar image. Script calls test for window.EsaRightDrawer and ignore
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        private async Task ToggleRightDrawerAsync(string tabKey)
        {
            // Clicking the tab already shown closes the drawer, while clicking another tab
            // switches to it and keeps the drawer open.
            if (_rightDrawer.Visible && _activeDrawerTab == tabKey)
            {
                CloseRightDrawer();
                return;
            }
            _activeDrawerTab = tabKey;
            _rightDrawer.Visible = true;
            UpdateRightTabVisuals();
            // On first open this can return before the page finishes loading, so the check below
            // exits early and NavigationCompleted applies the tab instead.
            await EnsureDrawerWebViewAsync(tabKey);
            if (!_drawerReady || _drawerWebView == null || _drawerWebView.CoreWebView2 == null) return;
            try
            {
                // For example, with two real keys and tab "SCENE" the page gets setApiKeyStatus(2)
                // and then setTab('SCENE').
                string script = "if(window.EsaRightDrawer){window.EsaRightDrawer.setApiKeyStatus(" + CountRealApiKeys() + ");window.EsaRightDrawer.setTab('" + tabKey + "');}";
                await _drawerWebView.CoreWebView2.ExecuteScriptAsync(script);
                // Only these two tabs have their saved stores pushed again on each switch.
                if (tabKey == "PROJECT" || tabKey == "SCENE")
                {
                    await PushSavedStoresToDrawerAsync();
                }
            }
            catch { }
        }

        private async Task EnsureDrawerWebViewAsync(string initialTab)
        {
            // Once the core exists, this returns at once, so the environment and event handlers
            // are set up only once per control.
            if (_drawerWebView != null && _drawerWebView.CoreWebView2 != null) return;
            // An open while the first initialisation still runs leaves the drawer to that one.
            if (_drawerInitializing) return;
            _drawerInitializing = true;
            if (_drawerWebView == null)
            {
                _drawerWebView = new WebView2
                {
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = Color.White
                };
                // Any controls already in the drawer are removed so the WebView fills it alone.
                _rightDrawer.Controls.Clear();
                _rightDrawer.Controls.Add(_drawerWebView);
            }
            try
            {
                string folder = Path.Combine(ConfigStore.ProfilesRootDir, "_right_drawer");
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                _drawerWebView.AllowExternalDrop = true;
                // A separate user-data folder under the profiles root keeps this browser's data
                // apart from WebView2 instances that use other folders.
                var env = await CoreWebView2Environment.CreateAsync(null, folder, null);
                await _drawerWebView.EnsureCoreWebView2Async(env);
                var core = _drawerWebView.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = true;

                core.FrameCreated += DrawerWebView_FrameCreated;
                core.WebMessageReceived += DrawerWebView_WebMessageReceived;
                core.NavigationCompleted += DrawerWebView_NavigationCompleted;

                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "right-drawer.html");
                if (File.Exists(path))
                {
                    // For tab "PROJECT" and 3 keys this gives the file URI followed by
                    // ?tab=PROJECT&keys=3.
                    string url = new Uri(path).AbsoluteUri + "?tab=" + Uri.EscapeDataString(initialTab) + "&keys=" + CountRealApiKeys();
                    _drawerWebView.CoreWebView2.Navigate(url);
                }
                else
                {
                    _drawerWebView.CoreWebView2.NavigateToString("<html><body style='font-family:Segoe UI;padding:24px;color:#0f172a;'><h3>right-drawer.html tidak ditemukan</h3></body></html>");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gagal memuat panel kanan:\n" + ex.Message, "Jarvis AI Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The flag is reset even after a failure, so a later open retries the core
                // initialisation on the existing control.
                _drawerInitializing = false;
            }
        }
        private void DrawerWebView_FrameCreated(object sender, CoreWebView2FrameCreatedEventArgs e)
        {
            // The lock guards the shared list, and each frame removes itself when destroyed.
            lock (_drawerFrames) _drawerFrames.Add(e.Frame);
            e.Frame.Destroyed += (ds, de) => { lock (_drawerFrames) _drawerFrames.Remove(e.Frame); };
        }
        private async void DrawerWebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            await HandleRightDrawerMessageAsync(e.TryGetWebMessageAsString());
        }
        private async void DrawerWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // This runs after every completed navigation, so reloads also resend the tab, key
            // count and stores.
            _drawerReady = true;
            if (!string.IsNullOrEmpty(_activeDrawerTab))
            {
                try
                {
                    await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.EsaRightDrawer){window.EsaRightDrawer.setApiKeyStatus(" + CountRealApiKeys() + ");window.EsaRightDrawer.setTab('" + _activeDrawerTab + "');}");
                }
                catch { }
            }
            await PushSavedStoresToDrawerAsync();
            // An image captured before the page was ready waits here, and the fields are cleared
            // before sending so it is delivered only once.
            if (!string.IsNullOrEmpty(_pendingAvatarImageUrl))
            {
                string url = _pendingAvatarImageUrl, hint = _pendingAvatarSourceHint, fname = _pendingAvatarFileName;
                _pendingAvatarImageUrl = ""; _pendingAvatarSourceHint = ""; _pendingAvatarFileName = "";
                await SendCapturedImageToDrawerAsync(url, hint, fname);
            }
        }

        private async Task RefreshRightDrawerApiStatusAsync()
        {
            // Before the page loads this does nothing, since NavigationCompleted sends the current
            // key count anyway.
            if (!_drawerReady || _drawerWebView == null || _drawerWebView.CoreWebView2 == null) return;
            try { await _drawerWebView.CoreWebView2.ExecuteScriptAsync("if(window.EsaRightDrawer){window.EsaRightDrawer.setApiKeyStatus(" + CountRealApiKeys() + ");}"); } catch { }
        }
    }
}
