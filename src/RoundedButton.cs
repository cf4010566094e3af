/*
 * Draws a flat button entirely in its own code instead of the stock Windows Forms look. Every
 * appearance setter and the mouse, enabled and text handlers only record state and call
 * Invalidate. All drawing then happens in OnPaint, which lays out the image and text from the
 * current size, and UiTheme.CreateRoundRect supplies the rounded outline.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DordaNo
{
    /// <summary>
    /// Flat button painted entirely by OnPaint: a rounded fill that changes on hover, an optional
    /// border and an optional image left of the text.
    /// </summary>
    public class RoundedButton : Button
    {
        private bool _hover;
        private Color _fillColor = UiTheme.AccentPurple;
        private Color _hoverColor = UiTheme.AccentPurpleBright;
        private Color _borderColor = Color.Transparent;
        private int _cornerRadius = 8;
        private Image _leftImage;
        private int _imageSize = 16;
        private int _horizontalPadding = 10;

        public Color FillColor { get { return _fillColor; } set { _fillColor = value; Invalidate(); } }
        public Color HoverColor { get { return _hoverColor; } set { _hoverColor = value; Invalidate(); } }
        /// <summary>Transparent means no border.</summary>
        public Color BorderColor { get { return _borderColor; } set { _borderColor = value; Invalidate(); } }
        public int CornerRadius { get { return _cornerRadius; } set { _cornerRadius = value; Invalidate(); } }
        public Image LeftImage { get { return _leftImage; } set { _leftImage = value; Invalidate(); } }
        public int ImageSize { get { return _imageSize; } set { _imageSize = value; Invalidate(); } }
        public int HorizontalPadding { get { return _horizontalPadding; } set { _horizontalPadding = value; Invalidate(); } }

        public RoundedButton()
        {
            // UserPaint and AllPaintingInWmPaint hand all drawing to OnPaint. ResizeRedraw
            // repaints on every size change, because the layout depends on Width and Height.
            // Double buffering stops the layered fills from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            ForeColor = Color.White;
            Font = UiTheme.FontSmallBold;
            Cursor = Cursors.Hand;
        }

        public static GraphicsPath GetRoundedPath(Rectangle r, int radius)
        {
            return UiTheme.CreateRoundRect(r, radius);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color parentBack = Parent != null ? Parent.BackColor : UiTheme.BgWindow;
            // The corners outside the rounded path would otherwise stay unpainted, so the whole
            // client area is first filled with the parent's colour, or with UiTheme.BgWindow when
            // there is no parent.
            using (SolidBrush bg = new SolidBrush(parentBack)) g.FillRectangle(bg, ClientRectangle);

            // The rectangle is one pixel smaller than the control so the 1-pixel border pen stays
            // inside the right and bottom edges.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fill = _hover && Enabled ? _hoverColor : _fillColor;
            // A disabled fill keeps its colour but halves its alpha, with a floor of 40: alpha 255
            // becomes 127, and alpha 60 becomes 40.
            if (!Enabled) fill = Color.FromArgb(Math.Max(40, fill.A / 2), fill);
            using (GraphicsPath path = UiTheme.CreateRoundRect(r, _cornerRadius))
            {
                if (fill.A > 0) using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                if (_borderColor.A > 0) using (Pen p = new Pen(_borderColor, 1f)) g.DrawPath(p, path);
            }

            Color textColor = Enabled ? ForeColor : Color.FromArgb(140, ForeColor);
            Size textSize = TextRenderer.MeasureText(g, Text ?? "", Font);
            int imageW = _leftImage != null ? _imageSize + 6 : 0;
            int contentW = imageW + textSize.Width;
            // Only MiddleLeft starts at the padding; every other TextAlign centres the image and
            // text as one block, never nearer the left edge than the padding. For Width 120, a
            // 16-pixel image and 60-pixel text, contentW is 82 and x is max(10, 19) = 19, so the
            // text starts at 41.
            int x = TextAlign == ContentAlignment.MiddleLeft ? _horizontalPadding : Math.Max(_horizontalPadding, (Width - contentW) / 2);
            if (_leftImage != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_leftImage, new Rectangle(x, (Height - _imageSize) / 2, _imageSize, _imageSize));
                x += imageW;
            }
            // Only half the padding is kept on the right: 120 - 41 - 5 gives a 74-pixel box, and
            // longer text is cut with an ellipsis.
            Rectangle textRect = new Rectangle(x, 0, Math.Max(0, Width - x - _horizontalPadding / 2), Height);
            TextRenderer.DrawText(g, Text ?? "", Font, textRect, textColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }
    }
}
