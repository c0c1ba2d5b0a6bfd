/*
 * Builds whole-image tone and colour adjustments over arrays of packed pixels whose top byte is
 * alpha. Most operations follow one path. A *Fn method turns its settings into a per-pixel
 * function, often by baking a 256-entry lookup table once. Map then runs that function over every
 * pixel in parallel chunks into a new array, so the source array is never written. The array forms
 * are thin wrappers over the *Fn forms. Auto tone, colour and contrast derive their tables from
 * histograms or channel means, curves come from a monotone spline, and background removal floods
 * from the image border before softening the mask.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace IxtaTor.Core;

/// <summary>Adjustment math over packed BGRA pixels, processed per pixel in parallel.</summary>
public static partial class Adjustments
{
    /// <summary>
    /// Splits the work into 4096-pixel chunks for Parallel.For. Length/4096+1 covers a partial
    /// tail; when the length is an exact multiple, the extra chunk has s == e and does nothing.
    /// Each index belongs to exactly one chunk, so writes into o need no locking.
    /// </summary>
    public static uint[] Map(uint[] src, System.Func<uint, uint> f)
    {
        var o = new uint[src.Length];
        Parallel.For(0, src.Length / 4096 + 1, chunk =>
        {
            int s = chunk * 4096, e = System.Math.Min(src.Length, s + 4096);
            // Pixels whose alpha byte is zero are copied as they are and never reach f, so fully
            // transparent areas keep their stored colour bits.
            for (int i = s; i < e; i++) { var p = src[i]; o[i] = p >> 24 == 0 ? p : f(p); }
        });
        return o;
    }

    // ---------- per-pixel builders ----------

    public static System.Func<uint, uint> LutFn(byte[] lr, byte[] lg, byte[] lb)
        => p => Px.Pack(Px.A(p), lr[Px.R(p)], lg[Px.G(p)], lb[Px.B(p)]);
    /// <summary>
    /// Uses the same table for all three colour channels.
    /// </summary>
    public static System.Func<uint, uint> LutFn(byte[] l) => LutFn(l, l, l);
    public static uint[] ApplyLut(uint[] src, byte[] lr, byte[] lg, byte[] lb) => Map(src, LutFn(lr, lg, lb));
    public static uint[] ApplyLut(uint[] src, byte[] l) => ApplyLut(src, l, l, l);

    /// <summary>
    /// Samples f once at each input 0..255 and stores the Px.Clamp result, so the later per-pixel
    /// cost is three array reads however costly f is.
    /// </summary>
    static byte[] Lut(System.Func<double, double> f)
    {
        var l = new byte[256];
        for (int i = 0; i < 256; i++) l[i] = (byte)Px.Clamp(f(i));
        return l;
    }

    /// <summary>Brightness -150..150 ; Contrast -100..100 (Photoshop semantics, more legible).</summary>
    public static System.Func<uint, uint> BrightnessContrastFn(double brightness, double contrast)
    {
        double c = contrast / 100.0;
        // Positive contrast steepens the slope as 1/(1-c), so 50 gives factor 2. The 0.99 cap
        // makes 100 give 100 instead of dividing by zero. Negative contrast flattens linearly, so
        // -50 gives 0.5.
        double factor = c >= 0 ? 1.0 / (1.0 - System.Math.Min(0.99, c)) : 1.0 + c;
        // Brightness is scaled by 1.27, so 100 moves values by about 127. Example: brightness 0,
        // contrast 50 and input 200 give (200-127.5)*2+127.5 = 272.5 before clamping.
        return LutFn(Lut(v => (v + brightness * 1.27 - 127.5) * factor + 127.5));
    }

    /// <summary>Photoshop-style Levels: in black/white (0..255), gamma (0.1..10), out black/white.</summary>
    public static System.Func<uint, uint> LevelsFn(double inBlack, double inWhite, double gamma, double outBlack, double outWhite)
    {
        // Forces at least one level between input black and white so the division below never
        // meets a zero or negative range. Gamma is floored for the same reason, because it is used
        // in 1/gamma.
        if (inWhite <= inBlack + 1) inWhite = inBlack + 1;
        gamma = System.Math.Max(0.05, gamma);
        return LutFn(Lut(v =>
        {
            // Example: inBlack 20, inWhite 220 and gamma 1 map input 120 to t = 0.5, halfway
            // between outBlack and outWhite. A gamma above 1 raises t, since the exponent is
            // 1/gamma.
            double t = System.Math.Clamp((v - inBlack) / (inWhite - inBlack), 0, 1);
            t = System.Math.Pow(t, 1.0 / gamma);
            return outBlack + t * (outWhite - outBlack);
        }));
    }

    /// <summary>Exposure -5..5 EV, Offset -0.5..0.5, Gamma 0.05..5 — linear light.</summary>
    public static System.Func<uint, uint> ExposureFn(double exposure, double offset, double gamma)
    {
        // Each EV doubles the linear multiplier: exposure 1 gives mul 2, and -1 gives 0.5.
        double mul = System.Math.Pow(2, exposure);
        gamma = System.Math.Max(0.05, gamma);
        return LutFn(Lut(v =>
        {
            // Converts to approximate linear light with a 2.2 power, then scales and offsets
            // there, then goes back with 1/2.2. Example: exposure 1, offset 0 and gamma 1 take 128
            // to about 0.22 linear, 0.44 after doubling, and about 175 on output.
            double lin = System.Math.Pow(v / 255.0, 2.2) * mul + offset;
            // A negative offset can push lin below zero. Flooring it first keeps Math.Pow with a
            // fractional exponent from returning NaN.
            lin = System.Math.Max(0, lin);
            return System.Math.Pow(System.Math.Pow(lin, 1.0 / 2.2), 1.0 / gamma) * 255.0;
        }));
    }

    public static uint[] BrightnessContrast(uint[] src, double brightness, double contrast)
        => Map(src, BrightnessContrastFn(brightness, contrast));

    public static uint[] Levels(uint[] src, double inBlack, double inWhite, double gamma, double outBlack, double outWhite)
        => Map(src, LevelsFn(inBlack, inWhite, gamma, outBlack, outWhite));

    public static uint[] Exposure(uint[] src, double exposure, double offset, double gamma)
        => Map(src, ExposureFn(exposure, offset, gamma));

    /// <summary>HSL hue/sat/light. hueDeg -180..180, sat -100..100, light -100..100, optional colorize.</summary>
    public static System.Func<uint, uint> HueSaturationFn(double hueDeg, double satPct, double lightPct, bool colorize)
    {
        // Normalises the sliders: hue to a fraction of a full turn (-0.5..0.5), and saturation and
        // lightness to -1..1.
        double hShift = hueDeg / 360.0, sAdj = satPct / 100.0, lAdj = lightPct / 100.0;
        return p =>
        {
            Px.RgbToHsl(Px.R(p) / 255.0, Px.G(p) / 255.0, Px.B(p) / 255.0, out double hh, out double ss, out double ll);
            if (colorize)
            {
                // Colorize drops the pixel's own hue and saturation. Hue becomes the shift,
                // wrapped into 0..1, and saturation becomes clamp(0.5 + 0.75*sAdj, 0, 1) * 0.5. So
                // 0 gives 0.25, 100 gives 0.5 and -100 gives 0.
                hh = (hShift + 1) % 1; ss = System.Math.Clamp(0.25 + sAdj * 0.75 + 0.25, 0, 1) * 0.5;
            }
            else
            {
                // Adding 1 before % keeps the result non-negative. C# remainder takes the sign of
                // the dividend, and the shift can be negative.
                hh = (hh + hShift + 1) % 1;
                // Raising saturation moves it toward 1 in proportion to its current value, so grey
                // pixels stay grey; at +100, ss 0.5 becomes 0.75. Lowering scales it down linearly
                // to 0 at -100.
                ss = sAdj >= 0 ? ss + (1 - ss) * sAdj * ss : ss * (1 + sAdj);
                ss = System.Math.Clamp(ss, 0, 1);
            }
            // Lightness moves toward 1 or toward 0 by the slider fraction, in both modes. For
            // example, ll 0.4 becomes 0.7 at +50 and 0.2 at -50.
            ll = lAdj >= 0 ? ll + (1 - ll) * lAdj : ll * (1 + lAdj);
            Px.HslToRgb(hh, ss, ll, out double r, out double g, out double b);
            return Px.Pack(Px.A(p), Px.Clamp(r * 255), Px.Clamp(g * 255), Px.Clamp(b * 255));
        };
    }

    public static uint[] HueSaturation(uint[] src, double hueDeg, double satPct, double lightPct, bool colorize)
        => Map(src, HueSaturationFn(hueDeg, satPct, lightPct, colorize));

    /// <summary>Vibrance pushes muted colors harder than already-saturated ones; saturation is plain linear.</summary>
    public static System.Func<uint, uint> VibranceFn(double vibrance, double saturation)
    {
        double v = vibrance / 100.0, s = saturation / 100.0;
        return p =>
        {
            double r = Px.R(p), g = Px.G(p), b = Px.B(p);
            // Saturation here is the channel spread over 255, not HSL saturation.
            double maxC = System.Math.Max(r, System.Math.Max(g, b)), minC = System.Math.Min(r, System.Math.Min(g, b));
            double sat = (maxC - minC) / 255.0;
            // Vibrance is weighted by (1 - sat) * 1.5, so muted pixels gain more. Example:
            // vibrance 50 on (200,100,100) gives sat 0.39, amt 0.46 and grey 129.9. Red rises to
            // about 232, and green and blue fall to about 86. Saturation -100 with no vibrance
            // makes amt -1, which collapses every channel to grey.
            double amt = s + v * (1 - sat) * 1.5;
            double gray = 0.299 * r + 0.587 * g + 0.114 * b;
            r = gray + (r - gray) * (1 + amt); g = gray + (g - gray) * (1 + amt); b = gray + (b - gray) * (1 + amt);
            return Px.Pack(Px.A(p), Px.Clamp(r), Px.Clamp(g), Px.Clamp(b));
        };
    }

    public static uint[] Vibrance(uint[] src, double vibrance, double saturation)
        => Map(src, VibranceFn(vibrance, saturation));

    /// <summary>Color balance: cyan-red/magenta-green/yellow-blue shifts weighted toward the midtones.</summary>
    public static System.Func<uint, uint> ColorBalanceFn(double cyanRed, double magentaGreen, double yellowBlue, bool preserveLum)
    {
        return p =>
        {
            double r = Px.R(p), g = Px.G(p), b = Px.B(p);
            double l = (0.299 * r + 0.587 * g + 0.114 * b);
            // The weight is 1 at mid luma 127.5 and falls to 0.3 at pure black or white. A shift
            // of 20 therefore adds 22 in midtones but about 6.6 at the extremes.
            double wS = System.Math.Clamp(1 - System.Math.Abs(l / 255.0 - 0.5) * 1.4, 0.15, 1);
            r += cyanRed * 1.10 * wS; g += magentaGreen * 1.10 * wS; b += yellowBlue * 1.10 * wS;
            if (preserveLum)
            {
                // The luma weights sum to 1, so adding the lost luma d equally to each channel
                // restores the original luma before clamping.
                double nl = 0.299 * r + 0.587 * g + 0.114 * b, d = l - nl;
                r += d; g += d; b += d;
            }
            return Px.Pack(Px.A(p), Px.Clamp(r), Px.Clamp(g), Px.Clamp(b));
        };
    }

    /// <summary>Grayscale mix with per-hue-sextant weights applied over a luminance core.</summary>
    public static System.Func<uint, uint> BlackWhiteFn(double reds, double yellows, double greens, double cyans, double blues, double magentas)
    {
        // The weight is picked by hue*6, so this array order is the order of the six hue sextants.
        double[] wts = { reds, yellows, greens, cyans, blues, magentas };
        return p =>
        {
            double r = Px.R(p) / 255.0, g = Px.G(p) / 255.0, b = Px.B(p) / 255.0;
            Px.RgbToHsl(r, g, b, out double hh, out double ss, out _);
            // Interpolates linearly between this sextant's weight and the next one's, wrapping
            // from magentas back to reds. Example: hue 0.25 gives seg6 1.5, so yellows and greens
            // each count half.
            double seg6 = hh * 6, segI = System.Math.Floor(seg6) % 6; int seg = (int)segI, next = (seg + 1) % 6;
            double frac = seg6 - System.Math.Floor(seg6);
            double wAdj = (wts[seg] * (1 - frac) + wts[next] * frac) / 100.0;
            double lum = 0.299 * r + 0.587 * g + 0.114 * b;
            // A weight of 50 leaves plain luma; higher values brighten and lower ones darken. The
            // effect is scaled by saturation, so neutral greys ignore all weights. At full
            // saturation a weight of 100 adds 0.45, about 115 levels.
            int v = Px.Clamp((lum + (wAdj - 0.5) * ss * 0.9) * 255);
            return Px.Pack(Px.A(p), v, v, v);
        };
    }

    /// <summary>Color overlay blend (Photo Filter): density 0..100 percent of filter color.</summary>
    public static System.Func<uint, uint> PhotoFilterFn(System.Windows.Media.Color c, double densityPct, bool preserveLum)
    {
        double d = densityPct / 100.0;
        return p =>
        {
            double r = Px.R(p), g = Px.G(p), b = Px.B(p);
            double lum = 0.299 * r + 0.587 * g + 0.114 * b;
            // Each channel mixes three parts: the original at (1-d), a multiply by the filter
            // colour at d, and a lift of a quarter of the filter colour that fades toward bright
            // values. Example: d 1, filter red 255 and channel 100 give 0 + 100 + 38.75 = 138.75.
            r = r * (1 - d) + (r * c.R / 255.0) * d + c.R * d * 0.25 * (1 - r / 255.0);
            g = g * (1 - d) + (g * c.G / 255.0) * d + c.G * d * 0.25 * (1 - g / 255.0);
            b = b * (1 - d) + (b * c.B / 255.0) * d + c.B * d * 0.25 * (1 - b / 255.0);
            if (preserveLum)
            {
                double nl = 0.299 * r + 0.587 * g + 0.114 * b;
                // Rescales all channels by the luma ratio to restore the original brightness. The
                // 0.01 floor avoids dividing by an almost-zero luma, so black pixels are left
                // unscaled.
                if (nl > 0.01) { double k = lum / nl; r *= k; g *= k; b *= k; }
            }
            return Px.Pack(Px.A(p), Px.Clamp(r), Px.Clamp(g), Px.Clamp(b));
        };
    }

    /// <summary>Temperature -100..100 (+ = warmer/orange, - = cooler/blue); Tint -100..100 (+ = magenta, - = green).</summary>
    public static System.Func<uint, uint> TemperatureTintFn(double temp, double tint)
    {
        double wT = temp / 100.0, wTi = tint / 100.0;
        // Each table's shift is full at mid value 127.5 and half at 0 and 255. Temperature +100
        // adds about 40 to red and removes 40 from blue at mid-grey. Tint moves only green, so
        // positive tint lowers green toward magenta.
        byte[] lr = Lut(v => v + wT * 40 * (1 - System.Math.Abs(v / 127.5 - 1) * 0.5));
        byte[] lb = Lut(v => v - wT * 40 * (1 - System.Math.Abs(v / 127.5 - 1) * 0.5));
        byte[] lg = Lut(v => v - wTi * 35 * (1 - System.Math.Abs(v / 127.5 - 1) * 0.5));
        return LutFn(lr, lg, lb);
    }

    public static uint[] PhotoFilter(uint[] src, System.Windows.Media.Color c, double densityPct, bool preserveLum)
        => Map(src, PhotoFilterFn(c, densityPct, preserveLum));

    public static uint[] BlackWhite(uint[] src, double reds, double yellows, double greens, double cyans, double blues, double magentas)
        => Map(src, BlackWhiteFn(reds, yellows, greens, cyans, blues, magentas));

    public static uint[] ColorBalance(uint[] src, double cyanRed, double magentaGreen, double yellowBlue, bool preserveLum)
        => Map(src, ColorBalanceFn(cyanRed, magentaGreen, yellowBlue, preserveLum));

    /// <summary>Temperature -100..100 (+ = warmer/orange, - = cooler/blue); Tint -100..100 (+ = magenta, - = green).</summary>
    public static uint[] TemperatureTint(uint[] src, double temp, double tint)
        => Map(src, TemperatureTintFn(temp, tint));

    /// <summary>
    /// Keeps alpha; only the colour channels are inverted.
    /// </summary>
    public static readonly System.Func<uint, uint> InvertFn = p => Px.Pack(Px.A(p), 255 - Px.R(p), 255 - Px.G(p), 255 - Px.B(p));
    public static readonly System.Func<uint, uint> DesaturateFn = p => { int l = Px.Clamp(Px.Luma(p)); return Px.Pack(Px.A(p), l, l, l); };

    public static uint[] Invert(uint[] src) => Map(src, InvertFn);
    public static uint[] Desaturate(uint[] src) => Map(src, DesaturateFn);

    /// <summary>Classic sepia matrix blended by amount 0..100% over source.</summary>
    public static uint[] Sepia(uint[] src, double amountPct) => Map(src, SepiaFn(amountPct));
    public static System.Func<uint, uint> SepiaFn(double amountPct)
    {
        // This is the Lerp factor: 0 returns the source and 1 returns the full matrix result.
        float k = (float)(amountPct / 100.0);
        return p =>
        {
            double r = Px.R(p), g = Px.G(p), b = Px.B(p);
            // Two matrix rows sum above 1 (the red row to 1.351), so bright pixels clip toward
            // white before the blend.
            uint s = Px.Pack(Px.A(p), Px.Clamp(r * .393 + g * .769 + b * .189), Px.Clamp(r * .349 + g * .686 + b * .168), Px.Clamp(r * .272 + g * .534 + b * .131));
            return Px.Lerp(p, s, k);
        };
    }

    public static uint[] Posterize(uint[] src, int levels) => Map(src, PosterizeFn(levels));
    public static System.Func<uint, uint> PosterizeFn(int levels)
    {
        // Clamped so levels - 1 is never zero. Example: 4 levels map 100 to round(100/255*3) = 1,
        // which gives 85; the possible outputs are 0, 85, 170 and 255.
        levels = System.Math.Clamp(levels, 2, 255);
        byte[] step = Lut(v => System.Math.Round(v / 255.0 * (levels - 1)) / (levels - 1) * 255.0);
        return LutFn(step);
    }

    public static uint[] Threshold(uint[] src, int level) => Map(src, ThresholdFn(level));
    public static System.Func<uint, uint> ThresholdFn(int level) => p =>
    {
        // Pixels with luma at or above level become white and the rest black; alpha is kept.
        int v = Px.Luma(p) >= level ? 255 : 0;
        return Px.Pack(Px.A(p), v, v, v);
    };

    public static uint[] GradientMap(uint[] src, System.Windows.Media.Color dark, System.Windows.Media.Color light)
        => Map(src, GradientMapFn(dark, light));
    public static System.Func<uint, uint> GradientMapFn(System.Windows.Media.Color dark, System.Windows.Media.Color light) => p =>
    {
        // Luma 0 gives the dark colour and 255 the light one, interpolated linearly between; alpha
        // is kept.
        double t = Px.Luma(p) / 255.0;
        return Px.Pack(Px.A(p),
            Px.Clamp(dark.R + (light.R - dark.R) * t),
            Px.Clamp(dark.G + (light.G - dark.G) * t),
            Px.Clamp(dark.B + (light.B - dark.B) * t));
    };

    /// <summary>Shadows/Highlights via a blurred luminosity mask. amounts -100..100.</summary>
    public static uint[] ShadowsHighlights(uint[] src, int w, int h, double shadowsPct, double highlightsPct)
    {
        // build luma mask, blur it once
        var mask = Map(src, p => { int l = Px.Clamp(Px.Luma(p)); return Px.Pack(255, l, l, l); });
        // The blur radius scales with the shorter side and is at least 8, so a 2000 by 1000 image
        // uses 25. Each pixel is then weighted by the brightness of its surroundings instead of
        // its own.
        var blur = Filters.GaussianBlur(mask, w, h, System.Math.Max(8, System.Math.Min(w, h) / 40.0));
        double sAmt = shadowsPct / 100.0, hAmt = highlightsPct / 100.0;
        var o = new uint[src.Length];
        Parallel.For(0, src.Length / 4096 + 1, chunk =>
        {
            int s = chunk * 4096, e = System.Math.Min(src.Length, s + 4096);
            for (int i = s; i < e; i++)
            {
                var p = src[i];
                // The mask is grey, so its red channel carries the blurred luma.
                double vload = Px.R(blur[i]) / 255.0; // blurred luminance 0..1
                double shWeight = System.Math.Pow(1 - vload, 2), hiWeight = System.Math.Pow(vload, 2);
                // Squared weights confine each control to its range: shadows act mostly where the
                // surroundings are dark, highlights where they are bright. Example: blurred luma
                // 0.2 and shadows 50 give weight 0.64, gain 1.512 and lift 6.4, so a channel of 40
                // becomes about 66.9. Positive highlights lower both gain and lift, which darkens.
                double gain = 1.0 + sAmt * shWeight * 1.6 - hAmt * hiWeight * .6;
                double lift = sAmt * shWeight * 20 - hAmt * hiWeight * 30;
                o[i] = Px.Pack(Px.A(p), Px.Clamp(Px.R(p) * gain + lift), Px.Clamp(Px.G(p) * gain + lift), Px.Clamp(Px.B(p) * gain + lift));
            }
        });
        return o;
    }
}

// ---------------- Auto tone / color / contrast ----------------
public static partial class Adjustments
{
    /// <summary>
    /// Finds the darkest and brightest bins left after discarding a clip fraction of the counted
    /// pixels from each end. Example: 100000 pixels with clip 0.001 give target 100, so lo is the
    /// first bin where the running count exceeds 100.
    /// </summary>
    static (int lo, int hi) Percentiles(int[] hist, long total, double clip)
    {
        long target = (long)(total * clip);
        long acc = 0; int lo = 0;
        for (int i = 0; i < 256; i++) { acc += hist[i]; if (acc > target) { lo = i; break; } }
        long acc2 = 0; int hi = 255;
        for (int i = 255; i >= 0; i--) { acc2 += hist[i]; if (acc2 > target) { hi = i; break; } }
        // Falls back to the full range when the spread collapses. This also keeps hi - lo positive
        // for the stretch tables built from the result.
        if (hi <= lo) { lo = 0; hi = 255; }
        return (lo, hi);
    }

    public static uint[] AutoTone(uint[] src)
    {
        var hr = new int[256]; var hg = new int[256]; var hb = new int[256];
        long total = 0;
        foreach (var p in src)
        {
            // Pixels under half alpha are left out of the statistics but are still remapped by the
            // table.
            if (p >> 24 < 128) continue;
            hr[Px.R(p)]++; hg[Px.G(p)]++; hb[Px.B(p)]++; total++;
        }
        // With no counted pixels the image comes back as an unchanged copy, so callers always get
        // a new array.
        if (total == 0) return (uint[])src.Clone();
        var (rlo, rhi) = Percentiles(hr, total, .001);
        var (glo, ghi) = Percentiles(hg, total, .001);
        var (blo, bhi) = Percentiles(hb, total, .001);
        // Stretches linearly so lo maps to 0 and hi to 255: with lo 10 and hi 240, input 125
        // becomes 127.5. Because each channel is stretched on its own, colour casts shift too.
        byte[] L(int lo, int hi) => Lut(v => (v - lo) * 255.0 / (hi - lo));
        return ApplyLut(src, L(rlo, rhi), L(glo, ghi), L(blo, bhi));
    }

    public static uint[] AutoContrast(uint[] src)
    {
        var hist = new int[256]; long total = 0;
        foreach (var p in src) { if (p >> 24 < 128) continue; hist[Px.Clamp(Px.Luma(p))]++; total++; }
        if (total == 0) return (uint[])src.Clone();
        var (lo, hi) = Percentiles(hist, total, .002);
        // One table built from the luma range is applied to all three channels, so contrast
        // stretches without a per-channel colour shift. Clipping here is 0.2% at each end.
        byte[] l = Lut(v => (v - lo) * 255.0 / (hi - lo));
        return ApplyLut(src, l);
    }

    public static uint[] AutoColor(uint[] src)
    {
        long sr = 0, sg = 0, sb = 0, n = 0;
        foreach (var p in src) { if (p >> 24 < 128) continue; sr += Px.R(p); sg += Px.G(p); sb += Px.B(p); n++; }
        if (n == 0) return (uint[])src.Clone();
        double ar = sr / (double)n, ag = sg / (double)n, ab = sb / (double)n, gray = (ar + ag + ab) / 3;
        // Each channel gain pulls its mean to the average of the three means. Max(1, ...) avoids
        // dividing by zero when a channel averages 0. Example: means 120, 100 and 80 give raw
        // gains 0.83, 1 and 1.25.
        double kr = gray / System.Math.Max(1, ar), kg = gray / System.Math.Max(1, ag), kb = gray / System.Math.Max(1, ab);
        // Only 70% of each correction is kept, so those gains become about 0.88, 1 and 1.18.
        kr = 1 + (kr - 1) * .7; kg = 1 + (kg - 1) * .7; kb = 1 + (kb - 1) * .7; // gentle
        byte[] lr = Lut(v => v * kr), lg = Lut(v => v * kg), lb = Lut(v => v * kb);
        var balanced = ApplyLut(src, lr, lg, lb);
        // The balanced result then goes through AutoContrast, which builds its own histogram from
        // it.
        return AutoContrast(balanced);
    }

    public static uint[] AutoEnhance(uint[] src)
    {
        // colour balance + contrast + a little vibrance
        var a = Vibrance(AutoColor(src), 18, 0);
        // blend 75% over the original
        var o = new uint[src.Length];
        // Runs sequentially over the pixels. Every step keeps the array length, so src and a line
        // up index for index.
        for (int i = 0; i < o.Length; i++) o[i] = Px.Lerp(src[i], a[i], .75f);
        return o;
    }
}

// ---------------- curves engine ----------------
public static partial class Adjustments
{
    /// <summary>Monotone cubic (PCHIP) LUT from 8-bit point list (in,out), smooth enough for interactive curve editing.</summary>
    public static byte[] CurveLut(IList<Point> pts)
    {
        // fritsch-carlson cubic Hermite
        var p = pts.OrderBy(q => q.X).ToList();
        // An empty list yields the identity curve. A single point gets (255,255) added so there is
        // at least one segment.
        if (p.Count == 0) p = new List<Point> { new(0, 0), new(255, 255) };
        if (p.Count == 1) p.Add(new(255, 255));
        int n = p.Count;
        var h = new double[n - 1]; var d = new double[n - 1]; var m = new double[n - 1];
        // h is floored at 1e-6 so two points with equal X do not divide by zero; m holds each
        // segment's secant slope.
        for (int i = 0; i < n - 1; i++) { h[i] = System.Math.Max(1e-6, p[i + 1].X - p[i].X); d[i] = (p[i + 1].Y - p[i].Y); m[i] = d[i] / h[i]; }
        var t = new double[n];
        t[0] = m[0]; t[n - 1] = m[^1];
        // Interior tangents average the neighbouring slopes but are zero where the slope changes
        // sign, so a peak in the points stays a peak instead of overshooting. The end tangents
        // take the adjacent segment's slope.
        for (int i = 1; i < n - 1; i++) t[i] = m[i - 1] * m[i] <= 0 ? 0 : (m[i - 1] + m[i]) / 2;
        for (int i = 0; i < n - 1; i++)
        {
            // A flat segment forces both of its end tangents to zero, so the curve stays flat
            // across it.
            if (System.Math.Abs(m[i]) < 1e-9) { t[i] = 0; t[i + 1] = 0; continue; }
            double a = t[i] / m[i], b = t[i + 1] / m[i], s = a * a + b * b;
            // If the tangent ratios fall outside the circle of radius 3, they are scaled back onto
            // it, which keeps each segment monotone.
            if (s > 9) { double tau = 3 / System.Math.Sqrt(s); t[i] = tau * a * m[i]; t[i + 1] = tau * b * m[i]; }
        }
        var lut = new byte[256];
        for (int x = 0; x < 256; x++)
        {
            double y;
            // Outside the first and last points the curve holds the end values. A first point at
            // (30, 0) sends every input up to 30 to 0.
            if (x <= p[0].X) y = p[0].Y;
            else if (x >= p[n - 1].X) y = p[n - 1].Y;
            else
            {
                // Searches linearly for the segment that holds x. It stops at n-2, so p[i + 1]
                // always exists.
                int i = 0;
                while (i < n - 2 && x > p[i + 1].X) i++;
                double w = (x - p[i].X) / h[i], w2 = w * w, w3 = w2 * w;
                // Cubic Hermite basis: w 0 yields p[i].Y and w 1 yields p[i+1].Y, with the
                // tangents scaled by the segment width.
                double h00 = 2 * w3 - 3 * w2 + 1, h10 = w3 - 2 * w2 + w, h01 = -2 * w3 + 3 * w2, h11 = w3 - w2;
                y = h00 * p[i].Y + h10 * h[i] * t[i] + h01 * p[i + 1].Y + h11 * h[i] * t[i + 1];
            }
            lut[x] = (byte)Px.Clamp(y);
        }
        return lut;
    }

    /// <summary>
    /// Applies the same curve table to red, green and blue.
    /// </summary>
    public static System.Func<uint, uint> CurvesFn(IList<Point> pts) => LutFn(CurveLut(pts));

    /// <summary>256-bin luma histogram of visible pixels, sampling every third pixel.</summary>
    public static int[] LumaHistogram(uint[] src)
    {
        var h = new int[256];
        // Only every third pixel is sampled, so the counts are about a third of the visible pixels
        // and only the shape matters. Fully transparent pixels are skipped.
        for (int i = 0; i < src.Length; i += 3) { var p = src[i]; if (p >> 24 == 0) continue; h[Px.Clamp(Px.Luma(p))]++; }
        return h;
    }
}

// ---------------- Background removal (soft flood fill) ----------------
public static partial class Adjustments
{
    /// <summary>Contiguous-similarity background removal: multi-seed flood fill from image edges over color distance, with soft feathered alpha.</summary>
    public static uint[] RemoveBackground(uint[] src, int w, int h, int tolerance)
    {
        // seeds: pixels along border
        var seeds = new List<uint>();
        // Samples about 32 positions along each edge as reference colours. The step is at least 1,
        // so small images sample every edge pixel. Indexing assumes w * h equals src.Length.
        for (int x = 0; x < w; x += System.Math.Max(1, w / 32)) { seeds.Add(src[x]); seeds.Add(src[(h - 1) * w + x]); }
        for (int y = 0; y < h; y += System.Math.Max(1, h / 32)) { seeds.Add(src[y * w]); seeds.Add(src[y * w + w - 1]); }
        // Tolerance is per channel. With tolerance 30 the squared limit is 2700, which a pixel
        // differing by 30 in all three channels just meets.
        int tol2 = tolerance * tolerance * 3;
        bool Near(uint p)
        {
            // Pixels with alpha below 16 always count as background, so the fill passes through
            // areas that are already transparent.
            if (p >> 24 < 16) return true;
            foreach (var s in seeds) { int dr = Px.R(p) - Px.R(s), dg = Px.G(p) - Px.G(s), db = Px.B(p) - Px.B(s); if (dr * dr + dg * dg + db * db <= tol2) return true; }
            return false;
        }
        // bgMask doubles as the visited set. A pixel is marked before it is queued, so each one is
        // enqueued at most once.
        var bgMask = new byte[w * h];
        var q = new Queue<int>();
        void Visit(int i) { if (bgMask[i] == 0 && Near(src[i])) { bgMask[i] = 255; q.Enqueue(i); } }
        // Every border pixel is tried as a start; the sampled seeds only decide which colours
        // count as background.
        for (int x = 0; x < w; x++) { Visit(x); Visit((h - 1) * w + x); }
        for (int y = 0; y < h; y++) { Visit(y * w); Visit(y * w + w - 1); }
        while (q.Count > 0)
        {
            int i = q.Dequeue(), x = i % w, y = i / w;
            // The spread is four-connected and breadth-first, so regions joined only diagonally
            // are not reached.
            if (x > 0) Visit(i - 1); if (x < w - 1) Visit(i + 1); if (y > 0) Visit(i - w); if (y < h - 1) Visit(i + w);
        }
        // final soft alpha from grow+feather pipeline
        var grown = SelectionOps.Grow(bgMask, w, h, 1);
        // The hard mask goes through SelectionOps.Grow with 1 and then SelectionOps.Feather with
        // 3, giving the soft values used below.
        var soft = SelectionOps.Feather(grown, w, h, 3);
        var o = new uint[src.Length];
        Parallel.For(0, src.Length, i =>
        {
            var p = src[i];
            // A mask value of 255 makes the pixel fully transparent, and 0 keeps its alpha. A mask
            // of 128 on an opaque pixel gives alpha 127, so existing alpha can only be reduced.
            int a = Px.A(p) * (255 - soft[i]) / 255;
            o[i] = Px.WithAlpha(p, a);
        });
        return o;
    }
}
