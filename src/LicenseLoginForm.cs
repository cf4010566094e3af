/*
 * Shows a sign-in window that decides whether the user may enter the studio, based on an email, a
 * license code or a Google sign-in. There are two front ends. If login-gate.html exists next to
 * the executable, an HTML gate page in WebView2 covers the form; otherwise the native WinForms
 * cards are used. Both call VerifyMemberCoreAsync, which asks the remote worker when one is
 * configured and otherwise checks locally. A verified result is saved through
 * CommitVerifiedSession and the form closes with DialogResult.OK. A debounced watcher on the
 * config file re-checks access or refreshes the page when the file changes on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace DordaNo
{
    /// <summary>
    /// The caller reads DialogResult. OK means a verified session has already been saved to the
    /// config. Any other close means access was not granted.
    /// </summary>
    public class LicenseLoginForm : Form
    {
        /// <summary>
        /// Working copy of the app config. Many handlers replace it with a fresh ConfigStore.Load()
        /// before they act, so edits made by other processes are picked up. Edits made here must be
        /// saved through ConfigStore.Save or they are lost at the next reload.
        /// </summary>
        private AppConfig _cfg;
        /// <summary>
        /// Result of the most recent access check. It starts as the caller's gate result and is
        /// overwritten by every VerifyAndPresentGateAsync call. The config watcher reads its Email
        /// to re-check the same account.
        /// </summary>
        private AccessCheckResult _initialGate;
        /// <summary>
        /// A verified result waiting for the user to press "enter studio" on the web page. It is
        /// only committed at that point. A failed check resets it to null, so an older success
        /// cannot be used after a later failure.
        /// </summary>
        private AccessCheckResult _pendingVerified;
        private Microsoft.Web.WebView2.WinForms.WebView2 _gateWebView;
        /// <summary>
        /// Set once the page posts gate_ready. Until then the watcher does not push state, because
        /// applyGateStateFromHost may not be defined yet.
        /// </summary>
        private bool _gateWebReady = false;
        private FileSystemWatcher _cfgWatcher;
        private System.Windows.Forms.Timer _cfgDebounce;
        private Panel _scrollHost;
        private Panel _manualCard;
        private TextBox _txtEmail, _txtLicense;
        private Label _lblStatus, _lblEnvSwitch;
        private RoundedButton _btnVerify, _btnGoogle;
        /// <summary>
        /// Re-entry guard shared by both front ends, so a second click or message is ignored while
        /// a check is running. Every path that sets it must clear it, which is why the async
        /// methods reset it in finally blocks.
        /// </summary>
        private bool _isBusy = false;
        /// <summary>
        /// Whether the manual-code card is shown. The toggle row also reads it when painting, to
        /// choose which way its chevron points.
        /// </summary>
        private bool _manualExpanded = true;
        private Panel _toggleRow;
        private Panel _innerWrap;

        public LicenseLoginForm(AppConfig cfg) : this(cfg, null)
        {
        }

        /// <summary>
        /// Builds the native UI at once. The WebView2 gate is attached later, in Load, because
        /// creating its environment is asynchronous and needs a window handle. A null cfg loads the
        /// stored config.
        /// </summary>
        public LicenseLoginForm(AppConfig cfg, AccessCheckResult initialGate)
        {
            _cfg = cfg ?? ConfigStore.Load();
            _initialGate = initialGate;
            // The brand name falls back to a fixed default when the config has none. The same
            // fallback is used in the payload that is pushed to the web page.
            this.Text = "Masuk " + (_cfg.BrandName ?? "Jarvis AI Studio") + " v5.5.13";
            this.Size = new Size(920, 740);
            this.MinimumSize = new Size(640, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(9, 12, 20);
            this.ForeColor = Color.White;
            this.DoubleBuffered = true;

            // The icon file is optional. A missing or unreadable file leaves the default form
            // icon, and any exception is swallowed so a bad icon cannot stop the login window from
            // opening.
            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "galvetro.ico");
                if (File.Exists(iconPath)) this.Icon = new Icon(iconPath);
            }
            catch { }

            // Reading this.Handle here forces the window handle to be created early, so the dark
            // title bar can be applied before the form is first shown.
            UiTheme.EnableDarkTitleBar(this.Handle);

            // The scroll host holds every native control, so the native UI can be hidden in one
            // step when the web gate takes over.
            _scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(10, 12, 18) };
            Controls.Add(_scrollHost);

            BuildContent();
            // The content is re-centred on Resize and again on Shown, because the client width is
            // only final once the form is actually displayed.
            Resize += delegate { CenterContent(); };
            Shown += delegate { CenterContent(); };
            SetupGateWatcher();
            // Load runs after the handle exists. InitGateWebViewAsync swallows its own errors, so
            // a failure only leaves the native UI in place.
            Load += async delegate { await InitGateWebViewAsync(); };
            // The watcher and the timer are disposed on close. This stops file events and ticks
            // that would otherwise try to marshal onto, or push state into, a form that is gone.
            FormClosed += delegate {
                try { if (_cfgWatcher != null) { _cfgWatcher.EnableRaisingEvents = false; _cfgWatcher.Dispose(); } } catch { }
                try { if (_cfgDebounce != null) { _cfgDebounce.Stop(); _cfgDebounce.Dispose(); } } catch { }
            };
        }

        /// <summary>
        /// Replaces the native UI with the HTML gate page. The WebView is added hidden and only
        /// swapped in after CoreWebView2 has initialised and navigation has started. Any exception
        /// before that point leaves the native panels visible.
        /// </summary>
        private async Task InitGateWebViewAsync()
        {
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "login-gate.html");
            // Without the HTML file the method does nothing, and the native cards stay as the only
            // login UI.
            if (!File.Exists(htmlPath)) return;
            try
            {
                _gateWebView = new Microsoft.Web.WebView2.WinForms.WebView2 {
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = Color.FromArgb(9, 12, 20),
                    Visible = false
                };
                Controls.Add(_gateWebView);

                // Uses a dedicated user-data folder under the profiles root, so cookies and
                // storage of the gate page stay apart from other WebView profiles.
                string userDataDir = Path.Combine(ConfigStore.ProfilesRootDir, "_login_gate");
                if (!Directory.Exists(userDataDir)) Directory.CreateDirectory(userDataDir);
                Microsoft.Web.WebView2.Core.CoreWebView2Environment env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataDir, null);
                await _gateWebView.EnsureCoreWebView2Async(env);

                _gateWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // The message handler is attached before Navigate. This ensures the page's
                // gate_ready message cannot arrive before anything is listening for it.
                _gateWebView.CoreWebView2.WebMessageReceived += OnGateWebMessageReceived;
                _gateWebView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);

                // The swap happens only after every await above has succeeded. If something throws
                // earlier, the catch leaves _scrollHost visible.
                _scrollHost.Visible = false;
                _gateWebView.Visible = true;
                _gateWebView.BringToFront();
            }
            catch { }
        }

        /// <summary>
        /// Lists stored member licenses for the web page's account picker. Each entry holds an
        /// email, a display name and a plan label. Null records and records with a blank email are
        /// skipped.
        /// </summary>
        private List<Dictionary<string, string>> BuildKnownGoogleAccounts()
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            if (_cfg != null && _cfg.MemberLicenses != null)
            {
                foreach (MemberLicenseRecord rec in _cfg.MemberLicenses)
                {
                    if (rec == null || string.IsNullOrWhiteSpace(rec.Email)) continue;
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    d["email"] = rec.Email.Trim();
                    // A blank name falls back to the part of the email before the first '@'.
                    d["name"] = !string.IsNullOrWhiteSpace(rec.Name) ? rec.Name.Trim() : rec.Email.Split('@')[0];
                    int daysLeft = 0;
                    string summary = ConfigStore.FormatExpirySummary(rec.PlanId, rec.PlanName, rec.ExpiresAtUtc, DateTime.UtcNow, out daysLeft);
                    // The label is chosen in order. An inactive record shows "Nonaktif". If
                    // daysLeft from FormatExpirySummary is 0 or less, it shows "Expired (plan)".
                    // Otherwise it shows "Paket plan". For example, an active record with daysLeft
                    // 0 reads as expired, and one with 5 days left reads as "Paket" plus the plan
                    // name.
                    d["planLabel"] = !rec.Active ? "Nonaktif" : (daysLeft <= 0 ? "Expired (" + rec.PlanName + ")" : "Paket " + rec.PlanName);
                    list.Add(d);
                }
            }
            return list;
        }

        /// <summary>
        /// Sends the full gate state to the page in one JSON object. It carries the step name,
        /// branding, last email and code, whether OAuth is configured, known accounts, plans, the
        /// check result and a message. The page receives the whole state on every call rather than
        /// deltas.
        /// </summary>
        private void PushGateState(string step, AccessCheckResult result, string msg, bool isErr)
        {
            // Does nothing until the WebView core exists, and after disposal. This makes calls
            // from the watcher or from native paths harmless when the web gate is not in use.
            if (_gateWebView == null || _gateWebView.CoreWebView2 == null || this.IsDisposed) return;
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Raises the serializer's JSON length limit so a large plan list or account list
                // still serializes.
                jss.MaxJsonLength = 10 * 1024 * 1024;
                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["step"] = step;
                payload["brandName"] = _cfg.BrandName ?? "Jarvis AI Studio";
                payload["versionText"] = "v5.5.13";
                payload["lastEmail"] = _cfg.UserEmail ?? "";
                payload["lastCode"] = _cfg.LicenseCode ?? "";
                payload["oauthConfigured"] = !string.IsNullOrWhiteSpace(_cfg.GoogleOAuthClientId);
                payload["knownAccounts"] = BuildKnownGoogleAccounts();
                // Falls back to the default plan set when the config has none, so the page always
                // receives a plan list.
                payload["plans"] = _cfg.AccessPlans ?? ConfigStore.CreateDefaultAccessPlans();
                payload["result"] = result;
                payload["message"] = msg ?? "";
                payload["isError"] = isErr;

                string json = jss.Serialize(payload);
                // The JSON is placed directly into the script as an object literal. The typeof
                // guard makes the call a no-op if the page has not defined applyGateStateFromHost.
                string script = "if (typeof applyGateStateFromHost === 'function') { applyGateStateFromHost(" + json + "); }";
                _gateWebView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch { }
        }

        /// <summary>
        /// Handles the web page's Google button. Without an OAuth client ID and without a worker,
        /// it tells the page to open its local account picker instead. Otherwise it runs the OAuth
        /// flow and passes the resulting email and ID token on to verification.
        /// </summary>
        private async Task HandleWebGoogleLoginAsync()
        {
            if (_isBusy) return;
            // Reloads the config so a client ID or worker set since the form opened is taken into
            // account.
            _cfg = ConfigStore.Load();

            if (string.IsNullOrWhiteSpace(_cfg.GoogleOAuthClientId) && !ApiClient.HasCloudflareWorker(_cfg))
            {
                PushGateState("open_local_picker", null, "", false);
                return;
            }

            _isBusy = true;
            try
            {
                GoogleOAuthResult oauth = await ApiClient.PerformGoogleOAuthAsync(_cfg);
                // NO_CLIENT_ID means OAuth cannot run at all, so this falls back to the local
                // picker instead of reporting an error.
                if (!oauth.Success && oauth.Error == "NO_CLIENT_ID")
                {
                    _isBusy = false;
                    PushGateState("open_local_picker", null, "", false);
                    return;
                }
                // A failed or cancelled sign-in, or one with no email, returns the page to the
                // login step. The OAuth error text is shown when there is one.
                if (!oauth.Success || string.IsNullOrEmpty(oauth.Email))
                {
                    PushGateState("login", null, !string.IsNullOrEmpty(oauth.Error) ? oauth.Error : "Login Google gagal atau dibatalkan.", true);
                    return;
                }
                // The guard is cleared before the next call because VerifyAndPresentGateAsync
                // checks _isBusy itself. If the flag were still set, it would return at once and
                // no verification would run.
                _isBusy = false;
                await VerifyAndPresentGateAsync(oauth.Email, "", oauth.IdToken, oauth.Name);
            }
            finally { _isBusy = false; }
        }

        /// <summary>
        /// Dispatches JSON messages posted by the gate page, keyed by their "action" field. This is
        /// async void because it is an event handler, so every exception is caught here. An error
        /// in one message is dropped silently and cannot crash the form.
        /// </summary>
        private async void OnGateWebMessageReceived(object s, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string msg = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(msg)) return;
                System.Web.Script.Serialization.JavaScriptSerializer jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                var data = jss.Deserialize<Dictionary<string, object>>(msg);
                if (data == null || !data.ContainsKey("action")) return;
                string action = data["action"] != null ? data["action"].ToString() : "";

                if (action == "gate_ready")
                {
                    _gateWebReady = true;
                    // On first contact, a failed check passed in by the caller opens the page on
                    // the locked step with that result's message. With no check, or with a
                    // verified one, the page starts at the login step.
                    if (_initialGate != null && !_initialGate.Verified) {
                        PushGateState("locked", _initialGate, _initialGate.Message, true);
                    } else {
                        PushGateState("login", null, "", false);
                    }
                }
                else if (action == "google_login")
                {
                    await HandleWebGoogleLoginAsync();
                }
                else if (action == "google_account_picked")
                {
                    // Picking a known account verifies by email alone, with no code and no token.
                    string em = data.ContainsKey("email") && data["email"] != null ? data["email"].ToString().Trim() : "";
                    await VerifyAndPresentGateAsync(em, "", "", "");
                }
                else if (action == "manual_verify")
                {
                    string em = data.ContainsKey("email") && data["email"] != null ? data["email"].ToString().Trim() : "";
                    string cod = data.ContainsKey("code") && data["code"] != null ? data["code"].ToString().Trim() : "";
                    await VerifyAndPresentGateAsync(em, cod, "", "");
                }
                else if (action == "recheck_access")
                {
                    string em = data.ContainsKey("email") && data["email"] != null ? data["email"].ToString().Trim() : "";
                    // A re-check without an email falls back to the last email stored in the
                    // config.
                    if (string.IsNullOrEmpty(em)) em = _cfg.UserEmail ?? "";
                    await VerifyAndPresentGateAsync(em, "", "", "");
                }
                else if (action == "open_purchase_url")
                {
                    string url = data.ContainsKey("url") && data["url"] != null ? data["url"].ToString().Trim() : "";
                    // Only http and https URLs are opened, through the shell's default browser.
                    // Other schemes and empty values are ignored.
                    if (!string.IsNullOrEmpty(url) && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch (Exception) { }
                    }
                }
                else if (action == "enter_studio")
                {
                    // Entering the studio requires a verified result from an earlier check on this
                    // form. A message without one does nothing.
                    if (_pendingVerified != null && _pendingVerified.Verified)
                    {
                        CommitVerifiedSession(_pendingVerified);
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs one access check and returns an AccessCheckResult. When a worker is configured and
        /// returns data, the result is built from that data. Otherwise, or if the worker returns no
        /// data, the result comes from ConfigStore.EvaluateLocalMemberAccess against the locally
        /// stored members.
        /// </summary>
        private async Task<AccessCheckResult> VerifyMemberCoreAsync(string email, string manualCode, string googleIdToken, string googleName)
        {
            // Reloads the config so the check sees the latest member list and worker settings.
            _cfg = ConfigStore.Load();
            AccessCheckResult res = null;
            if (ApiClient.HasCloudflareWorker(_cfg))
            {
                ApiResult apiRes = await ApiClient.VerifyMemberWithCloudflareAsync(_cfg, email, manualCode, googleIdToken);
                // A worker response without a Data dictionary is treated like having no worker,
                // and the local evaluation below is used.
                if (apiRes != null && apiRes.Data != null)
                {
                    Dictionary<string, object> d = apiRes.Data;
                    res = new AccessCheckResult();
                    // Verified requires all three conditions: the call succeeded, a "verified" key
                    // exists, and that key holds a boolean true. A missing key or a string "true"
                    // counts as not verified.
                    res.Verified = apiRes.Success && d.ContainsKey("verified") && d["verified"] is bool && (bool)d["verified"];
                    // The default reason depends on the verification outcome.
                    // VerifyAndPresentGateAsync relies on the reason, for example "invalid_code",
                    // to choose which page step to show.
                    res.Reason = ApiClient.GetStr(d, "reason", res.Verified ? "active" : "not_found");
                    res.Message = !string.IsNullOrEmpty(apiRes.Message) ? apiRes.Message : ApiClient.GetStr(d, "message", "");
                    // Missing fields fall back to the inputs. The email falls back to the trimmed
                    // lower-case input, and the name falls back to the Google name and then to the
                    // email. The plan ID defaults to "lt", and the plan name and expiry text
                    // default to that plan's display name.
                    res.Email = ApiClient.GetStr(d, "email", (email ?? "").Trim().ToLowerInvariant());
                    res.Name = ApiClient.GetStr(d, "name", !string.IsNullOrEmpty(googleName) ? googleName : res.Email);
                    res.PlanId = ApiClient.GetStr(d, "plan_id", "lt");
                    res.PlanName = ApiClient.GetStr(d, "plan_name", ConfigStore.GetPlanDisplayName(res.PlanId));
                    res.VerificationCode = ApiClient.GetStr(d, "verification_code", "");
                    res.ActivatedAtUtc = ApiClient.GetStr(d, "activated_at_utc", "");
                    res.ExpiresAtUtc = ApiClient.GetStr(d, "expires_at_utc", "");
                    res.ExpiryDisplay = ApiClient.GetStr(d, "expiry_text", ConfigStore.GetPlanDisplayName(res.PlanId));
                    // The device ID always comes from the local config, never from the response.
                    res.DeviceId = _cfg.DeviceId ?? "";
                    return res;
                }
            }
            AccessCheckResult localRes = ConfigStore.EvaluateLocalMemberAccess(_cfg, email, manualCode, DateTime.UtcNow);
            // A local result with no name takes the name from Google sign-in, when one was given.
            if (!string.IsNullOrWhiteSpace(googleName) && string.IsNullOrWhiteSpace(localRes.Name))
            {
                localRes.Name = googleName;
            }
            return localRes;
        }

        /// <summary>
        /// Runs a check for the web gate and pushes the outcome to the page. Success stores the
        /// result as pending and shows the verified step. A failure shows the login step for a
        /// wrong code and the locked step for every other reason.
        /// </summary>
        private async Task VerifyAndPresentGateAsync(string email, string manualCode, string googleIdToken, string googleName)
        {
            if (_isBusy) return;
            _isBusy = true;
            try
            {
                AccessCheckResult res = await VerifyMemberCoreAsync(email, manualCode, googleIdToken, googleName);
                // The latest result replaces the initial gate, so a later config-file change
                // re-checks this email rather than the original one.
                _initialGate = res;
                if (res.Verified)
                {
                    _pendingVerified = res;
                    PushGateState("verified", res, res.Message, false);
                }
                else
                {
                    _pendingVerified = null;
                    // Only a wrong code sends the user back to the login form to retype it.
                    // Reasons such as an expired or missing membership land on the locked step.
                    if (res.Reason == "invalid_code")
                        PushGateState("login", res, res.Message, true);
                    else
                        PushGateState("locked", res, res.Message, true);
                }
            }
            finally { _isBusy = false; }
        }

        /// <summary>
        /// Saves a verified result as the active session and updates the member list, then writes
        /// the config to disk. An existing member with the same email is updated in place. A new
        /// member record is added only when the result is verified.
        /// </summary>
        private void CommitVerifiedSession(AccessCheckResult res)
        {
            if (_cfg == null) _cfg = ConfigStore.Load();
            _cfg.UserEmail = res.Email;
            if (!string.IsNullOrWhiteSpace(res.Name)) _cfg.UserName = res.Name;
            _cfg.LicenseVerifiedEmail = res.Email;
            _cfg.LicenseCode = res.VerificationCode;
            _cfg.ActivePlanId = res.PlanId;
            _cfg.ActiveExpiresAtUtc = res.ExpiresAtUtc ?? "";
            // The plan label is upper-cased together with its prefix. A plan name "Gold" is saved
            // as "PAKET GOLD". A null plan name uses the display name for the plan ID.
            _cfg.PlanLabel = ("PAKET " + (res.PlanName ?? ConfigStore.GetPlanDisplayName(res.PlanId))).ToUpperInvariant();
            _cfg.ExpiryText = res.ExpiryDisplay ?? "Aktif";
            _cfg.LoggedOut = false;

            if (_cfg.MemberLicenses == null)
            {
                _cfg.MemberLicenses = new List<MemberLicenseRecord>();
            }

            // Without an email there is no member to match, so only the session fields above are
            // saved.
            if (!string.IsNullOrEmpty(res.Email))
            {
                bool found = false;
                foreach (MemberLicenseRecord existing in _cfg.MemberLicenses)
                {
                    // Matching trims the stored email and compares without regard to case, so
                    // differences in case or surrounding spaces do not create a duplicate record.
                    // Only the first match is updated.
                    if (existing != null && String.Equals((existing.Email ?? "").Trim(), res.Email, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        existing.Active = true;
                        if (!string.IsNullOrWhiteSpace(res.PlanId)) existing.PlanId = res.PlanId;
                        if (!string.IsNullOrWhiteSpace(res.PlanName)) existing.PlanName = res.PlanName;
                        if (!string.IsNullOrWhiteSpace(res.VerificationCode)) existing.VerificationCode = res.VerificationCode;
                        // The expiry is always overwritten, even with an empty value. The other
                        // plan fields change only when the result has a non-blank value.
                        existing.ExpiresAtUtc = res.ExpiresAtUtc ?? "";
                        if (!string.IsNullOrWhiteSpace(res.ActivatedAtUtc)) existing.ActivatedAtUtc = res.ActivatedAtUtc;
                        // An existing device ID or name is kept. They are only filled in when the
                        // record has none.
                        if (string.IsNullOrWhiteSpace(existing.DeviceId) && !string.IsNullOrWhiteSpace(_cfg.DeviceId))
                        {
                            existing.DeviceId = _cfg.DeviceId;
                        }
                        if (!string.IsNullOrWhiteSpace(res.Name) && string.IsNullOrWhiteSpace(existing.Name))
                        {
                            existing.Name = res.Name;
                        }
                        break;
                    }
                }
                if (!found && res.Verified)
                {
                    MemberLicenseRecord newRec = new MemberLicenseRecord();
                    newRec.Id = Guid.NewGuid().ToString("N");
                    newRec.Email = res.Email.Trim().ToLowerInvariant();
                    newRec.Name = !string.IsNullOrWhiteSpace(res.Name) ? res.Name : res.Email.Split('@')[0];
                    newRec.PlanId = string.IsNullOrWhiteSpace(res.PlanId) ? "lt" : res.PlanId;
                    newRec.PlanName = !string.IsNullOrWhiteSpace(res.PlanName) ? res.PlanName : ConfigStore.GetPlanDisplayName(res.PlanId);
                    // With no code in the result, a code is generated from the plan ID and email.
                    // With no activation time, the current UTC time is stored in an ISO-like
                    // format that ends in Z and uses the invariant culture.
                    newRec.VerificationCode = !string.IsNullOrWhiteSpace(res.VerificationCode) ? res.VerificationCode : ConfigStore.GenerateVerificationCode(res.PlanId, res.Email);
                    newRec.ActivatedAtUtc = !string.IsNullOrWhiteSpace(res.ActivatedAtUtc) ? res.ActivatedAtUtc : DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                    newRec.ExpiresAtUtc = res.ExpiresAtUtc ?? "";
                    newRec.DeviceId = _cfg.DeviceId ?? "";
                    newRec.Active = true;
                    _cfg.MemberLicenses.Add(newRec);
                }
            }

            ConfigStore.Save(_cfg);
        }

        /// <summary>
        /// Copies a desktop-license server response into the config and saves it. Each field falls
        /// back to the typed email or code, or to the current config value. The referral code,
        /// session token and contact handles replace stored values only when the response has
        /// non-empty values.
        /// </summary>
        private void ApplyVerifiedLicenseData(Dictionary<string, object> d, string fallbackEmail, string fallbackCode)
        {
            _cfg.UserEmail = ApiClient.GetStr(d, "email", fallbackEmail);
            _cfg.LicenseVerifiedEmail = _cfg.UserEmail;
            _cfg.LicenseCode = ApiClient.GetStr(d, "license_code", fallbackCode);
            _cfg.PlanLabel = ApiClient.GetStr(d, "plan_label", _cfg.PlanLabel ?? "PREMIUM");
            _cfg.ExpiryText = ApiClient.GetStr(d, "expiry_text", _cfg.ExpiryText ?? "Aktif");
            string refCode = ApiClient.GetStr(d, "referral_code", "");
            if (!String.IsNullOrEmpty(refCode)) _cfg.ReferralCode = refCode;
            string tok = ApiClient.GetStr(d, "token", "");
            if (!String.IsNullOrEmpty(tok)) _cfg.SessionToken = tok;

            // Contact settings are read only when desktop_config is present as a nested
            // dictionary. Any other shape is ignored.
            if (d != null && d.ContainsKey("desktop_config") && d["desktop_config"] is Dictionary<string, object>)
            {
                Dictionary<string, object> rc = (Dictionary<string, object>)d["desktop_config"];
                string tt = ApiClient.GetStr(rc, "tiktok_handle", "");
                string wa = ApiClient.GetStr(rc, "wa_cs", "");
                if (!String.IsNullOrEmpty(tt)) _cfg.SocialHandle = tt;
                if (!String.IsNullOrEmpty(wa)) _cfg.WhatsAppNumber = wa;
            }
            _cfg.LoggedOut = false;
            ConfigStore.Save(_cfg);
        }

        /// <summary>
        /// Native Google button. When OAuth or a worker is available it tries real Google sign-in
        /// and verifies the returned email. If sign-in is impossible because there is no client ID,
        /// it falls back to asking for an email in a dialog and verifies that instead.
        /// </summary>
        private async Task HandleGoogleSignInAsync()
        {
            if (_isBusy) return;
            _cfg = ConfigStore.Load();

            // Any outcome other than success or NO_CLIENT_ID ends the sign-in with a warning. Only
            // the missing-client case reaches the email prompt below.
            if (!string.IsNullOrWhiteSpace(_cfg.GoogleOAuthClientId) || ApiClient.HasCloudflareWorker(_cfg))
            {
                GoogleOAuthResult oauth = await ApiClient.PerformGoogleOAuthAsync(_cfg);
                if (oauth.Success && !string.IsNullOrEmpty(oauth.Email))
                {
                    _txtEmail.Text = oauth.Email;
                    await RunLiveVerificationAsync(oauth.Email, "", oauth.IdToken, oauth.Name);
                    return;
                }
                if (oauth.Error != "NO_CLIENT_ID")
                {
                    MessageBox.Show(String.IsNullOrEmpty(oauth.Error) ? "Login Google dibatalkan." : oauth.Error, "Masuk dengan Google", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // The prompt is prefilled with the email box text, or with the stored email when the
            // box is empty.
            string defaultEmail = !String.IsNullOrWhiteSpace(_txtEmail.Text) ? _txtEmail.Text.Trim() : (_cfg.UserEmail ?? "");
            string entered = SimpleInputDialog.Prompt("Masuk dengan Google — Pilih Email Lisensi", "Masukkan email Google pemilik lisensi aktif:", defaultEmail);
            if (String.IsNullOrWhiteSpace(entered)) return;
            entered = entered.Trim();
            // This needs an '@' after at least one character. An input with no '@' gives -1, and
            // one starting with '@' gives 0, and both are rejected. An input whose '@' is at index
            // 1 or later passes.
            if (entered.IndexOf('@') < 1)
            {
                MessageBox.Show("Masukkan alamat email Google yang valid.", "Masuk dengan Google", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _txtEmail.Text = entered;
            await RunLiveVerificationAsync(entered, "");
        }

        /// <summary>
        /// Validates the manual form fields before starting a live check. Problems are shown in the
        /// status label, not in a dialog.
        /// </summary>
        private async Task VerifyManualLicenseAsync()
        {
            if (_isBusy) return;
            string email = (_txtEmail.Text ?? "").Trim();
            string code = (_txtLicense.Text ?? "").Trim();
            if (String.IsNullOrEmpty(email) || email.IndexOf('@') < 1) {
                _lblStatus.ForeColor = Color.FromArgb(248, 113, 113);
                _lblStatus.Text = "Masukkan email pemilik lisensi yang valid.";
                return;
            }
            // The only code rule applied here is a length of at least 4 after trimming.
            if (code.Length < 4) {
                _lblStatus.ForeColor = Color.FromArgb(248, 113, 113);
                _lblStatus.Text = "Masukkan kode verifikasi yang valid.";
                return;
            }
            await RunLiveVerificationAsync(email, code);
        }

        /// <summary>
        /// Native verification path. It tries the member check first, and if that fails it tries
        /// the desktop-license endpoint. Whichever succeeds first saves its data and closes the
        /// form with OK. If both fail, it shows the member message first, then the server message,
        /// then a default text.
        /// </summary>
        private async Task RunLiveVerificationAsync(string email, string code, string googleIdToken = "", string googleName = "")
        {
            // Callers check _isBusy before calling in; this method sets the flag without checking
            // it.
            _isBusy = true;
            _btnVerify.Text = "Memeriksa akses...";
            _lblStatus.ForeColor = Color.FromArgb(147, 197, 253);
            _lblStatus.Text = "Memeriksa akses akun Google & durasi paket...";

            try
            {
                AccessCheckResult res = await VerifyMemberCoreAsync(email, code, googleIdToken, googleName);
                if (res.Verified)
                {
                    CommitVerifiedSession(res);
                    _lblStatus.ForeColor = Color.FromArgb(74, 222, 128);
                    _lblStatus.Text = "Kode Verifikasi: " + res.VerificationCode + " · " + res.ExpiryDisplay;
                    // The short delay keeps the success text visible for a moment before the form
                    // closes.
                    await Task.Delay(450);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                // This second check runs only when the member check has failed. It stores its data
                // through ApplyVerifiedLicenseData, not through CommitVerifiedSession, so the
                // member list is left unchanged.
                ApiResult netRes = await ApiClient.VerifyDesktopLicenseAsync(_cfg, email, code);
                if (netRes != null && netRes.Success && netRes.Data != null)
                {
                    ApplyVerifiedLicenseData(netRes.Data, email, code);
                    _lblStatus.ForeColor = Color.FromArgb(74, 222, 128);
                    _lblStatus.Text = "Lisensi aktif terverifikasi! Memuat studio...";
                    await Task.Delay(350);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    string errMsg = !String.IsNullOrEmpty(res.Message) ? res.Message : ((netRes != null && !String.IsNullOrEmpty(netRes.Message)) ? netRes.Message : "Akses tidak ditemukan.");
                    _lblStatus.ForeColor = Color.FromArgb(248, 113, 113);
                    _lblStatus.Text = errMsg;
                }
            }
            catch (Exception ex)
            {
                _lblStatus.ForeColor = Color.FromArgb(248, 113, 113);
                _lblStatus.Text = "Gagal memeriksa lisensi: " + ex.Message;
            }
            finally
            {
                _isBusy = false;
                // The button text is only reset while the form still exists. After a successful
                // Close the form may already be disposed.
                if (!this.IsDisposed) _btnVerify.Text = "Periksa Lisensi";
            }
        }

        /// <summary>
        /// Lays out the native UI in a fixed-width column inside the scroll host. It contains the
        /// logo, title, Google card, manual toggle, manual card and server-environment label.
        /// Positions are absolute pixels, so moving one block means adjusting the Y values of the
        /// blocks below it.
        /// </summary>
        private void BuildContent()
        {
            _innerWrap = new Panel { Width = 492, Height = 640, BackColor = Color.Transparent, Location = new Point(24, 16) };
            _scrollHost.Controls.Add(_innerWrap);

            // Logo Badge
            Panel logoBadge = new Panel { Size = new Size(64, 64), Location = new Point((_innerWrap.Width - 64) / 2, 2), BackColor = Color.Transparent };
            Image brandLogoImg = UiTheme.LoadAssetImage("login_brand_icon.png");
            // The badge draws the brand image clipped to a rounded square. If the image cannot be
            // loaded, it draws a purple gradient tile with "AI" text instead.
            logoBadge.Paint += (s, e) => {
                Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                Rectangle r = new Rectangle(0, 0, logoBadge.Width - 1, logoBadge.Height - 1);
                if (brandLogoImg != null) {
                    using (System.Drawing.Drawing2D.GraphicsPath gp = UiTheme.CreateRoundRect(r, 14)) {
                        g.SetClip(gp); g.DrawImage(brandLogoImg, r); g.ResetClip();
                    }
                    using (Pen p = new Pen(Color.FromArgb(90, 139, 92, 246), 1.2f)) { g.DrawPath(p, UiTheme.CreateRoundRect(r, 14)); }
                } else {
                    using (System.Drawing.Drawing2D.GraphicsPath gp = UiTheme.CreateRoundRect(r, 12)) {
                        using (System.Drawing.Drawing2D.LinearGradientBrush lb = new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.FromArgb(139, 92, 246), Color.FromArgb(99, 60, 214), 90f)) { g.FillPath(lb, gp); }
                    }
                    TextRenderer.DrawText(g, "AI", new Font("Segoe UI", 17f, FontStyle.Bold), r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };
            _innerWrap.Controls.Add(logoBadge);

            Label lblTitle = new Label { Text = "Masuk ke " + _cfg.BrandName, Font = new Font("Segoe UI", 17.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(0, 68), Size = new Size(_innerWrap.Width, 34), TextAlign = ContentAlignment.MiddleCenter };
            _innerWrap.Controls.Add(lblTitle);

            Label lblVer = new Label { Text = (_cfg.BrandName ?? "Jarvis AI Studio") + " v5.5.13", Font = new Font("Segoe UI", 9.2f, FontStyle.Regular), ForeColor = Color.FromArgb(59, 130, 246), Location = new Point(0, 102), Size = new Size(_innerWrap.Width, 22), TextAlign = ContentAlignment.MiddleCenter };
            _innerWrap.Controls.Add(lblVer);

            // Google card
            Panel googleCard = CreateRoundedCard(0, 138, _innerWrap.Width, 186);
            _innerWrap.Controls.Add(googleCard);

            Label lblGTitle = new Label { Text = "Masuk dengan Google", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(22, 20), Size = new Size(googleCard.Width - 44, 26) };
            googleCard.Controls.Add(lblGTitle);

            Label lblGDesc = new Label { Text = "Gunakan email Google pemilik lisensi. Semua lisensi aktif milik email tersebut akan tersedia untuk dipilih.", Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(156, 163, 175), Location = new Point(22, 50), Size = new Size(googleCard.Width - 44, 38) };
            googleCard.Controls.Add(lblGDesc);

            _btnGoogle = new RoundedButton { Text = "G   Masuk dengan Google", FillColor = Color.White, HoverColor = Color.FromArgb(241, 245, 249), BorderColor = Color.FromArgb(226, 232, 240), ForeColor = Color.FromArgb(15, 23, 42), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Location = new Point(22, 104), Size = new Size(googleCard.Width - 44, 48), CornerRadius = 6 };
            _btnGoogle.Click += async delegate { await HandleGoogleSignInAsync(); };
            googleCard.Controls.Add(_btnGoogle);

            // Manual toggle row
            _toggleRow = new Panel { Location = new Point(0, 340), Size = new Size(_innerWrap.Width, 32), BackColor = Color.Transparent, Cursor = Cursors.Hand };
            _toggleRow.Paint += (s, e) => {
                Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                Rectangle cr = new Rectangle(2, 6, 18, 18);
                using (SolidBrush cb = new SolidBrush(Color.White)) { g.FillEllipse(cb, cr); }
                using (Pen pen = new Pen(Color.FromArgb(15, 23, 42), 1.8f)) {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round; pen.EndCap = System.Drawing.Drawing2D.LineCap.Round; pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    if (_manualExpanded) {
                        g.DrawLines(pen, new PointF[] { new PointF(7, 16.5f), new PointF(11, 12.5f), new PointF(15, 16.5f) });
                    } else {
                        g.DrawLines(pen, new PointF[] { new PointF(7, 13.5f), new PointF(11, 17.5f), new PointF(15, 13.5f) });
                    }
                }
                TextRenderer.DrawText(g, "Gunakan kode lisensi secara manual", new Font("Segoe UI", 9.2f, FontStyle.Regular), new Rectangle(28, 0, _toggleRow.Width - 32, _toggleRow.Height), Color.FromArgb(226, 232, 240), TextFormatFlags.VerticalCenter);
            };
            // Clicking the row flips the manual card's visibility and repaints the row so its
            // chevron matches the new state. The blocks below do not move when the card is hidden.
            _toggleRow.Click += delegate {
                _manualExpanded = !_manualExpanded;
                _manualCard.Visible = _manualExpanded;
                _toggleRow.Invalidate();
            };
            _innerWrap.Controls.Add(_toggleRow);

            // Manual card
            _manualCard = CreateRoundedCard(0, 380, _innerWrap.Width, 272);
            _innerWrap.Controls.Add(_manualCard);

            Label lblMTitle = new Label { Text = "Gunakan ini hanya jika akun Google belum memiliki lisensi atau admin memberi kode aktivasi khusus.", Font = new Font("Segoe UI", 8.8f), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(22, 18), Size = new Size(_manualCard.Width - 44, 36) };
            _manualCard.Controls.Add(lblMTitle);

            Label lblEmailL = new Label { Text = "EMAIL PEMILIK", Font = new Font("Segoe UI", 7.8f, FontStyle.Bold), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(22, 62), Size = new Size(200, 16) };
            _manualCard.Controls.Add(lblEmailL);

            Panel emailWrap = CreateDarkInputWrap(22, 82, _manualCard.Width - 44, 38, _cfg.UserEmail ?? "", out _txtEmail);
            _manualCard.Controls.Add(emailWrap);

            Label lblLicenseL = new Label { Text = "KODE LISENSI", Font = new Font("Segoe UI", 7.8f, FontStyle.Bold), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(22, 128), Size = new Size(200, 16) };
            _manualCard.Controls.Add(lblLicenseL);

            Panel licWrap = CreateDarkInputWrap(22, 148, _manualCard.Width - 44, 38, _cfg.LicenseCode ?? "", out _txtLicense);
            _manualCard.Controls.Add(licWrap);

            _btnVerify = new RoundedButton { Text = "Periksa Lisensi", FillColor = Color.FromArgb(37, 99, 235), HoverColor = Color.FromArgb(29, 78, 216), ForeColor = Color.White, Font = new Font("Segoe UI", 9.6f, FontStyle.Bold), Location = new Point(22, 200), Size = new Size(_manualCard.Width - 44, 42), CornerRadius = 6 };
            _btnVerify.Click += async delegate { await VerifyManualLicenseAsync(); };
            _manualCard.Controls.Add(_btnVerify);

            _lblStatus = new Label { Text = "", Font = new Font("Segoe UI", 8.1f, FontStyle.Bold), ForeColor = Color.FromArgb(74, 222, 128), Location = new Point(16, 246), Size = new Size(_manualCard.Width - 32, 34), TextAlign = ContentAlignment.MiddleCenter };
            _manualCard.Controls.Add(_lblStatus);

            // The card is made taller here because the status label, at Y 246 with height 34,
            // would extend past the original height of 272.
            _manualCard.Height = 290;

            // Env label
            _lblEnvSwitch = new Label { Text = BuildEnvLabel(), Font = new Font("Segoe UI", 7.8f, FontStyle.Regular), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(0, 678), Size = new Size(_innerWrap.Width, 22), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            // Each click switches between production and staging, saves the config at once and
            // refreshes the label. Any value other than "production" counts as staging and
            // switches to production.
            _lblEnvSwitch.Click += delegate { _cfg.ApiEnvironment = String.Equals(_cfg.ApiEnvironment, "production", StringComparison.OrdinalIgnoreCase) ? "staging" : "production"; ConfigStore.Save(_cfg); _lblEnvSwitch.Text = BuildEnvLabel(); };
            _innerWrap.Controls.Add(_lblEnvSwitch);

            // The final height covers the environment label at Y 678 with height 22, so the scroll
            // host can scroll down to it on short windows.
            _innerWrap.Height = 710;
        }

        /// <summary>
        /// Creates a dark panel that paints its own rounded fill and a 1-pixel border on every
        /// paint, giving the look of a card with rounded corners.
        /// </summary>
        private Panel CreateRoundedCard(int x, int y, int w, int h)
        {
            Panel p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Color.FromArgb(17, 21, 32) };
            p.Paint += (s, e) => {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, p.Width - 1, p.Height - 1);
                using (System.Drawing.Drawing2D.GraphicsPath gp = UiTheme.CreateRoundRect(r, 12)) {
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(17, 21, 32))) { e.Graphics.FillPath(sb, gp); }
                    using (Pen pen = new Pen(Color.FromArgb(36, 44, 64), 1f)) { e.Graphics.DrawPath(pen, gp); }
                }
            };
            return p;
        }

        /// <summary>
        /// Creates a rounded dark frame around a borderless TextBox and returns the TextBox through
        /// tb. The wrap's padding insets the docked TextBox so it sits inside the painted border.
        /// </summary>
        private Panel CreateDarkInputWrap(int x, int y, int w, int h, string initialText, out TextBox tb)
        {
            Panel wrap = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Color.FromArgb(18, 20, 28), Padding = new Padding(12, 9, 12, 7) };
            wrap.Paint += (s, e) => {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, wrap.Width - 1, wrap.Height - 1);
                using (System.Drawing.Drawing2D.GraphicsPath gp = UiTheme.CreateRoundRect(r, 8)) { Color bgC = Color.FromArgb(18, 20, 28);
                    using (SolidBrush sb = new SolidBrush(bgC)) { e.Graphics.FillPath(sb, gp); }
                    using (Pen pen = new Pen(Color.FromArgb(40, 46, 64), 1f)) { e.Graphics.DrawPath(pen, gp); }
                }
            };

            // The TextBox background matches the wrap's fill colour, so the box blends into the
            // rounded frame.
            tb = new TextBox { Text = initialText, Dock = DockStyle.Fill, BackColor = Color.FromArgb(18, 20, 28), ForeColor = Color.White, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.5f) };
            wrap.Controls.Add(tb);
            return wrap;
        }

        /// <summary>
        /// Centres the content column horizontally in the scroll host and keeps it 14 pixels from
        /// the top. It does nothing if called before the controls exist.
        /// </summary>
        private void CenterContent()
        {
            if (_innerWrap == null || _scrollHost == null) return;
            int availW = _scrollHost.ClientSize.Width;
            // With a client width of 900, the column of 492 is placed at x = (900 - 492) / 2 =
            // 204. With a width of 400 the result is negative, so x is clamped to 14 and the
            // column scrolls horizontally.
            int newX = Math.Max(14, (availW - _innerWrap.Width) / 2);
            _innerWrap.Location = new Point(newX, 14);
        }

        /// <summary>
        /// Text for the environment switch. Any value other than "production", ignoring case, is
        /// shown as staging.
        /// </summary>
        private string BuildEnvLabel()
        {
            bool isProd = string.Equals(_cfg.ApiEnvironment, "production", StringComparison.OrdinalIgnoreCase);
            return "Server: " + (isProd ? "PRODUKSI (galvetro.com)" : "STAGING (Pengujian)") + " — klik untuk ganti";
        }

        /// <summary>
        /// Watches the config file and reacts to edits made elsewhere. Events are marshalled to the
        /// UI thread and restart a 220 ms timer, so a burst of writes triggers a single reload.
        /// Setup errors are swallowed, which leaves the form working without the watcher.
        /// </summary>
        private void SetupGateWatcher()
        {
            try
            {
                _cfgDebounce = new System.Windows.Forms.Timer { Interval = 220 };
                // The timer is stopped first so each burst produces one tick. A tick reloads the
                // config and then, when the web gate is ready, either re-checks the last-checked
                // email or refreshes the login step.
                _cfgDebounce.Tick += async delegate {
                    _cfgDebounce.Stop();
                    _cfg = ConfigStore.Load();
                    if (_gateWebReady && _initialGate != null && !String.IsNullOrEmpty(_initialGate.Email))
                    {
                        await VerifyAndPresentGateAsync(_initialGate.Email, "", "", "");
                    }
                    else if (_gateWebReady)
                    {
                        PushGateState("login", _initialGate, "", false);
                    }
                };
                string cfgFile = ConfigStore.AppLocalDataFile;
                string watchDir = Path.GetDirectoryName(cfgFile);
                if (!Directory.Exists(watchDir)) Directory.CreateDirectory(watchDir);
                // The watcher is limited to the config file's own name in its folder. Created is
                // handled as well as Changed, so a file that is replaced by writing a new copy
                // still triggers a refresh.
                _cfgWatcher = new FileSystemWatcher(watchDir, Path.GetFileName(cfgFile));
                _cfgWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                FileSystemEventHandler onCfgChanged = new FileSystemEventHandler((s, e) => {
                    try {
                        // FileSystemWatcher raises events on a pool thread, and the WinForms timer
                        // must be touched on the UI thread, so the restart is posted with
                        // BeginInvoke.
                        if (this.InvokeRequired) {
                            this.BeginInvoke((System.Action)(() => { _cfgDebounce.Stop(); _cfgDebounce.Start(); }));
                        } else {
                            _cfgDebounce.Stop(); _cfgDebounce.Start();
                        }
                    } catch { }
                });
                _cfgWatcher.Changed += onCfgChanged; _cfgWatcher.Created += onCfgChanged;
                _cfgWatcher.EnableRaisingEvents = true;
            }
            catch { }
        }
    }
}
