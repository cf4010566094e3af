/*
 * Shows a fixed-size modal where the user views and edits the owner email, license code and expiry
 * text held in an AppConfig, then saves them. The constructor stores the config and styles the
 * window. BuildUi then lays out a gradient badge, two headings, a bordered panel with three text
 * boxes prefilled from the config, a save button and a help link. The save handler writes the
 * trimmed values back into the config passed in and persists it through ConfigStore.Save. It
 * closes with DialogResult.OK, so the caller can tell a saved edit from a window closed any other
 * way.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DordaNo
{
    // ============================================================
    // ACTIVATION DIALOG — Professional enterprise login modal
    // ============================================================
    public class ActivationDialog : Form
    {
        private TextBox _txtEmail;
        private TextBox _txtLicense;
        private TextBox _txtExpiry;
        /// <summary>
        /// Source of the prefilled text and target of the save handler's writes.
        /// </summary>
        private AppConfig _cfg;

        public ActivationDialog(AppConfig cfg)
        {
            _cfg = cfg;
            this.Text = "Masuk Jarvis AI Studio";
            this.Size = new Size(460, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(10, 10, 14);
            this.ForeColor = Color.White;
            // Reading this.Handle forces the native window to be created here in the constructor,
            // before the form is shown, so the title bar can be styled.
            UiTheme.EnableDarkTitleBar(this.Handle);

            // Runs after the size is set because BuildUi centres the badge on ClientSize.Width.
            // For example, a client width of 444 puts the 64-pixel badge at x 190.
            BuildUi();
        }

        private void BuildUi()
        {
            // Logo Badge
            Panel badge = new Panel { Size = new Size(64, 64), Location = new Point((this.ClientSize.Width - 64) / 2, 22), BackColor = Color.FromArgb(37, 99, 235) };
            // Every repaint covers the panel's flat BackColor with a 45-degree two-colour
            // gradient, then draws the badge text centred in white.
            badge.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush b = new LinearGradientBrush(badge.ClientRectangle, Color.FromArgb(2, 132, 199), Color.FromArgb(124, 58, 237), 45f))
                {
                    e.Graphics.FillRectangle(b, badge.ClientRectangle);
                }
                TextRenderer.DrawText(e.Graphics, "eP", new Font("Segoe UI", 22f, FontStyle.Bold), badge.ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            this.Controls.Add(badge);

            Label lblTitle = new Label { Text = "Masuk ke Jarvis AI Studio", Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.FromArgb(244, 244, 245), AutoSize = false, Size = new Size(420, 32), Location = new Point(12, 94), TextAlign = ContentAlignment.MiddleCenter };
            this.Controls.Add(lblTitle);

            Label lblSub = new Label { Text = "v5.5.13 • Enterprise Edition", Font = UiTheme.FontSmallBold, ForeColor = UiTheme.AccentBlueBright, AutoSize = false, Size = new Size(420, 20), Location = new Point(12, 126), TextAlign = ContentAlignment.MiddleCenter };
            this.Controls.Add(lblSub);

            // Controls added to this panel are positioned in its own coordinates, so their
            // Locations are offsets from its top-left corner at (26, 158) on the form.
            Panel pnlForm = new Panel { BackColor = Color.FromArgb(17, 21, 30), Location = new Point(26, 158), Size = new Size(392, 236), BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(pnlForm);

            // Email
            Label l1 = new Label { Text = "EMAIL PEMILIK", Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = UiTheme.TextMuted, Location = new Point(16, 16), AutoSize = true };
            pnlForm.Controls.Add(l1);
            _txtEmail = new TextBox { Text = _cfg.UserEmail, Location = new Point(16, 36), Size = new Size(358, 28), BackColor = Color.FromArgb(22, 22, 28), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontNormal };
            pnlForm.Controls.Add(_txtEmail);

            // License
            Label l2 = new Label { Text = "KODE LISENSI", Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = UiTheme.TextMuted, Location = new Point(16, 74), AutoSize = true };
            pnlForm.Controls.Add(l2);
            // CharacterCasing.Upper only changes how typed letters are shown. The save handler
            // still uppercases with the invariant culture, so the stored code does not depend on
            // the user's culture.
            _txtLicense = new TextBox { Text = _cfg.LicenseCode, Location = new Point(16, 94), Size = new Size(358, 28), BackColor = Color.FromArgb(22, 22, 28), ForeColor = Color.FromArgb(56, 189, 248), BorderStyle = BorderStyle.FixedSingle, CharacterCasing = CharacterCasing.Upper, Font = new Font("Consolas", 10f, FontStyle.Bold) };
            pnlForm.Controls.Add(_txtLicense);

            // Expiry
            Label l3 = new Label { Text = "MASA AKTIF", Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = UiTheme.TextMuted, Location = new Point(16, 132), AutoSize = true };
            pnlForm.Controls.Add(l3);
            _txtExpiry = new TextBox { Text = _cfg.ExpiryText, Location = new Point(16, 152), Size = new Size(358, 28), BackColor = Color.FromArgb(22, 22, 28), ForeColor = Color.FromArgb(167, 243, 208), BorderStyle = BorderStyle.FixedSingle, Font = UiTheme.FontNormal };
            pnlForm.Controls.Add(_txtExpiry);

            RoundedButton btnSave = new RoundedButton { Text = "Simpan & Aktifkan Lisensi", FillColor = Color.FromArgb(37, 99, 235), HoverColor = Color.FromArgb(59, 130, 246), Location = new Point(16, 190), Size = new Size(358, 34), Font = UiTheme.FontNormalBold };
            btnSave.Click += (s, e) =>
            {
                // A blank or whitespace-only email keeps the dialog open with nothing written.
                // License and expiry may be saved empty.
                if (string.IsNullOrWhiteSpace(_txtEmail.Text)) return;
                _cfg.UserEmail = _txtEmail.Text.Trim();
                _cfg.LicenseCode = _txtLicense.Text.Trim().ToUpperInvariant();
                _cfg.ExpiryText = _txtExpiry.Text.Trim();
                // The config fields are changed before Save runs and before DialogResult is set.
                // If Save throws, the in-memory values are already replaced but the dialog has not
                // reported OK.
                ConfigStore.Save(_cfg);
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            pnlForm.Controls.Add(btnSave);

            LinkLabel lnk = new LinkLabel { Text = "Butuh bantuan? Hubungi CS WhatsApp galveTro: 0800-0000-0000", LinkColor = UiTheme.AccentWhatsApp, ActiveLinkColor = Color.White, Location = new Point(26, 412), Size = new Size(392, 26), TextAlign = ContentAlignment.MiddleCenter, Font = UiTheme.FontSmall };
            // The opened address is built from the config's WhatsAppNumber, not from the number
            // printed in the label. Process.Start hands the URL string to the shell's default
            // handler.
            lnk.LinkClicked += (s, e) => System.Diagnostics.Process.Start("https://wa.me/" + _cfg.WhatsAppNumber);
            this.Controls.Add(lnk);
        }
    }
}
