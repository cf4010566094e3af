/*
 * Provides the modal forms used to add, rename and delete accounts of a workspace site.
 * AddProfileDialog and EditProfileDialog only collect input and expose it through read-only
 * properties after they close; they never change a ProfileItem or the config themselves.
 * EditWorkspaceDialog drives them. ShowForNewProfile builds a small add form inline and only
 * reports the typed values to a callback. ShowForProfile runs EditProfileDialog, applies a delete
 * or an edit to the site's profile list or the ProfileItem in place, saves the AppConfig and
 * notifies the caller. Result properties are meaningful only for the matching DialogResult and
 * stay null otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DordaNo
{
    /// <summary>
    /// Single-field form that asks for an account name of at most 20 typed characters. The trimmed
    /// name is exposed as ProfileName once the form closes with OK.
    /// </summary>
    public class AddProfileDialog : Form
    {
        private TextBox _txtName;
        /// <summary>
        /// Shows the live length against the 20-character limit, for example "7/20" for a
        /// seven-letter name.
        /// </summary>
        private Label _lblCounter;

        /// <summary>
        /// Set only on a non-blank submit, from either the add button or Enter. It stays null after
        /// Cancel or closing the window.
        /// </summary>
        public string ProfileName { get; private set; }

        public AddProfileDialog(string siteName, string defaultName)
        {
            this.Text = "Tambah Akun " + siteName;
            this.Size = new Size(440, 240);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(20, 22, 30);
            this.ForeColor = Color.White;
            UiTheme.EnableDarkTitleBar(this.Handle);

            Label lblTitle = new Label
            {
                Text = "Tambah Akun " + siteName,
                Font = new Font("Segoe UI", 13.5f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(22, 20),
                Size = new Size(380, 28)
            };
            this.Controls.Add(lblTitle);

            Label lblDesc = new Label
            {
                Text = "Anda akan menambahkan profil " + siteName + ". Beri nama akun:",
                Font = new Font("Segoe UI", 8.8f),
                ForeColor = UiTheme.TextMuted,
                Location = new Point(22, 54),
                Size = new Size(380, 22)
            };
            this.Controls.Add(lblDesc);

            Panel inputWrap = new Panel
            {
                BackColor = Color.FromArgb(28, 31, 42),
                Location = new Point(22, 84),
                Size = new Size(378, 36),
                Padding = new Padding(10, 8, 10, 6)
            };
            // Draws a one-pixel frame just inside the panel edge; subtracting 1 from Width and
            // Height keeps the right and bottom lines inside the client area. The panel's Padding
            // insets the borderless text box so it does not cover the frame.
            inputWrap.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Color.FromArgb(46, 52, 70), 1))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, inputWrap.Width - 1, inputWrap.Height - 1);
                }
            };

            // A null defaultName falls back to the site name plus " 1", so a site named "Mail"
            // gives "Mail 1". MaxLength limits typing only, so a longer default is kept and the
            // counter can start above 20.
            _txtName = new TextBox
            {
                Text = defaultName ?? (siteName + " 1"),
                MaxLength = 20,
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(28, 31, 42),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9.5f)
            };
            inputWrap.Controls.Add(_txtName);
            this.Controls.Add(inputWrap);

            _lblCounter = new Label
            {
                Text = _txtName.Text.Length + "/20",
                Font = new Font("Segoe UI", 7.8f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(320, 124),
                Size = new Size(80, 18),
                TextAlign = ContentAlignment.MiddleRight
            };
            this.Controls.Add(_lblCounter);

            // Keeps the counter in step with every change to the text, including paste and
            // deletion.
            _txtName.TextChanged += (s, e) =>
            {
                _lblCounter.Text = _txtName.Text.Length + "/20";
            };

            RoundedButton btnCancel = new RoundedButton
            {
                Text = "Batal",
                FillColor = Color.FromArgb(39, 43, 56),
                HoverColor = Color.FromArgb(54, 60, 78),
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(182, 152),
                Size = new Size(92, 34),
                CornerRadius = 8
            };
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(btnCancel);

            RoundedButton btnAdd = new RoundedButton
            {
                Text = "Tambah Akun",
                FillColor = UiTheme.AccentPurple,
                HoverColor = UiTheme.AccentPurpleBright,
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(282, 152),
                Size = new Size(118, 34),
                CornerRadius = 8
            };
            btnAdd.Click += (s, e) =>
            {
                // Blank names are ignored and the dialog stays open. The stored name is trimmed,
                // so "  Work " becomes "Work".
                if (string.IsNullOrWhiteSpace(_txtName.Text)) return;
                this.ProfileName = _txtName.Text.Trim();
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(btnAdd);

            // With no AcceptButton, Enter is handled by the KeyDown handler below instead. It
            // submits only while the name box has focus and applies the same blank check as the
            // add button.
            this.AcceptButton = null;
            _txtName.KeyDown += (s, e) =>
            {
                // SuppressKeyPress keeps the Enter key from being passed on to the text box after
                // it has been handled here.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (!string.IsNullOrWhiteSpace(_txtName.Text)) { this.ProfileName = _txtName.Text.Trim(); this.DialogResult = DialogResult.OK; this.Close(); } }
            };
        }
    }

    /// <summary>
    /// Edits one ProfileItem's name, email and two badge strings, or requests its deletion. It only
    /// reads the item, so the caller decides whether to apply the results.
    /// </summary>
    public class EditProfileDialog : Form
    {
        public string ProfileName { get; private set; }
        public string ProfileEmail { get; private set; }
        public string TierBadge { get; private set; }
        public string QuotaBadge { get; private set; }
        /// <summary>
        /// True only after the user confirms deletion. The form then closes with DialogResult.Abort
        /// rather than OK, and the edit properties stay null.
        /// </summary>
        public bool DeleteRequested { get; private set; }

        public EditProfileDialog(ProfileItem prof)
        {
            this.Text = "Edit Profil - Jarvis AI Studio";
            this.Size = new Size(420, 310);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(20, 22, 30);
            this.ForeColor = Color.White;
            UiTheme.EnableDarkTitleBar(this.Handle);

            Label lblTitle = new Label { Text = "Nama Profil:", Location = new Point(20, 18), AutoSize = true, ForeColor = UiTheme.TextMuted, Font = UiTheme.FontSmallBold };
            // The name limit here is 24 typed characters, while AddProfileDialog allows 20. A name
            // edited here can therefore be longer than one created there.
            TextBox tName = new TextBox { Text = prof.Name ?? "", MaxLength = 24, Location = new Point(20, 38), Size = new Size(362, 26), BackColor = UiTheme.BgCard, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontNormal };

            Label lblEmail = new Label { Text = "Email Akun:", Location = new Point(20, 74), AutoSize = true, ForeColor = UiTheme.TextMuted, Font = UiTheme.FontSmallBold };
            TextBox tEmail = new TextBox { Text = prof.Email ?? "", Location = new Point(20, 94), Size = new Size(362, 26), BackColor = UiTheme.BgCard, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontNormal };

            Label lblTier = new Label { Text = "Badge Paket (mis: PRO):", Location = new Point(20, 130), AutoSize = true, ForeColor = UiTheme.TextMuted, Font = UiTheme.FontSmallBold };
            TextBox tTier = new TextBox { Text = prof.TierBadge ?? "", Location = new Point(20, 150), Size = new Size(172, 26), BackColor = UiTheme.BgCard, ForeColor = Color.FromArgb(74, 222, 128), BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontNormal };

            Label lblQuota = new Label { Text = "Badge Kuota (mis: 820):", Location = new Point(210, 130), AutoSize = true, ForeColor = UiTheme.TextMuted, Font = UiTheme.FontSmallBold };
            TextBox tQuota = new TextBox { Text = prof.QuotaBadge ?? "", Location = new Point(210, 150), Size = new Size(172, 26), BackColor = UiTheme.BgCard, ForeColor = Color.FromArgb(147, 197, 253), BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontNormal };

            RoundedButton btnDel = new RoundedButton { Text = "Hapus Akun", FillColor = Color.FromArgb(69, 20, 28), HoverColor = Color.FromArgb(127, 29, 29), BorderColor = Color.FromArgb(153, 27, 27), ForeColor = Color.FromArgb(254, 202, 202), Location = new Point(20, 206), Size = new Size(134, 36), Font = UiTheme.FontNormalBold };
            btnDel.Click += (s, e) =>
            {
                // Deletion needs a Yes in the confirmation box. No leaves this dialog open with
                // nothing changed.
                if (MessageBox.Show("Hapus profil '" + prof.Name + "'?", "Jarvis AI Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    this.DeleteRequested = true; this.DialogResult = DialogResult.Abort; this.Close();
                }
            };

            RoundedButton btnSave = new RoundedButton { Text = "Simpan Perubahan", FillColor = UiTheme.AccentPurpleBright, HoverColor = UiTheme.AccentPurpleBright, Location = new Point(164, 206), Size = new Size(218, 36), Font = UiTheme.FontNormalBold };
            btnSave.Click += (s, e) =>
            {
                // Only the name is required. Email and badges may be empty after trimming, and a
                // tier typed as " PRO " becomes "PRO".
                if (string.IsNullOrWhiteSpace(tName.Text)) return;
                this.ProfileName = tName.Text.Trim();
                this.ProfileEmail = tEmail.Text.Trim();
                this.TierBadge = tTier.Text.Trim();
                this.QuotaBadge = tQuota.Text.Trim();
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            this.Controls.AddRange(new Control[] { lblTitle, tName, lblEmail, tEmail, lblTier, tTier, lblQuota, tQuota, btnDel, btnSave });
        }
    }

    /// <summary>
    /// Account dialogs of a workspace site: a new account (name and email) and the profile's own
    /// edit dialog.
    /// </summary>
    public static class EditWorkspaceDialog
    {
        /// <summary>
        /// Asks for a new account's name and email. On OK the typed values (trimmed, possibly
        /// empty) go to onNameEmail; the caller decides what is accepted.
        /// </summary>
        public static DialogResult ShowForNewProfile(IWin32Window owner, AppConfig cfg, WorkspaceSite site, Action<string, string> onNameEmail)
        {
            // The form is disposed by the using block only after its text boxes have been read
            // below, so the typed values are still available once ShowDialog returns.
            using (Form dlg = new Form())
            {
                dlg.Text = "Tambah Akun " + site.Name;
                dlg.Size = new Size(420, 240);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.BackColor = Color.FromArgb(20, 22, 30);
                dlg.ForeColor = Color.White;
                UiTheme.EnableDarkTitleBar(dlg.Handle);

                Label lblName = new Label { Text = "Nama Akun:", Location = new Point(20, 18), AutoSize = true, ForeColor = UiTheme.TextMuted, Font = UiTheme.FontSmallBold };
                // The suggested name numbers the next account from the current profile count, not
                // from existing names. A site named "Docs" with 2 profiles suggests "Docs 3", even
                // if one is already called that.
                TextBox tName = new TextBox { Text = site.Name + " " + (site.Profiles.Count + 1), MaxLength = 24, Location = new Point(20, 38), Size = new Size(362, 26), BackColor = UiTheme.BgCard, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontNormal };
                Label lblEmail = new Label { Text = "Email Akun (opsional):", Location = new Point(20, 74), AutoSize = true, ForeColor = UiTheme.TextMuted, Font = UiTheme.FontSmallBold };
                TextBox tEmail = new TextBox { Text = "", Location = new Point(20, 94), Size = new Size(362, 26), BackColor = UiTheme.BgCard, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontNormal };

                RoundedButton btnCancel = new RoundedButton { Text = "Batal", FillColor = Color.FromArgb(39, 43, 56), HoverColor = Color.FromArgb(54, 60, 78), Location = new Point(164, 142), Size = new Size(92, 36), Font = UiTheme.FontSmallBold };
                btnCancel.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
                RoundedButton btnAdd = new RoundedButton { Text = "Tambah Akun", FillColor = UiTheme.AccentPurpleBright, HoverColor = UiTheme.AccentPurpleBright, Location = new Point(264, 142), Size = new Size(118, 36), Font = UiTheme.FontSmallBold };
                btnAdd.Click += (s, e) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };

                dlg.Controls.AddRange(new Control[] { lblName, tName, lblEmail, tEmail, btnCancel, btnAdd });
                DialogResult result = dlg.ShowDialog(owner);
                // The callback runs only on OK and only when it is not null. Nothing is saved
                // here, so persisting the new account is the callback's job.
                if (result == DialogResult.OK && onNameEmail != null) onNameEmail(tName.Text.Trim(), tEmail.Text.Trim());
                return result;
            }
        }

        /// <summary>
        /// The profile's edit dialog: OK keeps the edits, its delete request removes the account;
        /// either is saved and reported through onSaved.
        /// </summary>
        public static DialogResult ShowForProfile(IWin32Window owner, AppConfig cfg, WorkspaceSite site, ProfileItem profile, Action onSaved)
        {
            // Disposed at the end of the block, after its result properties have been copied onto
            // the profile.
            using (EditProfileDialog dlg = new EditProfileDialog(profile))
            {
                DialogResult result = dlg.ShowDialog(owner);
                // The delete path needs both Abort and the confirmed flag, and it removes this
                // profile object from the site's Profiles collection.
                if (result == DialogResult.Abort && dlg.DeleteRequested)
                {
                    site.Profiles.Remove(profile);
                }
                else if (result == DialogResult.OK)
                {
                    // Overwrites all four fields on the same ProfileItem, so every holder of this
                    // object sees the change. Empty email or badge strings replace earlier values.
                    profile.Name = dlg.ProfileName;
                    profile.Email = dlg.ProfileEmail;
                    profile.TierBadge = dlg.TierBadge;
                    profile.QuotaBadge = dlg.QuotaBadge;
                }
                else
                {
                    // Cancel, closing the window or any other result returns here. Nothing is
                    // saved and onSaved is not called.
                    return result;
                }
                // Reached after either a delete or an edit. onSaved runs only after
                // ConfigStore.Save returns, so a throwing save skips the callback.
                ConfigStore.Save(cfg);
                if (onSaved != null) onSaved();
                return result;
            }
        }
    }
}
