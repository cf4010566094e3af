/*
 * Event handlers for the main form that turn clicks, tab drops and session selection into awaited
 * calls to asynchronous helpers on the same form. The drop handlers reset their tab's color and
 * repaint it before handing the dropped data on, and the session combo handler relaunches the
 * current canvas under the chosen session.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Media;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        private async void TabAvatar_DragDrop(object s, DragEventArgs e)
        {
            // Repaints the tab in its pink accent before the awaited drop work starts, so the
            // color change shows while that work runs.
            _tabAvatar.TabColor = UiTheme.AccentPink;
            _tabAvatar.Invalidate();
            await HandleTabAvatarDropAsync(e.Data);
        }

        private async void BtnMenu_Click(object s, EventArgs e) => await ToggleRightDrawerAsync("AISTUDIO");

        private async void BtnTools_Click(object s, EventArgs e) => await ToggleRightDrawerAsync("TOOLS");

        private async void TabTools_DragDrop(object s, DragEventArgs e)
        {
            _tabTools.TabColor = UiTheme.AccentTeal;
            _tabTools.Invalidate();
            await HandleTabToolsDropAsync(e.Data);
        }

        /// <summary>
        /// Sets the button's look, places a 30×34 button at the given x with y fixed at 12,
        /// attaches the tooltip and adds it to rightWrap.
        /// </summary>
        private void AddStripNavButton(Panel rightWrap, RoundedButton btn, string glyph, int x, string tipText)
        {
            btn.Text = glyph;
            btn.FillColor = Color.FromArgb(20, 24, 36);
            btn.HoverColor = Color.FromArgb(34, 42, 64);
            btn.BorderColor = Color.FromArgb(40, 48, 68);
            btn.ForeColor = UiTheme.TextMuted;
            btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btn.Location = new Point(x, 12);
            btn.Size = new Size(30, 34);
            btn.CornerRadius = 8;
            _stripNavTip.SetToolTip(btn, tipText);
            rightWrap.Controls.Add(btn);
        }

        private async void BtnResetSession_Click(object s, EventArgs e) => await ResetActiveWorkspaceProfileSessionAsync();

        private async void BtnAddProfile_Click(object s, EventArgs e)
        {
            var site = GetActiveSite();
            // With no active site there is nothing to attach a profile to, so the click does
            // nothing.
            if (site == null) return;
            await PromptAddProfileForSiteAsync(site);
        }

        private async void BtnShowSidebar_Click(object s, EventArgs e)
        {
            _sidebarVisible = true;
            _sidebarContainer.Visible = true;
            // Only the exact value "shop" reopens the shop; any other source, null included, shows
            // the App Plus tab.
            if (_activeRunnerSource == "shop")
                await OpenShopInAppAsync();
            else
                await ShowAppPlusTabAsync();
        }

        private async void CmbAppPlusSession_SelectedIndexChanged(object s, EventArgs e)
        {
            // While this flag is set, selection changes launch nothing.
            if (_updatingAppSessionCombo) return;
            var item = _cmbAppPlusSession.SelectedItem as SessionDropdownItem;
            // Skips entries that are not SessionDropdownItem and reselection of the active
            // session, so nothing relaunches needlessly.
            if (item == null || item.Id == _activeAppPlusSessionId) return;
            await LaunchCanvasHereAsync(_activeRunnerSource, _activeAppPlusTitle, _activeAppPlusInitialUrl, item.Id);
        }
    }
}
