/*
 * Three modal WinForms dialogs for this app, all sharing the dark or light styling from UiTheme.
 * ApiKeyPoolDialog edits the ApiKeys list of the AppConfig it is given in place, and after each
 * add, delete or reset it saves through ConfigStore and rebuilds its grid from that list.
 * AddSiteDialog lists the built-in reference sites, minus the ids the caller already has, and
 * fills its Site* properties only when the user confirms, so callers should read them only after
 * DialogResult.OK. SimpleInputDialog.Prompt is the one-line text prompt that both dialogs use to
 * ask for emails, keys, names and URLs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DordaNo
{
    /// <summary>
    /// Shows the ApiKeys list of an AppConfig in a read-only grid and lets the user add, delete or
    /// reset entries, saving the whole config after each change.
    /// </summary>
    public class ApiKeyPoolDialog : Form
    {
        /// <summary>
        /// The caller's config object, not a copy: every edit here changes the caller's ApiKeys
        /// list directly, and ConfigStore.Save writes it out.
        /// </summary>
        private AppConfig _cfg;
        /// <summary>
        /// Created in BuildUi. RefreshGrid and DeleteSelected rely on it, so BuildUi must run
        /// first.
        /// </summary>
        private DataGridView _grid;

        public ApiKeyPoolDialog(AppConfig cfg)
        {
            _cfg = cfg;
            this.Text = "API Key Google AI Studio - Jarvis AI Studio";
            this.Size = new Size(780, 560);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(247, 249, 252);
            this.ForeColor = Color.FromArgb(15, 23, 42);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            // BuildUi has to come before RefreshGrid, because RefreshGrid fills the _grid that
            // BuildUi creates.
            BuildUi();
            RefreshGrid();
        }

        private void BuildUi()
        {
            // Title Header
            Label lblTitle = new Label { Text = "API Key Google AI Studio", Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Location = new Point(22, 18), AutoSize = true };
            this.Controls.Add(lblTitle);

            Label lblSub = new Label { Text = "Setiap akun Flow (email Google) = 1 API key.", Font = UiTheme.FontNormal, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(24, 50), AutoSize = true };
            this.Controls.Add(lblSub);

            // Alert / Peringatan Project
            Panel pnlAlert = new Panel { BackColor = Color.FromArgb(255, 251, 235), Location = new Point(24, 80), Size = new Size(716, 46), BorderStyle = BorderStyle.FixedSingle };
            Label lblAlert = new Label { Text = "Limit Gemini dihitung per project Google Cloud. Beberapa key dari project yang sama memakai kuota dan cooldown bersama.", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(180, 83, 9), Location = new Point(12, 6), Size = new Size(690, 34), TextAlign = ContentAlignment.MiddleLeft };
            pnlAlert.Controls.Add(lblAlert);
            this.Controls.Add(pnlAlert);

            // DataGridView
            _grid = new DataGridView
            {
                Location = new Point(24, 140),
                Size = new Size(716, 308),
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = UiTheme.FontSmall
            };
            // The column order here must match the argument order in RefreshGrid's Rows.Add call,
            // since values are placed by position.
            _grid.Columns.Add("Email", "Email (Akun Flow)");
            _grid.Columns.Add("Key", "Key");
            _grid.Columns.Add("ProjectId", "Project");
            _grid.Columns.Add("Status", "Status");
            _grid.Columns.Add("LastUsed", "Terakhir");
            this.Controls.Add(_grid);

            // Control Buttons
            Button btnAdd = new Button { Text = "+ Tambah API Key", BackColor = Color.FromArgb(29, 78, 216), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = UiTheme.FontSmallBold, Location = new Point(24, 464), Size = new Size(140, 34), Cursor = Cursors.Hand };
            btnAdd.FlatAppearance.BorderSize = 0;
            btnAdd.Click += (s, e) => AddKey();
            this.Controls.Add(btnAdd);

            Button btnDelete = new Button { Text = "Hapus Terpilih", BackColor = Color.FromArgb(185, 28, 28), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = UiTheme.FontSmallBold, Location = new Point(174, 464), Size = new Size(120, 34), Cursor = Cursors.Hand };
            btnDelete.FlatAppearance.BorderSize = 0;
            btnDelete.Click += (s, e) => DeleteSelected();
            this.Controls.Add(btnDelete);

            Button btnReset = new Button { Text = "Reset Limit", BackColor = Color.FromArgb(241, 245, 249), ForeColor = Color.FromArgb(51, 65, 85), FlatStyle = FlatStyle.Flat, Font = UiTheme.FontSmallBold, Location = new Point(512, 464), Size = new Size(110, 34), Cursor = Cursors.Hand };
            // Sets every entry back to the ready status at once, without asking for confirmation,
            // and saves before redrawing. With an empty key list it only saves and redraws.
            btnReset.Click += (s, e) =>
            {
                foreach (var k in _cfg.ApiKeys)
                {
                    k.Status = "Siap Pakai";
                    k.LastUsed = "Baru Reset";
                }
                ConfigStore.Save(_cfg);
                RefreshGrid();
            };
            this.Controls.Add(btnReset);

            Button btnClose = new Button { Text = "Tutup", BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = UiTheme.FontSmallBold, Location = new Point(632, 464), Size = new Size(108, 34), Cursor = Cursors.Hand };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);
        }

        /// <summary>
        /// Rebuilds every row from _cfg.ApiKeys, so the grid always mirrors the list after any
        /// change, and any selection is lost.
        /// </summary>
        private void RefreshGrid()
        {
            _grid.Rows.Clear();
            foreach (var key in _cfg.ApiKeys)
            {
                // Keys longer than 12 characters show their first 8 and last 4 characters. A
                // 39-character key is shown as 15 characters, and the fallback text "Auto-Link
                // Flow" (14 characters) becomes "Auto-Lin...Flow". Null, empty and short keys are
                // shown as they are.
                string maskedKey = key.Key;
                if (!string.IsNullOrEmpty(maskedKey) && maskedKey.Length > 12)
                {
                    maskedKey = maskedKey.Substring(0, 8) + "..." + maskedKey.Substring(maskedKey.Length - 4);
                }
                int index = _grid.Rows.Add(key.Email, maskedKey, key.ProjectId, key.Status, key.LastUsed);
                // The row keeps a reference to its entry, so DeleteSelected removes the exact
                // object even if two rows share an email or key.
                _grid.Rows[index].Tag = key;
            }
        }

        /// <summary>
        /// Asks for an email, then a key, and appends a new entry. Cancelling or leaving the email
        /// blank stops here, with nothing added or saved.
        /// </summary>
        private void AddKey()
        {
            string email = SimpleInputDialog.Prompt("Tambah API Key Google AI Studio", "Email Google (Akun Flow):", _cfg.UserEmail);
            // Prompt returns null on Cancel or when the window is closed, so this one check covers
            // both cancelling and a blank answer.
            if (string.IsNullOrWhiteSpace(email)) return;

            string apiKey = SimpleInputDialog.Prompt("API Key Google AI Studio", "Masukkan API Key (AIzaSy...) atau kosongkan:", "");
            // A blank or cancelled key prompt does not abort. The entry is stored with the literal
            // text "Auto-Link Flow" in place of a key.
            if (string.IsNullOrWhiteSpace(apiKey)) apiKey = "Auto-Link Flow";

            // Id comes from the local clock's tick count. The project number is the first one no
            // other entry holds, so deleting an earlier key never gives two entries one project.
            int projectNo = _cfg.ApiKeys.Count + 1;
            while (_cfg.ApiKeys.Exists(k => k.ProjectId == "jalraro-flow-" + projectNo)) projectNo++;
            // The search starts at Count + 1 and moves upward. For example, with entries holding
            // projects 1 and 3 (after 2 was deleted), Count is 2, so it tries 3, finds 3 taken,
            // and uses 4.
            var entry = new ApiKeyEntry
            {
                Id = "key_" + DateTime.Now.Ticks,
                Email = email.Trim(),
                Key = apiKey.Trim(),
                ProjectId = "jalraro-flow-" + projectNo,
                Status = "Siap Pakai",
                LastUsed = "Baru Saja"
            };

            _cfg.ApiKeys.Add(entry);
            ConfigStore.Save(_cfg);
            RefreshGrid();
        }

        /// <summary>
        /// The grid allows only single full-row selection, so the first selected row is the only
        /// one. With no selection, or a row whose Tag is not an entry, nothing happens.
        /// </summary>
        private void DeleteSelected()
        {
            if (_grid.SelectedRows.Count == 0) return;
            var selectedEntry = _grid.SelectedRows[0].Tag as ApiKeyEntry;
            if (selectedEntry == null) return;

            // Removal is by reference, using the Tag object, so it depends on the grid being built
            // from this same list instance.
            _cfg.ApiKeys.Remove(selectedEntry);
            ConfigStore.Save(_cfg);
            RefreshGrid();
        }
    }

    /// <summary>
    /// One catalog entry. BadgeColor is a hex colour string, and IconFile may be empty.
    /// </summary>
    public class ReferenceSiteItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string IconFile { get; set; }
        public string BadgeColor { get; set; }

        /// <summary>
        /// The ComboBox has no DisplayMember set, so it uses ToString, and each item shows its
        /// Name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class AddSiteDialog : Form
    {
        private ComboBox _combo;

        /// <summary>
        /// These are null until the Add button completes. On cancel, or if the window is closed,
        /// they stay null.
        /// </summary>
        public string SiteId { get; private set; }
        public string SiteName { get; private set; }
        public string SiteUrl { get; private set; }
        public string SiteIcon { get; private set; }
        public string SiteBadgeColor { get; private set; }

        /// <summary>
        /// Builds a new array on every call, so callers may change what they get back. The last
        /// item, with id "_custom_", is a marker that makes the Add button ask for a custom name
        /// and URL instead of using catalog values.
        /// </summary>
        public static ReferenceSiteItem[] GetReferenceCatalog()
        {
            return new[]
            {
                new ReferenceSiteItem { Id = "flow-music", Name = "Flow music", Url = "https://flow.google.com/music", IconFile = "flow-logo.png", BadgeColor = "#60A5FA" },
                new ReferenceSiteItem { Id = "dola", Name = "Dola", Url = "https://www.dola.com/", IconFile = "dola-logo.png", BadgeColor = "#A855F7" },
                new ReferenceSiteItem { Id = "grok", Name = "Grok", Url = "https://grok.com/", IconFile = "grok-logo.png", BadgeColor = "#CBD5E1" },
                new ReferenceSiteItem { Id = "migoo", Name = "Migoo", Url = "https://migoo.ai/", IconFile = "migoo-logo.png", BadgeColor = "#818CF8" },
                new ReferenceSiteItem { Id = "chatgpt", Name = "ChatGPT", Url = "https://chatgpt.com/", IconFile = "chatgpt-logo.png", BadgeColor = "#10B981" },
                new ReferenceSiteItem { Id = "google-notes", Name = "Google Notes", Url = "https://keep.google.com/", IconFile = "google-notes-logo.png", BadgeColor = "#F59E0B" },
                new ReferenceSiteItem { Id = "capcut", Name = "CapCut", Url = "https://www.capcut.com/editor", IconFile = "capcut-logo.png", BadgeColor = "#E2E8F0" },
                new ReferenceSiteItem { Id = "fastmoss", Name = "FastMoss", Url = "https://www.fastmoss.com/", IconFile = "fastmoss-logo.png", BadgeColor = "#EC4899" },
                new ReferenceSiteItem { Id = "shopee", Name = "Shopee", Url = "https://shopee.co.id/", IconFile = "", BadgeColor = "#F97316" },
                new ReferenceSiteItem { Id = "claude", Name = "Claude AI", Url = "https://claude.ai/", IconFile = "", BadgeColor = "#F97316" },
                new ReferenceSiteItem { Id = "dreamina", Name = "Dreamina", Url = "https://dreamina.capcut.com/", IconFile = "", BadgeColor = "#38BDF8" },
                new ReferenceSiteItem { Id = "gemini", Name = "Gemini", Url = "https://gemini.google.com/", IconFile = "", BadgeColor = "#60A5FA" },
                new ReferenceSiteItem { Id = "google-video", Name = "Google Video", Url = "https://labs.google/fx/tools/video-fx", IconFile = "flow-logo.png", BadgeColor = "#3B82F6" },
                new ReferenceSiteItem { Id = "higgsfield", Name = "higgsfield AI", Url = "https://higgsfield.ai/", IconFile = "", BadgeColor = "#A78BFA" },
                new ReferenceSiteItem { Id = "leonardo", Name = "Leonardo AI", Url = "https://app.leonardo.ai/", IconFile = "leonardo-logo.png", BadgeColor = "#C084FC" },
                new ReferenceSiteItem { Id = "kling", Name = "Kling AI", Url = "https://klingai.com/", IconFile = "", BadgeColor = "#22C55E" },
                new ReferenceSiteItem { Id = "hailuo", Name = "Hailuo AI", Url = "https://hailuoai.video/", IconFile = "", BadgeColor = "#F43F5E" },
                new ReferenceSiteItem { Id = "runway", Name = "Runway ML", Url = "https://app.runwayml.com/", IconFile = "", BadgeColor = "#E2E8F0" },
                new ReferenceSiteItem { Id = "midjourney", Name = "Midjourney", Url = "https://www.midjourney.com/", IconFile = "", BadgeColor = "#94A3B8" },
                new ReferenceSiteItem { Id = "elevenlabs", Name = "ElevenLabs", Url = "https://elevenlabs.io/", IconFile = "", BadgeColor = "#E2E8F0" },
                new ReferenceSiteItem { Id = "suno", Name = "Suno AI", Url = "https://suno.com/", IconFile = "", BadgeColor = "#FB7185" },
                new ReferenceSiteItem { Id = "canva", Name = "Canva", Url = "https://www.canva.com/", IconFile = "", BadgeColor = "#06B6D4" },
                new ReferenceSiteItem { Id = "meta-ai", Name = "Meta AI", Url = "https://www.meta.ai/", IconFile = "", BadgeColor = "#3B82F6" },
                new ReferenceSiteItem { Id = "perplexity", Name = "Perplexity AI", Url = "https://www.perplexity.ai/", IconFile = "", BadgeColor = "#2DD4BF" },
                new ReferenceSiteItem { Id = "_custom_", Name = "+ Masukkan URL Kustom...", Url = "", IconFile = "", BadgeColor = "#38BDF8" }
            };
        }

        /// <summary>
        /// A null existingWorkspaceSiteIds shows the whole catalog. An empty or null whatsAppNumber
        /// makes the request link do nothing when clicked.
        /// </summary>
        public AddSiteDialog(HashSet<string> existingWorkspaceSiteIds, string whatsAppNumber)
        {
            Text = "Tambah Site";
            Size = new Size(440, 268);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(20, 22, 30);
            ForeColor = Color.White;
            // Reading Handle forces the window handle to be created here, in the constructor, so
            // the title-bar styling can be applied before the form is shown.
            UiTheme.EnableDarkTitleBar(Handle);

            Label lblTitle = new Label
            {
                Text = "Tambah Site",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(22, 20),
                Size = new Size(380, 28)
            };
            Controls.Add(lblTitle);

            Label lblSub = new Label
            {
                Text = "Site Referensi",
                Font = new Font("Segoe UI", 8.8f),
                ForeColor = UiTheme.TextMuted,
                Location = new Point(22, 56),
                Size = new Size(380, 20)
            };
            Controls.Add(lblSub);

            _combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(22, 82),
                Size = new Size(380, 32),
                Font = new Font("Segoe UI", 9.8f),
                MaxDropDownItems = 13,
                IntegralHeight = false
            };

            ReferenceSiteItem[] catalog = GetReferenceCatalog();
            foreach (var site in catalog)
            {
                // Catalog ids that are already in the workspace are left out. The custom marker
                // stays listed unless the set happens to contain "_custom_".
                if (existingWorkspaceSiteIds != null && existingWorkspaceSiteIds.Contains(site.Id))
                    continue;
                _combo.Items.Add(site);
            }
            Controls.Add(_combo);

            Label lblLink = new Label
            {
                Text = "Site belum tersedia? Silakan ajukan permintaan kepada admin untuk ditinjau terlebih dahulu.",
                Font = new Font("Segoe UI", 8.2f),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(22, 122),
                Size = new Size(380, 38),
                Cursor = Cursors.Hand
            };
            lblLink.Click += (s, e) =>
            {
                if (!string.IsNullOrEmpty(whatsAppNumber))
                {
                    // Opens a wa.me chat link with a preset message for the given number. The
                    // number is inserted into the URL as it is, without encoding.
                    System.Diagnostics.Process.Start($"https://wa.me/{whatsAppNumber}?text=Halo%20Admin%20galveTro%2C%20saya%20ingin%20request%20tambah%20Site%20Referensi");
                }
            };
            Controls.Add(lblLink);

            RoundedButton btnCancel = new RoundedButton
            {
                Text = "Batal",
                FillColor = Color.FromArgb(39, 43, 56),
                HoverColor = Color.FromArgb(54, 60, 78),
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(194, 174),
                Size = new Size(84, 34),
                CornerRadius = 8
            };
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(btnCancel);

            RoundedButton btnAdd = new RoundedButton
            {
                Text = "Tambah Site",
                FillColor = UiTheme.AccentPurple,
                HoverColor = UiTheme.AccentPurpleBright,
                ForeColor = Color.White,
                Font = UiTheme.FontSmallBold,
                Location = new Point(286, 174),
                Size = new Size(116, 34),
                CornerRadius = 8
            };
            // Confirms the choice. Without a selection it shows a message and the dialog stays
            // open.
            btnAdd.Click += (s, e) =>
            {
                var sel = _combo.SelectedItem as ReferenceSiteItem;
                if (sel == null)
                {
                    MessageBox.Show("Silakan pilih Site Referensi terlebih dahulu.", "Tambah Site", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // For a custom site, cancelling or leaving either prompt blank returns to this
                // dialog, with no properties set and the dialog still open.
                if (sel.Id == "_custom_")
                {
                    string cName = SimpleInputDialog.Prompt("Site Kustom", "Nama Site:", "");
                    if (string.IsNullOrWhiteSpace(cName)) return;
                    string cUrl = SimpleInputDialog.Prompt("Site Kustom", "URL Website (contoh: https://contoh.com):", "https://");
                    if (string.IsNullOrWhiteSpace(cUrl)) return;
                    cUrl = cUrl.Trim();
                    if (!cUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !cUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        cUrl = "https://" + cUrl;

                    // Custom sites get a tick-based id, so two custom sites added at different
                    // moments get different ids, and neither can clash with a catalog id. They
                    // also get no icon and a fixed badge colour.
                    SiteId = "site_" + DateTime.Now.Ticks;
                    SiteName = cName.Trim();
                    SiteUrl = cUrl;
                    SiteIcon = "";
                    SiteBadgeColor = "#60A5FA";
                }
                else
                {
                    // Catalog sites pass their stored values through unchanged, including an empty
                    // IconFile where the catalog has none.
                    SiteId = sel.Id;
                    SiteName = sel.Name;
                    SiteUrl = sel.Url;
                    SiteIcon = sel.IconFile;
                    SiteBadgeColor = sel.BadgeColor;
                }

                // The properties are set before DialogResult and Close, so a caller that checks
                // ShowDialog() == OK always finds them filled.
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(btnAdd);
        }
    }

    public static class SimpleInputDialog
    {
        /// <summary>
        /// Shows a modal one-line text prompt. It returns the typed text on OK and null on Cancel
        /// or when the window is closed, so callers check with IsNullOrWhiteSpace.
        /// </summary>
        public static string Prompt(string title, string label, string defaultValue)
        {
            Form pForm = new Form
            {
                Text = title,
                Size = new Size(420, 175),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(20, 22, 30),
                ForeColor = Color.White
            };
            // Reading Handle creates the window first, so the dark title bar can be applied before
            // ShowDialog.
            UiTheme.EnableDarkTitleBar(pForm.Handle);

            Label lbl = new Label
            {
                Text = label,
                Location = new Point(18, 16),
                Size = new Size(370, 22),
                ForeColor = UiTheme.TextMuted,
                Font = UiTheme.FontSmallBold
            };

            // A null defaultValue becomes an empty box, never a null Text.
            TextBox txtInput = new TextBox
            {
                Text = defaultValue ?? "",
                Location = new Point(18, 42),
                Size = new Size(368, 28),
                BackColor = UiTheme.BgCard,
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = UiTheme.FontNormal
            };

            RoundedButton btnOk = new RoundedButton
            {
                Text = "OK",
                FillColor = UiTheme.AccentPurpleBright,
                HoverColor = UiTheme.AccentPurpleBright,
                Location = new Point(286, 84),
                Size = new Size(100, 32)
            };

            RoundedButton btnCancel = new RoundedButton
            {
                Text = "Batal",
                FillColor = UiTheme.BgCard,
                HoverColor = UiTheme.BgCardHover,
                Location = new Point(178, 84),
                Size = new Size(100, 32)
            };
            // Setting DialogResult before Close is what makes ShowDialog report OK instead of
            // Cancel.
            btnOk.Click += (s, e) => { pForm.DialogResult = DialogResult.OK; pForm.Close(); };
            btnCancel.Click += (s, e) => { pForm.DialogResult = DialogResult.Cancel; pForm.Close(); };

            pForm.Controls.AddRange(new Control[] { lbl, txtInput, btnOk, btnCancel });

            // A modal form is hidden, not disposed, by Close(), so txtInput can still be read
            // here; the form is disposed once it has been read. Closing with the title bar X also
            // gives Cancel, which returns null. The returned text is not trimmed.
            string result = pForm.ShowDialog() == DialogResult.OK ? txtInput.Text : null;
            pForm.Dispose();
            return result;
        }
    }
}
