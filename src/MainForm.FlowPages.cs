/*
 * Reads the signed-in account's email, plan tier and credit count from a Google Flow page shown in
 * a WebView2 control, and stores any change on the profile that page belongs to. Detection runs a
 * page script whose JSON text is decoded twice and merged into the profile. When something
 * changed, the config is saved and the sidebar and account strip are rebuilt. A form-level flag
 * stops detection runs from overlapping. Popup requests from WebView2 are routed into an in-app
 * view, and a helper opens a URL as a new site/profile pair built from one key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    // ========================================================================
    //  MAIN FORM
    // ========================================================================
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns quietly, changing nothing, when the control is not ready, the page is not a Flow
        /// or Labs address, or the script result cannot be read.
        /// </summary>
        private async Task DetectFlowProfileEmailAsync(WebView2 wv, ProfileItem profile)
        {
            // The flag is set before the first await and cleared in finally, so a call that
            // arrives while a script is still running is dropped, not queued.
            if (_isDetectingFlow) return;
            // CoreWebView2 stays null until the control's core is initialized, and a disposed
            // control must not be touched.
            if (wv == null || wv.IsDisposed || wv.CoreWebView2 == null) return;

            string url = "";
            try
            {
                // Reading Source can throw if the core is being torn down; that case simply ends
                // the call.
                url = wv.CoreWebView2.Source ?? "";
            }
            catch { return; }

            // This is a case-insensitive substring test, so either host text anywhere in the URL,
            // even in a query string, lets detection proceed.
            if (url.IndexOf("flow.google.com", StringComparison.OrdinalIgnoreCase) < 0 &&
                url.IndexOf("labs.google", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // The flag is raised only after the cheap checks, so their early returns never leave
            // it stuck on.
            _isDetectingFlow = true;
            try
            {
                // Strict detection of Google Flow tier & credits
                // Google Flow DOM: 'PRO' badge next to profile icon in header, .credits-count in account overlay
                string script = @"(function(){
                  var res = { email: '', tier: '', credits: '', loggedIn: false };
                  try {
                    var accBtn = document.querySelector('.header-user-button')
                      || document.querySelector('[aria-label=""Account details""]')
                      || document.querySelector('[aria-label*=""Account"" i]')
                      || document.querySelector('[aria-label*=""Akun"" i]');
                    if (accBtn) res.loggedIn = true;

                    // 1. Detect Tier strictly from tier-chip / header plan badge (PRO / ULTRA)
                    var tc = document.querySelector('.tier-chip, .subscription-tier, .plan-badge, .plan-name, [data-tier]');
                    if (tc) {
                      var ttx = (tc.textContent || tc.getAttribute('data-tier') || '').trim().toUpperCase();
                      var tm = ttx.match(/\b(ULTRA|PRO)\b/);
                      if (tm) res.tier = tm[1];
                    }
                    if (!res.tier && accBtn) {
                      // Check sibling/parent header area right next to avatar button (like PRO pill next to E)
                      var hdr = accBtn.parentElement ? accBtn.parentElement.parentElement : null;
                      if (hdr) {
                        var spans = hdr.querySelectorAll('span, div, button');
                        for (var i = 0; i < spans.length; i++) {
                          var st = (spans[i].textContent || '').trim().toUpperCase();
                          if (st === 'PRO' || st === 'ULTRA') { res.tier = st; break; }
                        }
                      }
                    }

                    // 2. Detect Credits from .credits-count or overlay panel (only if visible)
                    var cc = document.querySelector('.credits-count');
                    if (cc) {
                      var cm = (cc.textContent || '').match(/([0-9][0-9.,]*)/);
                      if (cm) res.credits = cm[1];
                    }
                    var panel = document.querySelector('.cdk-overlay-container');
                    if (!res.credits && panel) {
                      var pm = (panel.innerText || '').match(/([0-9][0-9.,]*)\s*(?:[A-Za-z ]{0,20})?(?:kredit|credits?)/i);
                      if (pm) res.credits = pm[1];
                    }

                    // 3. Detect Email from Google Account link / aria-label / overlay / header
                    var blob = '';
                    var gb = document.querySelectorAll('a[aria-label*=""@""], [aria-label*=""@""], [title*=""@""]');
                    for (var j = 0; j < gb.length; j++) {
                      blob += ' ' + (gb[j].getAttribute('aria-label') || '') + ' ' + (gb[j].getAttribute('title') || '');
                    }
                    if (panel) blob += ' ' + (panel.innerText || '');
                    var reE = /([a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,})/g;
                    var m;
                    while ((m = reE.exec(blob)) !== null) {
                      if (/@gmail\.com$|@googlemail\.com$/i.test(m[1])) { res.email = m[1]; break; }
                      if (!res.email) res.email = m[1];
                    }
                  } catch(e) {}
                  return JSON.stringify(res);
                })();";

                // The script returns JSON.stringify output, so ExecuteScriptAsync hands back a
                // JSON string literal that wraps the object's JSON text, one encoding layer per
                // step.
                string res = await wv.CoreWebView2.ExecuteScriptAsync(script);
                // "null" comes back when the script yields no value.
                if (string.IsNullOrEmpty(res) || res == "null") return;

                var js = new JavaScriptSerializer();
                // The first pass only unwraps the string literal back to the object's JSON text.
                string inner = js.Deserialize<string>(res);
                if (string.IsNullOrEmpty(inner)) return;

                // The second pass parses that object. JavaScriptSerializer maps JSON true and
                // false to bool, which the loggedIn check below depends on.
                var dict = js.Deserialize<Dictionary<string, object>>(inner);
                if (dict == null) return;

                // Keys that are missing or null become empty strings, and all text values are
                // trimmed.
                string gEmail = dict.ContainsKey("email") && dict["email"] != null ? dict["email"].ToString().Trim() : "";
                string gTier = dict.ContainsKey("tier") && dict["tier"] != null ? dict["tier"].ToString().Trim() : "";
                string gCredits = dict.ContainsKey("credits") && dict["credits"] != null ? dict["credits"].ToString().Trim() : "";
                // loggedIn counts only when it decoded as a real bool true; any other type reads
                // as false.
                bool gLoggedIn = dict.ContainsKey("loggedIn") && dict["loggedIn"] is bool && (bool)dict["loggedIn"];

                // Collects every field update, so the save and the rebuilds run at most once per
                // call.
                bool changed = false;

                // Email is account identity — update whenever detected
                if (!string.IsNullOrEmpty(gEmail) && gEmail != profile.Email)
                {
                    profile.Email = gEmail;
                    changed = true;
                }

                // Tier/credits are only updated while the account button is present on the page;
                // credits are never cleared by an empty reading.
                if (gLoggedIn)
                {
                    // Unlike credits, the tier is overwritten even by an empty reading, so a
                    // logged-in page with no PRO or ULTRA badge clears a stored tier.
                    if (gTier != (profile.TierBadge ?? ""))
                    {
                        profile.TierBadge = gTier;
                        changed = true;
                    }
                    // Credits are compared as raw text, so "1,000" against a stored "1000" counts
                    // as a change.
                    if (!string.IsNullOrEmpty(gCredits) && gCredits != (profile.QuotaBadge ?? ""))
                    {
                        profile.QuotaBadge = gCredits;
                        changed = true;
                    }
                }

                if (changed)
                {
                    ConfigStore.Save(_cfg);
                    RebuildSidebarList();
                    RebuildAccountStrip();
                }
            }
            catch { /* Silent ignore if Google DOM changes */ }
            finally
            {
                // This runs on every exit from the try, including the early returns and swallowed
                // exceptions, so later detections are never blocked.
                _isDetectingFlow = false;
            }
        }

        // ----------------------------------------------------------------
        //  Native popup handling (WebView2 createWebView / window.open)
        // ----------------------------------------------------------------
        private async void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // An async void handler returns to WebView2 at its first await, so Handled must be set
            // before that point or the default popup window would still open.
            args.Handled = true;
            // Native popups (target=_blank, window.open) are opened inside AppPlus Here.
            var uri = args.Uri;
            // With an empty Uri the request stays handled and nothing opens.
            if (!string.IsNullOrEmpty(uri))
            {
                // Every popup goes to the same fixed title and "flow_1" key, whichever page raised
                // it.
                await OpenAppPlusHereAsync("Jarvis AI Studio", uri, "flow_1");
            }
        }
        /// <summary>
        /// Creates a new site and profile on each call, both using key as Id and Name and url as
        /// their address, without looking them up in the config, and passes the pair to
        /// OpenProfileAsync.
        /// </summary>
        private async Task OpenFlowOnlyAsync(string key, string url)
        {
            var site = new WorkspaceSite
            {
                Id = key, Name = key, Url = url
            };
            var profile = new ProfileItem
            {
                Id = key, Name = key, CustomUrl = url
            };
            await OpenProfileAsync(site, profile);
        }
    }
}
