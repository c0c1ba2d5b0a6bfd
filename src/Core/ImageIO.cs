/*
 * Image files, clipboard bitmaps and thumbnails, through WPF's own encoders and decoders. Pixels
 * are straight-alpha 0xAARRGGBB, which in memory is exactly the Bgra32 layout.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxtaTor.Core;

public static class ImageIO
{
    public static BitmapSource ToBitmapSource(uint[] px, int w, int h)
        => BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);

    /// <summary>A box-filtered copy that fits maxSide (never enlarged).</summary>
    public static uint[] MakeThumbPixels(uint[] px, int w, int h, int maxSide, out int tw, out int th)
    {
        double s = Math.Min(1.0, (double)maxSide / Math.Max(w, h));
        tw = Math.Max(1, (int)Math.Round(w * s)); th = Math.Max(1, (int)Math.Round(h * s));
        var o = new uint[tw * th];
        for (int y = 0; y < th; y++)
        {
            int y0 = y * h / th, y1 = Math.Max(y0 + 1, (y + 1) * h / th);
            for (int x = 0; x < tw; x++)
            {
                int x0 = x * w / tw, x1 = Math.Max(x0 + 1, (x + 1) * w / tw);
                // Channels are weighted by alpha, so transparent pixels lend no colour.
                long a = 0, r = 0, g = 0, b = 0, n = 0;
                for (int yy = y0; yy < y1; yy++)
                    for (int xx = x0; xx < x1; xx++)
                    {
                        uint p = px[yy * w + xx]; int pa = Px.A(p);
                        a += pa; r += Px.R(p) * pa; g += Px.G(p) * pa; b += Px.B(p) * pa; n++;
                    }
                o[y * tw + x] = a == 0 ? 0 : Px.Pack((int)(a / n), (int)(r / a), (int)(g / a), (int)(b / a));
            }
        }
        return o;
    }
}
