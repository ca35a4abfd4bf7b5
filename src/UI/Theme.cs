using System.Runtime.InteropServices;
using GBAForge.Core;

namespace GBAForge.UI;

/// <summary>The window's one look: its scale, palette and fonts, and the helpers every page is built with.</summary>
static class Theme
{
    /// <summary>1 at 96 DPI.</summary>
    public static float Scale { get; private set; } = 1;

    public static void SetScale(float scale)
    {
        Scale = scale > 0 ? scale : 1;
        MakeFonts();
    }

    public static int ScaleInt(float v) => (int)Math.Round(v * Scale);

    /// <summary>The scale of the monitor under <paramref name="p"/>; 1 where Windows can't say.</summary>
    public static float ScaleAt(Point p)
    {
        if (!Windows) return 1;
        try { return GetDpiForMonitor(MonitorFromPoint(p, 2), 0, out var dpi, out _) == 0 ? dpi / 96f : 1; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return 1; }
    }

    public static readonly Color Page = Color.FromArgb(21, 23, 28), Paper = Color.FromArgb(31, 34, 41),
        Ink = Color.FromArgb(242, 243, 246), Ink2 = Color.FromArgb(208, 212, 220), Faint = Color.FromArgb(136, 143, 158),
        Slate = Color.FromArgb(170, 177, 192), Blue = Color.FromArgb(84, 146, 255), Clay = Color.FromArgb(217, 131, 92),
        Wait = Color.FromArgb(232, 182, 72), Bad = Color.FromArgb(255, 110, 110), Mid = Color.FromArgb(104, 124, 255),
        GradEnd = Color.FromArgb(178, 96, 255), LogBg = Color.FromArgb(17, 19, 23), Sunk = Color.FromArgb(14, 16, 20);

    public static Font Body = null!, Bold = null!, Small = null!, H1 = null!, H2 = null!, Brand = null!;

    static Theme() => MakeFonts();

    private static void MakeFonts()
    {
        var family = FontFamily.Families.FirstOrDefault(f => f.Name == "Segoe UI") ?? FontFamily.GenericSansSerif;
        Font F(float px, FontStyle style = FontStyle.Regular) => new(family, px * Scale, style, GraphicsUnit.Pixel);
        Body = F(14);
        Bold = F(14, FontStyle.Bold);
        Small = F(12.5f);
        H1 = F(27, FontStyle.Bold);
        H2 = F(17, FontStyle.Bold);
        Brand = F(18, FontStyle.Bold);
    }

    /// <summary>An auto-sized label.</summary>
    public static Label Text(string text, Font font, Color colour) => new()
    {
        Text = text, Font = font, ForeColor = colour, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0),
    };

    /// <summary>Places <paramref name="c"/> at x, y in its parent, mirrored when the language reads right to left.</summary>
    public static void Put(Control c, int x, int y) =>
        c.Location = new Point(Localizer.Rtl && c.Parent != null ? c.Parent.ClientSize.Width - x - c.Width : x, y);

    /// <summary><paramref name="r"/> mirrored inside <paramref name="bounds"/> when the language reads right to left.</summary>
    public static Rectangle Mirror(Rectangle bounds, Rectangle r) =>
        Localizer.Rtl ? new Rectangle(bounds.Left + bounds.Right - r.Right, r.Y, r.Width, r.Height) : r;

    /// <summary>Text flags for drawing <paramref name="text"/> in <paramref name="c"/>, right to left where it reads so.</summary>
    public static TextFormatFlags TextFlags(Control c, string text, TextFormatFlags f) =>
        Localizer.Rtl || ReadsRightToLeft(text) ? f | TextFormatFlags.RightToLeft | TextFormatFlags.Right : f;

    public static DialogResult Ask(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons,
        MessageBoxIcon icon, MessageBoxDefaultButton def = MessageBoxDefaultButton.Button1)
    {
        var options = Localizer.Rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;
        return owner == null
            ? MessageBox.Show(text, caption, buttons, icon, def, options)
            : MessageBox.Show(owner, text, caption, buttons, icon, def, options);
    }

    private static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>A dark title bar on Windows 10 and 11; nothing elsewhere.</summary>
    public static void DarkTitleBar(Form f)
    {
        if (!Windows) return;
        int on = 1;
        try { DwmSetWindowAttribute(f.Handle, 20, ref on, 4); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// <summary>Dark scroll bars on Windows; nothing elsewhere.</summary>
    public static void DarkScrollbars(Control c)
    {
        if (!Windows) return;
        void Dark() { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { } }
        if (c.IsHandleCreated) Dark();
        else c.HandleCreated += (_, _) => Dark();
    }

    /// <summary>A field that always reads left to right: IDs, paths, addresses.</summary>
    public static void LeftToRight(TextBox box) => box.RightToLeft = RightToLeft.No;

    /// <summary>A field whose direction follows its own text.</summary>
    public static void AutoDirection(TextBox box)
    {
        void Set() => box.RightToLeft = ReadsRightToLeft(box.Text) ? RightToLeft.Yes : Localizer.Rtl && box.Text.Length == 0 ? RightToLeft.Yes : RightToLeft.No;
        box.TextChanged += (_, _) => Set();
        Set();
    }

    /// <summary>A label whose direction follows its own text (a game's name, say).</summary>
    public static Label OwnDirection(Label label)
    {
        label.RightToLeft = ReadsRightToLeft(label.Text) ? RightToLeft.Yes : RightToLeft.No;
        return label;
    }

    /// <summary>Whether the first letter of <paramref name="s"/> is Hebrew or Arabic.</summary>
    private static bool ReadsRightToLeft(string s)
    {
        foreach (var c in s)
            if (char.IsLetter(c)) return c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC';
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT(int x, int y) { public int X = x, Y = y; }

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    private static IntPtr MonitorFromPoint(Point p, uint flags) => MonitorFromPoint(new POINT(p.X, p.Y), flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] private static extern int SetWindowTheme(IntPtr hwnd, string app, string? idList);
}
