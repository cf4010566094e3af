/*
 * Shows a modal dark dialog where the user picks one of two workspace layout modes, "sidebar" or
 * "profile_bar", by clicking one of two custom-painted cards. Each card click goes through
 * SelectMode, which stores the mode and updates and repaints both cards, so exactly one card shows
 * as selected. The caller reads SelectedMode after the dialog closes and uses DialogResult to
 * decide whether to apply it. A separate renderer paints a tool strip menu with fixed dark colours
 * and a matching colour table.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;



namespace DordaNo
{
    /// <summary>
    /// SelectedMode follows card clicks right away, so it can differ from the constructor's mode
    /// even when the dialog is cancelled. Only DialogResult.OK says the choice should be applied.
    /// </summary>
    public class WorkspaceLayoutDialog : Form
    {
        private LayoutOptionCard _cardSidebar;
        private LayoutOptionCard _cardProfileBar;
        /// <summary>
        /// In the shown code this only ever holds "sidebar" or "profile_bar".
        /// </summary>
        private string _selectedMode;
        public string SelectedMode { get { return _selectedMode; } private set { _selectedMode = value; } }
        public WorkspaceLayoutDialog(string currentMode)
        {
            // Normalises the incoming mode: a case-insensitive match such as "Sidebar" becomes
            // "sidebar", and anything else, including null or an unknown value, becomes
            // "profile_bar".
            SelectedMode = string.Equals(currentMode, "sidebar", StringComparison.OrdinalIgnoreCase) ? "sidebar" : "profile_bar";
            Text = "Tata Letak Workspace";
            Size = new Size(510, 356);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(19, 21, 29);
            ForeColor = Color.White;
            DoubleBuffered = true;
            // The icon is optional. If the file is missing or fails to load, the exception is
            // swallowed and the form keeps its default icon.
            try { string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "galvetro.ico"); if (File.Exists(p)) Icon = new Icon(p); } catch { }
            // Reading Handle forces the window handle to exist, so the title bar can be styled
            // before the form is shown.
            UiTheme.EnableDarkTitleBar(Handle);

            Label ttl = new Label { Text = "Tata Letak Workspace", Font = new Font("Segoe UI", 14.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(22, 18), Size = new Size(450, 30) };
            Controls.Add(ttl);
            Label sub = new Label { Text = "Pilih cara akun Workspace ditampilkan. Pengaturan ini hanya mengubah tampilan—\nprofil, login, cookie, dan folder sesi tetap aman.", Font = new Font("Segoe UI", 8.8f), ForeColor = Color.FromArgb(156, 163, 175), Location = new Point(22, 52), Size = new Size(456, 36) };
            Controls.Add(sub);
            // The initial IsSelected flags come from the normalised mode, so exactly one of the
            // two cards starts selected.
            _cardSidebar = new LayoutOptionCard { Title = "Daftar Sidebar", Description = "Tampilan lama. Semua akun muncul di bawah masing-masing layanan.", IsSelected = SelectedMode == "sidebar", Location = new Point(22, 98), Size = new Size(450, 74) };
            _cardSidebar.Click += (s, e) => SelectMode("sidebar");
            Controls.Add(_cardSidebar);
            _cardProfileBar = new LayoutOptionCard { Title = "Profile Bar", Description = "Sidebar tetap ringkas. Akun layanan aktif muncul horizontal di atas browser.", IsSelected = SelectedMode == "profile_bar", Location = new Point(22, 182), Size = new Size(450, 74) };
            _cardProfileBar.Click += (s, e) => SelectMode("profile_bar");
            Controls.Add(_cardProfileBar);
            RoundedButton btnCancel = new RoundedButton { Text = "Batal", FillColor = Color.FromArgb(37, 42, 56), HoverColor = Color.FromArgb(52, 58, 78), ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(226, 272), Size = new Size(88, 36), CornerRadius = 9 };
            // Close runs after DialogResult is set, so the caller sees Cancel.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);
            RoundedButton btnSave = new RoundedButton { Text = "Simpan Tata Letak", FillColor = UiTheme.AccentPurple, HoverColor = UiTheme.AccentPurpleBright, ForeColor = Color.White, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(324, 272), Size = new Size(148, 36), CornerRadius = 9 };
            // The caller sees OK and then reads SelectedMode.
            btnSave.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnSave);
        }
        /// <summary>
        /// Sets both flags rather than only the clicked one, so the other card is deselected. The
        /// IsSelected setter does not repaint, so the explicit Invalidate calls are what make the
        /// change visible.
        /// </summary>
        private void SelectMode(string mode)
        {
            SelectedMode = mode;
            _cardSidebar.IsSelected = mode == "sidebar";
            _cardProfileBar.IsSelected = mode == "profile_bar";
            _cardSidebar.Invalidate();
            _cardProfileBar.Invalidate();
        }
        /// <summary>
        /// A clickable control that draws a rounded card with a round indicator, a bold title and a
        /// one-line description. Click is the base Control event, so the owner wires selection to
        /// it.
        /// </summary>
        private class LayoutOptionCard : Control
        {
            private bool _hover;
            private string _title;
            private string _description;
            private bool _isSelected;
            public string Title { get { return _title; } set { _title = value; } }
            public string Description { get { return _description; } set { _description = value; } }
            /// <summary>
            /// Plain setter with no repaint. Whoever changes it must call Invalidate.
            /// </summary>
            public bool IsSelected { get { return _isSelected; } set { _isSelected = value; } }
            /// <summary>
            /// Full user painting with double buffering avoids flicker on hover. The transparent
            /// back colour lets the form show around the rounded corners.
            /// </summary>
            public LayoutOptionCard() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.Transparent; Cursor = Cursors.Hand; }
            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Insets the shape by 1 and shrinks it by 3 so the border pen, up to 1.5 wide,
                // stays inside the control. For a 450x74 card this gives (1,1,447,71).
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit; Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
                using (GraphicsPath path = UiTheme.CreateRoundRect(r, 12))
                {
                    // The selected state takes priority over hover, so a hovered selected card
                    // keeps its selected colours.
                    Color fill = IsSelected ? Color.FromArgb(30, 26, 54) : (_hover ? Color.FromArgb(26, 30, 44) : Color.FromArgb(23, 26, 37));
                    using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                    Color border = IsSelected ? Color.FromArgb(139, 92, 246) : (_hover ? Color.FromArgb(65, 74, 102) : Color.FromArgb(40, 45, 62));
                    using (Pen p = new Pen(border, IsSelected ? 1.5f : 1f)) g.DrawPath(p, path);
                }
                // A 20x20 indicator, vertically centred: for Height 74, y = (74-20)/2 = 27.
                Rectangle indicator = new Rectangle(18, (Height - 20) / 2, 20, 20);
                // Selected cards get a filled circle with a three-point white check mark, placed
                // relative to the indicator's corner. Unselected cards get an empty outlined
                // circle.
                if (IsSelected) { using (SolidBrush b = new SolidBrush(Color.FromArgb(139, 92, 246))) g.FillEllipse(b, indicator); using (Pen white = new Pen(Color.White, 2f)) { white.StartCap = LineCap.Round; white.EndCap = LineCap.Round; white.LineJoin = LineJoin.Round; g.DrawLines(white, new PointF[] { new PointF(indicator.X + 5.2f, indicator.Y + 10.2f), new PointF(indicator.X + 8.6f, indicator.Y + 13.6f), new PointF(indicator.X + 14.8f, indicator.Y + 6.8f) }); } }
                else { using (Pen p = new Pen(Color.FromArgb(82, 91, 114), 1.5f)) g.DrawEllipse(p, indicator); }
                // Text starts at x=50, just right of the indicator (18+20 plus a gap). The width
                // Width-66 leaves a right margin, for example 384 on a 450-wide card. A null title
                // draws as empty.
                using (Font font = new Font("Segoe UI", 9.6f, FontStyle.Bold)) TextRenderer.DrawText(g, Title ?? "", font, new Rectangle(50, 14, Width - 66, 22), Color.White, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // The description stays on one line and is cut with an ellipsis if too long, so it
                // cannot spill under the card edge.
                using (Font font = new Font("Segoe UI", 8.2f, FontStyle.Regular)) TextRenderer.DrawText(g, Description ?? "", font, new Rectangle(50, 38, Width - 66, 20), Color.FromArgb(156, 163, 175), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                base.OnPaint(e);
            }
        }
    }

    /// <summary>
    /// Draws menu background, border and item highlights in fixed dark colours, and gets the image
    /// margin and drop-down colours from the nested table.
    /// </summary>
    public class DarkLogoutMenuRenderer : ToolStripProfessionalRenderer
    {
        public DarkLogoutMenuRenderer() : base(new DarkColorTable()) { }
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(20, 23, 33))) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Width-1 and Height-1 keep the right and bottom border lines inside the drawn area.
            using (Pen p = new Pen(Color.FromArgb(52, 60, 82), 1)) e.Graphics.DrawRectangle(p, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // The highlight is inset 4 pixels at each side and 2 at top and bottom, so selected
            // items look like a padded block rather than a full-width bar.
            Rectangle r = new Rectangle(4, 2, e.Item.Width - 8, e.Item.Height - 4);
            Color fill = e.Item.Selected ? Color.FromArgb(38, 28, 36) : Color.FromArgb(20, 23, 33);
            using (SolidBrush b = new SolidBrush(fill)) e.Graphics.FillRectangle(b, r);
        }
        /// <summary>
        /// Uses each item's own ForeColor, so colours set on individual menu items show on the dark
        /// background.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = e.Item.ForeColor; base.OnRenderItemText(e); }
        /// <summary>
        /// All three image margin gradient stops use the background colour, so the margin blends
        /// into the drop-down with no visible strip.
        /// </summary>
        private class DarkColorTable : ProfessionalColorTable
        {
            public override Color ImageMarginGradientBegin { get { return Color.FromArgb(20, 23, 33); } }
            public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(20, 23, 33); } }
            public override Color ImageMarginGradientEnd { get { return Color.FromArgb(20, 23, 33); } }
            public override Color ToolStripDropDownBackground { get { return Color.FromArgb(20, 23, 33); } }
            public override Color MenuBorder { get { return Color.FromArgb(52, 60, 82); } }
        }
    }
}
