/*
 * Paints a fixed title banner: a 36-pixel grid on the theme background, a small header, a two-line
 * title whose size follows the control, a tagline picked by the Russian flag, and a footer under
 * an accent bar.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace BF2ModLauncher.UI;

internal sealed class TacticalHero : Control
{
    public bool Russian { get; set; }

    public TacticalHero()
    {
        DoubleBuffered = true;
        // Every position and the title size depend on Width and Height, so the whole control must
        // repaint on resize.
        ResizeRedraw   = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(ThemeColors.Background);
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using var p = new Pen(ThemeColors.Border);
        for (int x = 0; x < Width; x += 36)  g.DrawLine(p, x, 0, x, Height);
        for (int y = 0; y < Height; y += 36) g.DrawLine(p, 0, y, Width, y);
        g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

        int left = 24;
        using var small = new Font("Segoe UI", 8.5f);
        // Title size is the smaller of Width/8 and Height/7, clamped to 28–58; a 400×300 control
        // gives min(50, 42.9) = 42.9.
        using var heroFont = new Font("Segoe UI", Math.Clamp(Math.Min(Width / 8f, Height / 7f), 28f, 58f), FontStyle.Bold);
        using var body = new Font("Segoe UI", 10f);
        using var primary = new SolidBrush(ThemeColors.TextPrimary);
        using var secondary = new SolidBrush(ThemeColors.TextSecondary);
        using var accent = new SolidBrush(ThemeColors.IsDark ? ThemeColors.AccentBlue : Color.FromArgb(77, 97, 48));

        g.DrawString("BATTLEFIELD 2 / TOTAL CONVERSION", small, secondary, new RectangleF(left, 24, Width - left * 2, 36));
        // Starts at 22% of the height but never above 62, below the header box that ends at 60.
        float y0 = Math.Max(62, Height * 0.22f);
        float lh = heroFont.GetHeight(g) * .95f;
        g.DrawString("REAL", heroFont, primary, left, y0);
        g.DrawString("WAR", heroFont, primary, left, y0 + lh);
        // The accent "3" is drawn right after the measured width of "WAR".
        var warWidth = g.MeasureString("WAR", heroFont).Width;
        g.DrawString("3", heroFont, accent, left + warWidth, y0 + lh);

        g.DrawString(Russian ? "Твой отряд. Твоё поле боя." : "Your squad. Your battlefield.",
                     body, secondary, new RectangleF(left, y0 + lh * 2 + 20, Width - left * 2, 50));

        // The accent bar sits 24 pixels above the footer text.
        g.FillRectangle(accent, left, Height - 69, 42, 3);
        g.DrawString("REAL WAR 3   /   COMMUNITY MOD", small, secondary, new RectangleF(left, Height - 45, Width - left * 2, 30));
    }
}
