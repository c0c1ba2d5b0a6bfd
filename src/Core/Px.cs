/*
 * Packed pixel helpers. A pixel is a uint 0xAARRGGBB with straight (not premultiplied) alpha; Pack
 * takes alpha first. Clamp turns the doubles of LUTs and filters into channel values, Luma is the
 * 0.299/0.587/0.114 weighting on a 0–255 scale, Lerp mixes alpha and the alpha-weighted colour,
 * and Over is straight-alpha source-over with the source's alpha scaled by an amount. The HSL pair
 * works on 0–1 channels with hue 0–1 too.
 */
using System.Globalization;
using System.Windows.Media;

namespace IxtaTor.Core;

public static class Px
{
    public static uint Pack(int a, int r, int g, int b) => (uint)a << 24 | (uint)r << 16 | (uint)g << 8 | (uint)b;
    public static int A(uint p) => (int)(p >> 24);
    public static int R(uint p) => (int)(p >> 16) & 255;
    public static int G(uint p) => (int)(p >> 8) & 255;
    public static int B(uint p) => (int)p & 255;

    public static int Clamp(double v) => v <= 0 ? 0 : v >= 255 ? 255 : (int)Math.Round(v);

    public static double Luma(uint p) => 0.299 * R(p) + 0.587 * G(p) + 0.114 * B(p);

    /// <summary>t = 0 gives a, t = 1 gives b. Colour is weighted by alpha, so a transparent side lends none.</summary>
    public static uint Lerp(uint a, uint b, float t)
    {
        double alpha = A(a) + (A(b) - A(a)) * (double)t;
        if (Clamp(alpha) == 0) return 0;
        double u = A(b) * (double)t / alpha;   // b's share of the colour; t itself when both are opaque
        return Pack(Clamp(alpha), Clamp(R(a) + (R(b) - R(a)) * u), Clamp(G(a) + (G(b) - G(a)) * u), Clamp(B(a) + (B(b) - B(a)) * u));
    }

    // Source-over with an opacity multiplier.
    public static uint Over(uint dst, uint src, double amount)
    {
        // Example: an opaque src at amount 0.5 over an opaque dst gives sa = 0.5 and da = 0.5, so
        // outA = 1 and each channel is the even mix of the two.
        double sa = Px.A(src) / 255.0 * Math.Clamp(amount, 0.0, 1.0);
        double da = Px.A(dst) / 255.0 * (1 - sa), outA = sa + da;
        if (outA <= 0) return 0;
        return Px.Pack((int)Math.Round(outA * 255),
            (int)Math.Round((Px.R(src) * sa + Px.R(dst) * da) / outA),
            (int)Math.Round((Px.G(src) * sa + Px.G(dst) * da) / outA),
            (int)Math.Round((Px.B(src) * sa + Px.B(dst) * da) / outA));
    }

    public static uint WithAlpha(uint p, int a) => (p & 0xFFFFFFu) | (uint)Math.Clamp(a, 0, 255) << 24;

    public static uint FromColor(Color c) => Pack(c.A, c.R, c.G, c.B);
    public static Color ToColor(uint p) => Color.FromArgb((byte)A(p), (byte)R(p), (byte)G(p), (byte)B(p));

    /// <summary>"RRGGBB", no '#': an opaque colour.</summary>
    public static bool TryParseHex(string hex, out Color c)
    {
        c = Colors.Black;
        if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        c = ToColor(0xFF000000u | v);
        return true;
    }

    public static void RgbToHsl(double r, double g, double b, out double h, out double s, out double l)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
        l = (max + min) / 2;
        if (d <= 0) { h = 0; s = 0; return; }
        s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        if (max == r) h = (g - b) / d + (g < b ? 6 : 0);
        else if (max == g) h = (b - r) / d + 2;
        else h = (r - g) / d + 4;
        h /= 6;
    }

    public static void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
    {
        if (s <= 0) { r = g = b = l; return; }
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
        static double Hue(double p, double q, double t)
        {
            t -= Math.Floor(t);
            if (t < 1 / 6.0) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2 / 3.0) return p + (q - p) * (2 / 3.0 - t) * 6;
            return p;
        }
        r = Hue(p, q, h + 1 / 3.0); g = Hue(p, q, h); b = Hue(p, q, h - 1 / 3.0);
    }
}
