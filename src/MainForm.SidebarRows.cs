/*
 * Draws the sidebar rows that stand for sites and handles clicks on them, and defines small holder
 * classes that carry a site row, profile or WebView2 context into menu and browser event handlers.
 * Another part of SiteRow holds the per-row state: the owning form, the site, the panel, colours
 * and the dots area. Both painting and click handling read that state. A left click makes the site
 * active and updates its expansion. It then saves the config, rebuilds the sidebar and account
 * strip, and opens a profile or shows the empty-site overlay. After each navigation, the browser
 * handlers check for a traffic-error notice, wait, then detect the profile's email.
 */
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
        private sealed partial class SiteRow
        {
            /// <summary>
            /// Paints in layers: highlight background, then icon or initial badge, then name,
            /// profile count and trailing control. On a 240 px row, the name box spans x 44 to 176,
            /// leaving the right edge for the count and the dots or chevron.
            /// </summary>
            public void PaintRow(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                if (highlightRow)
                {
                    // Width and height are reduced by one so the 1 px outline's right and bottom
                    // edges stay inside the panel.
                    Rectangle rowRect = new Rectangle(0, 0, row.Width - 1, row.Height - 1);
                    using (GraphicsPath rowPath = UiTheme.CreateRoundRect(rowRect, 10))
                    {
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(18, 25, 44)))
                        {
                            g.FillPath(brush, rowPath);
                        }

                        using (Pen p = new Pen(Color.FromArgb(30, 46, 82), 1f))
                        {
                            g.DrawPath(p, rowPath);
                        }
                    }
                }

                if (iconImg != null)
                {
                    // The 22 px icon is centred vertically, so a 42 px row gives y = 10.
                    g.DrawImage(iconImg, new Rectangle(12, (row.Height - 22) / 2, 22, 22));
                }
                else
                {
                    // The badge uses the same 22 px slot as the icon, so rows with and without
                    // icons line up.
                    Rectangle badgeRect = new Rectangle(12, (row.Height - 22) / 2, 22, 22);
                    using (GraphicsPath badgePath = UiTheme.CreateRoundRect(badgeRect, 6))
                    {
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(26, 32, 48)))
                        {
                            g.FillPath(brush, badgePath);
                        }
                    }

                    // Takes the first character of the name in upper case, or "S" when the name is
                    // null or empty.
                    string initial = !string.IsNullOrEmpty(site.Name) ? site.Name.Substring(0, 1).ToUpperInvariant() : "S";
                    using (Font font = new Font("Segoe UI", 8.2f, FontStyle.Bold)) TextRenderer.DrawText(g, initial, font, badgeRect, badgeCol, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                Color nameColor = highlightRow ? Color.FromArgb(118, 152, 255) : Color.White;
                using (Font font = new Font("Segoe UI", 9.2f, FontStyle.Bold)) TextRenderer.DrawText(g, site.Name, font, new Rectangle(44, 0, row.Width - 108, row.Height), nameColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // With dots shown, the count moves 12 px left; on a 240 px row it occupies x 174
                // to 198 instead of 186 to 210.
                int countX = showThreeDots ? row.Width - 66 : row.Width - 54;
                using (Font font = new Font("Segoe UI", 8.8f, FontStyle.Bold)) TextRenderer.DrawText(g, site.Profiles.Count.ToString(), font, new Rectangle(countX, 0, 24, row.Height), badgeCol, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (showThreeDots)
                {
                    using (SolidBrush dotsBrush = new SolidBrush(Color.FromArgb(24, 28, 40)))
                    {
                        g.FillEllipse(dotsBrush, dotsRect);
                    }

                    using (Font font = new Font("Segoe UI", 9.5f, FontStyle.Bold)) TextRenderer.DrawText(g, "⋮", font, dotsRect, UiTheme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else if (site.Group != "WORKSPACE" || !owner.IsProfileBarLayout())
                {
                    UiTheme.DrawChevron(g, row.Width - 16, row.Height / 2f, site.Expanded, UiTheme.TextMuted);
                }
            }

            /// <summary>
            /// Only left clicks act. A click inside the dots opens the site menu without selecting
            /// the row.
            /// </summary>
            public async void OnRowMouseClick(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }

                if (showThreeDots && dotsRect.Contains(e.Location) && siteMenu != null)
                {
                    // The menu opens at the bottom-left corner of the dots area.
                    siteMenu.Show(row, new Point(dotsRect.Left, dotsRect.Bottom));
                    return;
                }

                owner._activeSiteId = site.Id;
                owner._showingInternalPage = false;
                // The account strip is shown only in the profile-bar layout.
                owner._accountStripBar.Visible = owner.IsProfileBarLayout();
                if (site.Group != "WORKSPACE" || !owner.IsProfileBarLayout())
                {
                    // Expansion toggles on each click, except for WORKSPACE sites in the
                    // profile-bar layout, which are forced closed.
                    site.Expanded = !site.Expanded;
                }
                else
                {
                    site.Expanded = false;
                }

                // The state is saved before rebuilding, so the rebuilt sidebar and strip reflect
                // the new active site and expansion.
                ConfigStore.Save(owner._cfg);
                owner.RebuildSidebarList();
                owner.RebuildAccountStrip();
                if (site.Profiles.Count > 0)
                {
                    // Opens the site's profile whose id matches the active profile id, or its
                    // first profile when none match.
                    ProfileItem target = site.Profiles[0];
                    foreach (ProfileItem profileItem in site.Profiles)
                    {
                        if (profileItem.Id == owner._activeProfileId)
                        {
                            target = profileItem;
                            break;
                        }
                    }

                    await owner.OpenProfileAsync(site, target);
                }
                else
                {
                    // With no profiles, there is nothing to open, so the overlay is shown instead.
                    owner.ShowEmptySiteOverlay(site);
                }
            }

            public async void OnAddProfileClick(object s, EventArgs e)
            {
                await owner.PromptAddProfileForSiteAsync(site);
            }
        }

        /// <summary>
        /// Each instance binds one profile menu item to its site row and profile, so the handlers
        /// know which profile to open, edit or remove.
        /// </summary>
        private sealed class ProfileMenuActions
        {
            public SiteRow siteRow;

            public ProfileItem profile;

            public async void OnOpenClick(object s, EventArgs e)
            {
                await siteRow.owner.OpenProfileAsync(siteRow.site, profile);
            }

            public async void OnEditClick(object s, EventArgs e)
            {
                await siteRow.owner.OpenProfileOptionsAsync(siteRow.site, profile);
            }

            public async void OnRemoveClick(object s, EventArgs e)
            {
                await siteRow.owner.ConfirmRemoveProfileAsync(siteRow.site, profile);
            }
        }

        /// <summary>
        /// Ties one WebView2 control to its owning form and profile, for use by the event handlers.
        /// </summary>
        private sealed class WebViewProfileContext
        {
            public WebView2 wv;

            public MainForm owner;

            public ProfileItem profile;
        }

        /// <summary>
        /// Holds the environment passed to popup handling alongside the context.
        /// </summary>
        private sealed class WebViewEventHandlers
        {
            public WebViewProfileContext context;

            public CoreWebView2Environment env;

            /// <summary>
            /// Kept separately from context.profile: navigation handling uses this profile's id for
            /// the fresh lookup, while popups use the context profile's name.
            /// </summary>
            public ProfileItem profile;

            public void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
            {
                context.owner.HandleWebViewPopup(context.profile.Name, env, args);
            }

            public async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                await context.owner.CheckWorkspaceTrafficErrorNoticeAsync(context.wv);
                // Email detection runs 1.2 s after the traffic-error check completes.
                await Task.Delay(1200);
                // The config is reloaded whenever its file changes, so the profile is looked up
                // again by id and the detected values land in the config that is saved.
                await context.owner.DetectFlowProfileEmailAsync(context.wv, context.owner.FindProfileById(profile.Id) ?? profile);
            }
        }

        /// <summary>
        /// The state of one sidebar site row, filled in by AddSiteBlock.
        /// </summary>
        private sealed partial class SiteRow
        {
            public MainForm owner;

            public WorkspaceSite site;

            public Panel row;

            public bool highlightRow;

            public Image iconImg;

            public Color badgeCol;

            public bool showThreeDots;

            /// <summary>
            /// Used both to draw the dots circle and to hit-test clicks on it.
            /// </summary>
            public Rectangle dotsRect;

            /// <summary>
            /// May be null; a click on the dots then falls through to normal row selection.
            /// </summary>
            public ContextMenuStrip siteMenu;
        }
    }
}
