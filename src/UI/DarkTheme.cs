/*
 * Two static classes supply the launcher's look: ThemeColors keeps a dark and a light palette plus
 * fixed accent colours, and exposes theme-aware properties that pick a palette from IsDark on
 * every read, while DarkTheme holds shared Segoe UI fonts and helpers that style controls from
 * those properties. Because colours are read at call time, SetDark changes only what later reads
 * return. Controls already styled keep their colours until ApplyTheme walks them again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BF2ModLauncher.UI;

/// <summary>
/// UI palette with dark and light variants.
/// </summary>
public static class ThemeColors
{
    // ── Fixed accents ───────────────────────────────────────────
    public static readonly Color AccentRed        = Color.FromArgb(182, 199, 121);
    public static readonly Color AccentRedHover   = Color.FromArgb(202, 217, 150);
    /// <summary>
    /// AccentBlue and its hover hold exactly the same values as AccentRed and its hover, so both
    /// accent pairs look identical; their hover shades are lighter than the base.
    /// </summary>
    public static readonly Color AccentBlue       = Color.FromArgb(182, 199, 121);
    public static readonly Color AccentBlueHover  = Color.FromArgb(202, 217, 150);
    /// <summary>
    /// The Telegram and Discord pairs are the same in both themes, and each hover value is darker
    /// than its base.
    /// </summary>
    public static readonly Color Telegram         = Color.FromArgb(38, 165, 229);
    public static readonly Color TelegramHover    = Color.FromArgb(30, 140, 200);
    public static readonly Color Discord          = Color.FromArgb(88, 101, 242);
    public static readonly Color DiscordHover     = Color.FromArgb(71, 82, 196);

    // ── Theme-aware ─────────────────────────────────────────────
    public static bool IsDark { get; private set; } = true;

    /// <summary>
    /// D_ and L_ fields are read only through the switching properties below, and each property
    /// pairs one D_ field with the L_ field of the same name.
    /// </summary>
    private static readonly Color D_Background     = Color.FromArgb(16, 21, 16);
    private static readonly Color D_Surface        = Color.FromArgb(26, 33, 27);
    private static readonly Color D_SurfaceLight   = Color.FromArgb(32, 41, 33);
    private static readonly Color D_Border         = Color.FromArgb(48, 60, 48);
    private static readonly Color D_TextPrimary    = Color.FromArgb(240, 242, 233);
    private static readonly Color D_TextSecondary  = Color.FromArgb(161, 173, 156);
    private static readonly Color D_TextMuted      = Color.FromArgb(143, 156, 138);
    private static readonly Color D_LogBg          = Color.FromArgb(12, 17, 13);

    private static readonly Color L_Background     = Color.FromArgb(244, 245, 241);
    private static readonly Color L_Surface        = Color.FromArgb(255, 255, 255);
    private static readonly Color L_SurfaceLight   = Color.FromArgb(233, 237, 225);
    private static readonly Color L_Border         = Color.FromArgb(213, 218, 205);
    private static readonly Color L_TextPrimary    = Color.FromArgb(32, 40, 30);
    private static readonly Color L_TextSecondary  = Color.FromArgb(89, 97, 81);
    private static readonly Color L_TextMuted      = Color.FromArgb(101, 113, 93);
    private static readonly Color L_LogBg          = Color.FromArgb(248, 250, 244);

    /// <summary>
    /// Each getter checks IsDark at read time, so Background returns (16,21,16) while dark is on
    /// and (244,245,241) after SetDark(false).
    /// </summary>
    public static Color Background     => IsDark ? D_Background : L_Background;
    public static Color Surface        => IsDark ? D_Surface : L_Surface;
    public static Color SurfaceLight   => IsDark ? D_SurfaceLight : L_SurfaceLight;
    public static Color Border         => IsDark ? D_Border : L_Border;
    public static Color TextPrimary    => IsDark ? D_TextPrimary : L_TextPrimary;
    public static Color TextSecondary  => IsDark ? D_TextSecondary : L_TextSecondary;
    public static Color TextMuted      => IsDark ? D_TextMuted : L_TextMuted;
    public static Color LogBackground  => IsDark ? D_LogBg : L_LogBg;
    /// <summary>
    /// AccentGreen has no stored fields and builds a new Color on each read: lighter (131,184,139)
    /// for dark, darker (44,110,53) for light.
    /// </summary>
    public static Color AccentGreen    => IsDark ? Color.FromArgb(131, 184, 139) : Color.FromArgb(44, 110, 53);

    /// <summary>
    /// Only flips the flag; nothing is repainted, so existing controls must be restyled, for
    /// example through ApplyTheme.
    /// </summary>
    public static void SetDark(bool dark) { IsDark = dark; }
}

public static class DarkTheme
{
    /// <summary>
    /// Each font is created once and shared by every control styled here, so disposing one affects
    /// all controls that use it.
    /// </summary>
    public static readonly Font NormalFont = new Font("Segoe UI", 9.5f);
    public static readonly Font SmallFont = new Font("Segoe UI", 8.5f);
    public static readonly Font ButtonFont = new Font("Segoe UI", 10, FontStyle.Bold);
    public static readonly Font HeadingFont = new Font("Segoe UI", 11, FontStyle.Bold);

    /// <summary>
    /// Each call returns a new panel that spans its parent's width when docked at the top. Its
    /// colour is taken from the current theme, and ApplyTheme does not recolour panels, so it keeps
    /// that colour after a switch.
    /// </summary>
    public static Panel CreateSeparator(int height = 1) => new()
    {
        Height = height,
        Dock = DockStyle.Top,
        BackColor = ThemeColors.Border,
        Margin = new Padding(0, 4, 0, 4)
    };

    /// <summary>
    /// Sets the flat style and font along with the colours; ApplyTheme later refreshes only the
    /// colours.
    /// </summary>
    public static void StyleComboBox(ComboBox cb)
    {
        cb.FlatStyle = FlatStyle.Flat;
        cb.BackColor = ThemeColors.SurfaceLight;
        cb.ForeColor = ThemeColors.TextPrimary;
        cb.Font = NormalFont;
    }

    public static void StyleRichTextBox(RichTextBox rtb)
    {
        rtb.BackColor = ThemeColors.LogBackground;
        rtb.ForeColor = ThemeColors.TextSecondary;
        rtb.Font = SmallFont;
        rtb.BorderStyle = BorderStyle.None;
    }

    public static void StyleProgressBar(ProgressBar pb)
    {
        pb.BackColor = ThemeColors.SurfaceLight;
        // ForeColor comes from a fixed accent, so ApplyTheme only updates the bar's BackColor.
        pb.ForeColor = ThemeColors.AccentBlue;
        pb.Style = ProgressBarStyle.Continuous;
    }

    /// <summary>
    /// Recolours a control tree depth-first to match the current IsDark. The root itself is not
    /// styled, only its descendants, and only combo boxes, rich text boxes and progress bars
    /// change; other controls are visited just to reach their children.
    /// </summary>
    public static void ApplyTheme(Control root)
    {
        foreach (Control c in root.Controls)
        {
            if (c is ComboBox cb)
            {
                cb.BackColor = ThemeColors.SurfaceLight;
                cb.ForeColor = ThemeColors.TextPrimary;
            }
            else if (c is RichTextBox rtb)
            {
                rtb.BackColor = ThemeColors.LogBackground;
                rtb.ForeColor = ThemeColors.TextSecondary;
            }
            else if (c is ProgressBar pb)
            {
                pb.BackColor = ThemeColors.SurfaceLight;
            }
            // Recursing after the type checks reaches controls nested in panels or group boxes at
            // any depth, one stack frame per level.
            if (c.HasChildren) ApplyTheme(c);
        }
    }
}
