using System.Drawing;
using System.Windows.Forms;

namespace ARES.WinForms.Controls
{
    /// <summary>
    /// Color palette + shared drawing helpers for the ARES GUI.
    /// </summary>
    public static class ThemeHelper
    {
        // ── Dark-mode color tokens ─────────────────
        public static readonly Color AppBackground = Color.FromArgb(14, 14, 14);        // Pure background
        public static readonly Color CardSurface = Color.FromArgb(22, 22, 22);          // Pure monochrome card bg
        public static readonly Color PanelHeader = Color.FromArgb(28, 28, 28);          // Header block surface
        public static readonly Color BorderSubtle = Color.FromArgb(42, 42, 42);         // Dashboard borders

        public static readonly Color TextPrimary = Color.FromArgb(242, 242, 242);       // Off-white monochrome
        public static readonly Color TextMuted = Color.FromArgb(136, 136, 136);         // Neutral slate

        public static readonly Color AccentMint = Color.FromArgb(0, 200, 83);           // Subtle success
        public static readonly Color AccentCoral = Color.FromArgb(245, 80, 80);         // Subtle warning
        /// <summary>
        /// Gold and cyan both resolve to TextPrimary, so these accents render identically to
        /// primary text.
        /// </summary>
        public static readonly Color AccentGold = Color.FromArgb(242, 242, 242);        // Monochrome accent
        public static readonly Color AccentCyan = Color.FromArgb(242, 242, 242);        // Monochrome accent

        /// <summary>
        /// Applies a flat, shadow-free button style to a WinForms button.
        /// </summary>
        public static void StyleButton(Button btn, bool isAccent = false, bool isDanger = false)
        {
            btn.FlatStyle = FlatStyle.Flat;
            // BorderSize of 1 keeps a visible outline, since the flat style draws no shadow to
            // mark the button's edge.
            btn.FlatAppearance.BorderSize = 1;
            btn.Cursor = Cursors.Hand;
            // A new Font is created per call and assigned to the button; existing fonts are not
            // disposed here.
            btn.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);

            // Danger wins when both flags are set; accent is only used if isDanger is false.
            if (isDanger)
            {
                btn.BackColor = Color.FromArgb(34, 20, 20);
                btn.ForeColor = Color.FromArgb(250, 120, 120);
                btn.FlatAppearance.BorderColor = Color.FromArgb(110, 40, 40);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(46, 24, 24);
            }
            else if (isAccent)
            {
                btn.BackColor = Color.FromArgb(18, 34, 24);
                btn.ForeColor = Color.FromArgb(180, 245, 200);
                btn.FlatAppearance.BorderColor = Color.FromArgb(0, 180, 80);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(24, 46, 32);
            }
            else
            {
                btn.BackColor = Color.FromArgb(26, 26, 26);
                btn.ForeColor = TextPrimary;
                btn.FlatAppearance.BorderColor = Color.FromArgb(46, 46, 46);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(36, 36, 36);
            }
        }

        /// <summary>
        /// Adds hairline minimalist borders to panels.
        /// </summary>
        public static void StyleCard(Panel pnl)
        {
            pnl.BackColor = CardSurface;
            // Ten pixels of padding on every side keep docked children clear of the one-pixel
            // border.
            pnl.Padding = new Padding(10);

            // Add minimalist 1px subtle border line to panel paint events
            pnl.Paint += (s, e) =>
            {
                using var p = new Pen(BorderSubtle, 1);
                // The rectangle is inset by one pixel because DrawRectangle spans width+1 by
                // height+1, so drawing at full size would clip the right and bottom edges.
                e.Graphics.DrawRectangle(p, 0, 0, pnl.Width - 1, pnl.Height - 1);
            };
        }
    }
}
