using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace GBAForge.Core;

/// <summary>A picture that can't be used; <see cref="NotAnImage"/> when the file isn't a picture at all.</summary>
public sealed class ArtException(string message, bool notAnImage = false) : Exception(message)
{
    public bool NotAnImage { get; } = notAnImage;
}

/// <summary>The XMB pictures: a chosen file fitted to the size the PS3 wants, or a built-in one made from the title.</summary>
public static class Art
{
    /// <summary>
    /// The picture at <paramref name="path"/> as a PNG of exactly <paramref name="w"/>×<paramref name="h"/>:
    /// scaled to fit with its shape kept, centred, the rest filled black.
    /// </summary>
    public static byte[] FitImage(string path, int w, int h, List<string> warnings)
    {
        var name = Path.GetFileName(path);
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ArtException(Localizer.Translate("{0} can't be read ({1}).", name, e.Message));
        }
        Image src;
        try { src = Image.FromStream(new MemoryStream(data)); }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
        {
            throw new ArtException(Localizer.Translate("{0} isn't an image Windows can read (PNG, JPG, BMP or GIF).", name), notAnImage: true);
        }
        using (src)
        {
            double scale = Math.Min((double)w / src.Width, (double)h / src.Height);
            // Twice its size or more looks blurry; a shape a quarter off leaves wide bars.
            if (scale >= 2)
                warnings.Add(Localizer.Translate("{0} is {1}×{2}: it is enlarged to {3}×{4}, so it may look blurry.", name, src.Width, src.Height, w, h));
            double ratio = (double)src.Width / src.Height / ((double)w / h);
            if (ratio < 0.75 || ratio > 1 / 0.75)
                warnings.Add(Localizer.Translate("{0} is a different shape from {1}×{2}: it is fitted with bars around it.", name, w, h));
            int fw = Math.Max(1, (int)Math.Round(src.Width * scale)), fh = Math.Max(1, (int)Math.Round(src.Height * scale));
            return Png(w, h, g =>
            {
                g.Clear(Color.Black);
                g.DrawImage(src, new Rectangle((w - fw) / 2, (h - fh) / 2, fw, fh));
            });
        }
    }

    /// <summary>The built-in icon (320×176): the title on a blue band.</summary>
    public static byte[] DefaultIcon0(string title) => Made(title, 320, 176, 26);

    /// <summary>The built-in background (1920×1080): the title on a dark blue field.</summary>
    public static byte[] DefaultPic1(string title) => Made(title, 1920, 1080, 96);

    private static byte[] Made(string title, int w, int h, float size) => Png(w, h, g =>
    {
        using var back = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(24, 38, 82), Color.FromArgb(58, 92, 180), 45f);
        g.FillRectangle(back, 0, 0, w, h);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var font = new Font(FontFamily.GenericSansSerif, size, FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(title, font, Brushes.White, new RectangleF(w * 0.06f, 0, w * 0.88f, h), format);
    });

    private static byte[] Png(int w, int h, Action<Graphics> draw)
    {
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            draw(g);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
