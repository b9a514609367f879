namespace ValsaVo.Desktop;

/// <summary>The program's colours and fonts, in one place so every window looks the same.</summary>
public static class Theme
{
    public static readonly Color Brand = Color.FromArgb(0x1F, 0x4E, 0x79);
    public static readonly Color BrandBorder = Color.FromArgb(0x2E, 0x75, 0xB6);
    public static readonly Color Accent = Color.FromArgb(0xC5, 0x5A, 0x11);
    public static readonly Color Text = Color.FromArgb(0x20, 0x20, 0x20);
    public static readonly Color Muted = Color.FromArgb(0x76, 0x76, 0x76);
    public static readonly Color Strip = Color.FromArgb(0xF3, 0xF3, 0xF3);
    public static readonly Color Border = Color.FromArgb(0xC8, 0xC8, 0xC8);

    public static readonly Font Body = new("Segoe UI", 9.75f);
    public static readonly Font Semibold = new("Segoe UI Semibold", 9.75f, FontStyle.Bold);

    /// <summary>
    /// Gives the window the body font and draws the buttons tagged "primary" in the brand colour.
    /// Buttons get a height that fits their text at the screen's dpi.
    /// </summary>
    public static void Apply(Control root, int dpi)
    {
        root.Font = Body;
        Style(root, dpi);
    }

    private static void Style(Control c, int dpi)
    {
        if (c is Button b)
        {
            b.Height = Math.Max(b.Height, 28 * dpi / 96);
            if (b.Tag is "primary")
            {
                b.BackColor = Brand;
                b.ForeColor = Color.White;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = BrandBorder;
            }
        }
        foreach (Control child in c.Controls) Style(child, dpi);
    }
}
