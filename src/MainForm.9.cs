using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        private sealed partial class bn
        {
            public void PaintRow(object s, PaintEventArgs e)
            {
                Graphics d = e.Graphics;
                d.SmoothingMode = SmoothingMode.AntiAlias;
                d.InterpolationMode = InterpolationMode.HighQualityBicubic;
                Rectangle f;
                SolidBrush h;
                if (highlightRow)
                {
                    // Width and height are reduced by 1 so the 1 px border path stays inside the
                    // row bounds.
                    f = new Rectangle(0, 0, row.Width - 1, row.Height - 1);
                    using (GraphicsPath g = UiTheme.CreateRoundRect(f, 10))
                    {
                        h = new SolidBrush(Color.FromArgb(18, 25, 44));
                        try
                        {
                            d.FillPath(h, g);
                        }
                        finally
                        {
                            if (h != null)
                            {
                                ((IDisposable)h).Dispose();
                            }
                        }

                        using (Pen p = new Pen(Color.FromArgb(30, 46, 82), 1f))
                        {
                            d.DrawPath(p, g);
                        }
                    }
                }

                Rectangle w;
                string y;
                if (iconImg != null)
                {
                    // The 22 px icon is centred vertically, so a 40 px row gives y = 9.
                    d.DrawImage(iconImg, new Rectangle(12, (row.Height - 22) / 2, 22, 22));
                }
                else
                {
                    w = new Rectangle(12, (row.Height - 22) / 2, 22, 22);
                    using (GraphicsPath x = UiTheme.CreateRoundRect(w, 6))
                    {
                        h = new SolidBrush(Color.FromArgb(26, 32, 48));
                        try
                        {
                            d.FillPath(h, x);
                        }
                        finally
                        {
                            if (h != null)
                            {
                                ((IDisposable)h).Dispose();
                            }
                        }
                    }

                    // This falls back to "S" when the site has no name to take an initial from.
                    y = ((!string.IsNullOrEmpty(capSite.Name)) ? capSite.Name.Substring(0, 1).ToUpperInvariant() : "S");
                    using (Font font = new Font("Segoe UI", 8.2f, FontStyle.Bold)) TextRenderer.DrawText(d, y, font, w, badgeCol, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                Color z = ((!highlightRow) ? Color.White : Color.FromArgb(118, 152, 255));
                // The name is clipped 108 px short of the row width, leaving room for the count
                // and the dots or chevron.
                using (Font font = new Font("Segoe UI", 9.2f, FontStyle.Bold)) TextRenderer.DrawText(d, capSite.Name, font, new Rectangle(44, 0, row.Width - 108, row.Height), z, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // The count badge is 24 px wide and moves 12 px further left when the menu dots
                // are shown. For a 240 px row it starts at x 186 without dots and 174 with them.
                int num = ((!showThreeDots) ? (row.Width - 54) : (row.Width - 66));
                using (Font font = new Font("Segoe UI", 8.8f, FontStyle.Bold)) TextRenderer.DrawText(d, capSite.Profiles.Count.ToString(), font, new Rectangle(num, 0, 24, row.Height), badgeCol, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                SolidBrush a;
                if (showThreeDots)
                {
                    a = new SolidBrush(Color.FromArgb(24, 28, 40));
                    try
                    {
                        d.FillEllipse(a, dotsRect);
                    }
                    finally
                    {
                        if (a != null)
                        {
                            ((IDisposable)a).Dispose();
                        }
                    }

                    using (Font font = new Font("Segoe UI", 9.5f, FontStyle.Bold)) TextRenderer.DrawText(d, "⋮", font, dotsRect, UiTheme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else if (capSite.Group != "WORKSPACE" || !ajp.IsProfileBarLayout())
                {
                    UiTheme.DrawChevron(d, row.Width - 16, (float)row.Height / 2f, capSite.Expanded, UiTheme.TextMuted);
                }
            }

            /// <summary>
            /// This is async void because it is an event handler, so nothing awaits it.
            /// </summary>
            public async void OnRowMouseClick(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }

                // A click on the dots only opens the menu and does not activate the site. With no
                // menu attached, the click falls through to normal row activation.
                if (showThreeDots && dotsRect.Contains(e.Location) && siteMenu != null)
                {
                    siteMenu.Show(row, new Point(dotsRect.Left, dotsRect.Bottom));
                    return;
                }

                // The active site and layout flags must be set before saving and rebuilding, so
                // the rebuilt sidebar and account strip reflect this site.
                ajp._activeSiteId = capSite.Id;
                ajp._showingInternalPage = false;
                ajp._accountStripBar.Visible = ajp.IsProfileBarLayout();
                // A WORKSPACE row in profile-bar layout is always kept collapsed; every other row
                // toggles.
                if (capSite.Group != "WORKSPACE" || !ajp.IsProfileBarLayout())
                {
                    capSite.Expanded = !capSite.Expanded;
                }
                else
                {
                    capSite.Expanded = false;
                }

                ConfigStore.Save(ajp._cfg);
                ajp.RebuildSidebarList();
                ajp.RebuildAccountStrip();
                if (capSite.Profiles.Count > 0)
                {
                    // This falls back to the first profile when none matches the active profile
                    // id.
                    ProfileItem target = capSite.Profiles[0];
                    foreach (ProfileItem profileItem in capSite.Profiles)
                    {
                        if (profileItem.Id == ajp._activeProfileId)
                        {
                            target = profileItem;
                            break;
                        }
                    }

                    await ajp.OpenProfileAsync(capSite, target);
                }
                else
                {
                    // A site with no profiles shows the overlay instead of opening a browser.
                    ajp.ShowEmptySiteOverlay(capSite);
                }
            }

            public async void OnAddProfileClick(object s, EventArgs e)
            {
                await ajp.PromptAddProfileForSiteAsync(capSite);
            }
        }

        /// <summary>
        /// One instance per menu binds the actions to a single site row and profile.
        /// </summary>
        private sealed class ProfileMenuActions
        {
            public bn siteRow;

            public ProfileItem capProf;

            public async void OnOpenClick(object s, EventArgs e)
            {
                await siteRow.ajp.OpenProfileAsync(siteRow.capSite, capProf);
            }

            public async void OnEditClick(object s, EventArgs e)
            {
                await siteRow.ajp.OpenProfileOptionsAsync(siteRow.capSite, capProf);
            }

            public async void OnRemoveClick(object s, EventArgs e)
            {
                await siteRow.ajp.ConfirmRemoveProfileAsync(siteRow.capSite, capProf);
            }
        }

        private sealed class WebViewProfileContext
        {
            public WebView2 wv;

            public MainForm owner;

            public ProfileItem profile;
        }

        private sealed class WebViewEventHandlers
        {
            public WebViewProfileContext context;

            public CoreWebView2Environment env;

            public ProfileItem capDetProf;

            public void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
            {
                // The pop-up is created in the same environment and is labelled with this
                // profile's name.
                context.owner.HandleWebViewPopup(context.profile.Name, env, args);
            }

            /// <summary>
            /// This runs after every completed navigation, whether or not it succeeded.
            /// </summary>
            public async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                await context.owner.CheckWorkspaceTrafficErrorNoticeAsync(context.wv);
                await Task.Delay(1200);
                // The config is reloaded whenever its file changes, so the profile is looked up
                // again by id and the detected values land in the config that is saved.
                await context.owner.DetectFlowProfileEmailAsync(context.wv, context.owner.FindProfileById(capDetProf.Id) ?? capDetProf);
            }
        }

        /// <summary>
        /// The state of one sidebar site row, filled in by AddSiteBlock.
        /// </summary>
        private sealed partial class bn
        {
            public MainForm ajp;

            public WorkspaceSite capSite;

            public Panel row;

            public bool highlightRow;

            public Image iconImg;

            public Color badgeCol;

            public bool showThreeDots;

            public Rectangle dotsRect;

            public ContextMenuStrip siteMenu;
        }
    }
}
