/*
 * Filters over flat row-major pixel buffers (index y*w+x) of packed 32-bit colour with alpha in
 * the top byte, as the shifts in ToPlanes and MotionBlur read it. Every filter builds a new output
 * array and never writes into src. The blurs convert to premultiplied float planes with ToPlanes,
 * run BoxBlurFloat on each plane concurrently, and pack back with FromPlanes. GaussianBlur also
 * feeds TiltShift, UnsharpMask and Glow. Geometric filters map each output pixel back to a source
 * position read through SampleClamped. Masked then merges any result with the unfiltered buffer
 * through a per-pixel byte mask.
 */
namespace IxtaTor.Core;

using System;
using System.Threading.Tasks;
using static Px;

public static class Filters
{
    /// <summary>
    /// Holds one float array per channel, with colour stored premultiplied by alpha. Blurring these
    /// planes lets transparent pixels add nothing to their neighbours' colour.
    /// </summary>
    private sealed class Planes
    {
        public float[] A, R, G, B;

        public Planes(int n)
        {
            A = new float[n];
            R = new float[n];
            G = new float[n];
            B = new float[n];
        }
    }

    // ------------------------------------------------------------ planes

    private static Planes ToPlanes(uint[] src)
    {
        var n = src.Length;
        var p = new Planes(n);
        // Work is split into 4096-pixel chunks. n / 4096 + 1 chunks always cover the tail; when n
        // is an exact multiple, the last chunk starts at n and does nothing.
        Parallel.For(0, n / 4096 + 1, chunk =>
        {
            var lo = chunk * 4096;
            for (var hi = Math.Min(n, lo + 4096); lo < hi; lo++)
            {
                var u = src[lo];
                var a = (float)(u >> 24);
                // Premultiplies: alpha 128 with red 200 gives a red plane value of 200*128/255 ≈
                // 100.4.
                var k = a / 255f;
                p.A[lo] = a;
                p.R[lo] = ((u >> 16) & 0xFF) * k;
                p.G[lo] = ((u >> 8) & 0xFF) * k;
                p.B[lo] = (u & 0xFF) * k;
            }
        });
        return p;
    }

    private static uint[] FromPlanes(Planes p)
    {
        var n = p.A.Length;
        var o = new uint[n];
        Parallel.For(0, n / 4096 + 1, chunk =>
        {
            var lo = chunk * 4096;
            for (var hi = Math.Min(n, lo + 4096); lo < hi; lo++)
            {
                var a = p.A[lo];
                // Alpha under 0.5 packs as fully transparent zero, which also avoids dividing by a
                // near-zero alpha below.
                if (a < 0.5f)
                {
                    o[lo] = 0;
                    continue;
                }

                // Undoes the premultiply: a plane value of 100.4 at alpha 128 becomes
                // 100.4*255/128 ≈ 200.
                var k = 255f / a;
                o[lo] = Pack(Clamp(a), Clamp(p.R[lo] * k), Clamp(p.G[lo] * k), Clamp(p.B[lo] * k));
            }
        });
        return o;
    }

    // ------------------------------------------------------------ blur core

    /// <summary>Sliding-window box blur over a float plane with edge replication.</summary>
    public static void BoxBlurFloat(float[] f, int w, int h, int r)
    {
        // A radius below 1 leaves f untouched, so callers get no blur rather than an error.
        if (r < 1)
        {
            return;
        }

        // The horizontal pass writes into tmp and the vertical pass writes back into f, so the
        // caller's array holds the result. Parallel.For returns only when all rows are done, so
        // the column pass always sees finished rows.
        var tmp = new float[f.Length];
        // Each output is the mean of 2r+1 samples; for r = 2 that is a factor of 1/5.
        var inv = 1f / (2 * r + 1);
        Parallel.For(0, h, y =>
        {
            var off = y * w;
            float s = 0;
            // Primes the running sum for x = 0. Clamped indices replicate the edge pixel, so r = 2
            // reads columns 0,0,0,1,2.
            for (var i = -r; i <= r; i++)
            {
                s += f[off + Math.Clamp(i, 0, w - 1)];
            }

            for (var x = 0; x < w; x++)
            {
                tmp[off + x] = s * inv;
                // Slides the window: it adds the sample entering at x+r+1 and drops the one
                // leaving at x-r, both clamped. Cost per pixel therefore does not grow with r.
                s += f[off + Math.Min(w - 1, x + r + 1)] - f[off + Math.Max(0, x - r)];
            }
        });
        Parallel.For(0, w, x =>
        {
            float s = 0;
            for (var i = -r; i <= r; i++)
            {
                s += tmp[Math.Clamp(i, 0, h - 1) * w + x];
            }

            for (var y = 0; y < h; y++)
            {
                f[y * w + x] = s * inv;
                s += tmp[Math.Min(h - 1, y + r + 1) * w + x] - tmp[Math.Max(0, y - r) * w + x];
            }
        });
    }

    /// <summary>
    /// Returns box half-radii for n successive box blurs whose combined spread approximates a
    /// Gaussian of the given sigma. The first m passes use odd width wl and the rest wl+2. Example
    /// with sigma 5 and n 3: sqrt(101) floors to 10, which is stepped down to odd 9. m = round(-60
    /// / -40) = 2, so the widths are 9,9,11 and the radii 4,4,5.
    /// </summary>
    private static int[] BoxesForGauss(double sigma, int n)
    {
        var wIdeal = Math.Floor(Math.Sqrt(12 * sigma * sigma / n + 1));
        if (((int)wIdeal) % 2 == 0)
        {
            wIdeal--;
        }

        var wl = (int)wIdeal;
        var wu = wl + 2;
        var m = (int)Math.Round((12 * sigma * sigma - n * wl * wl - 4 * n * wl - 3 * n) / (-4 * wl - 4));
        var sz = new int[n];
        for (var i = 0; i < n; i++)
        {
            // Converts each odd width to a radius. A width of 1 gives radius 0, and BoxBlurFloat
            // skips that pass.
            sz[i] = Math.Max(0, ((i < m ? wl : wu) - 1) / 2);
        }

        return sz;
    }

    internal static void GaussPlane(float[] f, int w, int h, double radius)
    {
        // Sigma is taken as half the radius, with a floor of 0.5. A radius of 10 gives sigma 5 and
        // the passes 4,4,5.
        foreach (var r in BoxesForGauss(Math.Max(0.5, radius / 2), 3))
        {
            BoxBlurFloat(f, w, h, r);
        }
    }

    /// <summary>Gaussian blur approximated by three box-blur passes.</summary>
    public static uint[] GaussianBlur(uint[] src, int w, int h, double radius)
    {
        // Tiny radii still return a separate copy, so the result never aliases src.
        if (radius < 0.5)
        {
            return (uint[])src.Clone();
        }

        var p = ToPlanes(src);
        Parallel.Invoke(
            () => GaussPlane(p.A, w, h, radius),
            () => GaussPlane(p.R, w, h, radius),
            () => GaussPlane(p.G, w, h, radius),
            () => GaussPlane(p.B, w, h, radius));
        return FromPlanes(p);
    }

    /// <summary>Straight box blur of the given radius.</summary>
    public static uint[] BoxBlur(uint[] src, int w, int h, int radius)
    {
        // There is no radius check here. A radius below 1 makes every BoxBlurFloat call return at
        // once, so the output is just the ToPlanes/FromPlanes round trip.
        var p = ToPlanes(src);
        Parallel.Invoke(
            () => BoxBlurFloat(p.A, w, h, radius),
            () => BoxBlurFloat(p.R, w, h, radius),
            () => BoxBlurFloat(p.G, w, h, radius),
            () => BoxBlurFloat(p.B, w, h, radius));
        return FromPlanes(p);
    }

    // ------------------------------------------------------------ directional

    public static uint[] MotionBlur(uint[] src, int w, int h, double angleDeg, int distance)
    {
        if (distance < 1)
        {
            return (uint[])src.Clone();
        }

        var rad = angleDeg * Math.PI / 180.0;
        var dx = Math.Cos(rad);
        // Sine is negated because image y grows downward, so positive angles point up on screen.
        var dy = -Math.Sin(rad);
        var o = new uint[src.Length];
        var n = distance * 2 + 1;
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                float sa = 0, sr = 0, sg = 0, sb = 0;
                // Takes 2*distance+1 samples along the line through the pixel. Positions are
                // rounded to the nearest pixel and clamped to the edges.
                for (var i = -distance; i <= distance; i++)
                {
                    var sx = Math.Clamp((int)Math.Round(x + dx * i), 0, w - 1);
                    var sy = Math.Clamp((int)Math.Round(y + dy * i), 0, h - 1);
                    var u = src[sy * w + sx];
                    var a = (float)(u >> 24);
                    sa += a;
                    // Colour is alpha-weighted and divided by total alpha, while alpha is averaged
                    // over all n samples. With one opaque red-200 sample and two transparent ones,
                    // the result has alpha 85 and red still 200.
                    sr += ((u >> 16) & 0xFF) * a;
                    sg += ((u >> 8) & 0xFF) * a;
                    sb += (u & 0xFF) * a;
                }

                o[y * w + x] = sa <= 0
                    ? 0u
                    : Pack(Clamp(sa / n), Clamp(sr / sa), Clamp(sg / sa), Clamp(sb / sa));
            }
        });
        return o;
    }

    public static uint[] RadialBlur(uint[] src, int w, int h, double amount, bool zoom)
    {
        var cx = w / 2.0;
        var cy = h / 2.0;
        var o = new uint[src.Length];
        const int samples = 24;
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                float sa = 0, sr = 0, sg = 0, sb = 0;
                var dx = x - cx;
                var dy = y - cy;
                var ang = Math.Atan2(dy, dx);
                var rr = Math.Sqrt(dx * dx + dy * dy);
                for (var i = 0; i < samples; i++)
                {
                    // t runs evenly from -0.5 to +0.5 across the 24 samples, scaled by amount/100.
                    var t = (i / (double)(samples - 1) - 0.5) * amount / 100.0;
                    double px, py;
                    if (zoom)
                    {
                        // Zoom scales the offset from the centre by 1 + t/2. At amount 100 the
                        // samples span 0.75 to 1.25 times the distance.
                        px = cx + dx * (1 + t * 0.5);
                        py = cy + dy * (1 + t * 0.5);
                    }
                    else
                    {
                        // Spin keeps the distance and rotates the angle by up to t*0.6 radians,
                        // which is ±0.3 rad at amount 100.
                        var a2 = ang + t * 0.6;
                        px = cx + Math.Cos(a2) * rr;
                        py = cy + Math.Sin(a2) * rr;
                    }

                    // Sample positions are truncated, not rounded, before clamping.
                    var ix = Math.Clamp((int)px, 0, w - 1);
                    var iy = Math.Clamp((int)py, 0, h - 1);
                    var u = src[iy * w + ix];
                    var a = (float)(u >> 24);
                    sa += a;
                    sr += ((u >> 16) & 0xFF) * a;
                    sg += ((u >> 8) & 0xFF) * a;
                    sb += (u & 0xFF) * a;
                }

                o[y * w + x] = sa <= 0
                    ? 0u
                    : Pack(Clamp(sa / samples), Clamp(sr / sa), Clamp(sg / sa), Clamp(sb / sa));
            }
        });
        return o;
    }

    /// <summary>Tilt-shift: blends in a Gaussian-blurred copy with growing distance from a horizontal focus band.</summary>
    public static uint[] TiltShift(uint[] src, int w, int h, double radius, double focusPct, double bandPct)
    {
        var blurred = GaussianBlur(src, w, h, radius);
        var fc = focusPct / 100.0 * h;
        // band is the half-height of the sharp zone in rows, kept at least 1 so the ramp below
        // never divides by zero.
        var band = Math.Max(1, bandPct / 100.0 * h / 2.0);
        var o = new uint[src.Length];
        Parallel.For(0, h, y =>
        {
            // t is 0 inside the band and ramps to 1 over a further 1.5 band widths, then is
            // smoothstepped. With h 1000, focus 50% and band 20%, fc is 500 and band 100. Row 700
            // gives (200-100)/150 = 0.67, which smoothsteps to 0.74 blurred.
            var t = Math.Clamp((Math.Abs(y - fc) - band) / (band * 1.5), 0, 1);
            t = t * t * (3 - 2 * t);
            for (var x = 0; x < w; x++)
            {
                o[y * w + x] = Lerp(src[y * w + x], blurred[y * w + x], (float)t);
            }
        });
        return o;
    }

    // ------------------------------------------------------------ sharpen

    /// <summary>Unsharp mask: where difference from blurred copy exceeds threshold, push the colour around.</summary>
    public static uint[] UnsharpMask(uint[] src, int w, int h, double amountPct, double radius, int threshold)
    {
        var bl = GaussianBlur(src, w, h, radius);
        var amt = amountPct / 100.0;
        var o = new uint[src.Length];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                var u = src[i];
                var b = bl[i];
                var dr = R(u) - R(b);
                var dg = G(u) - G(b);
                var db = B(u) - B(b);
                // Compares the summed channel difference against threshold*3, so threshold acts as
                // an average per-channel difference. At threshold 0 the test never passes and
                // every pixel is sharpened.
                if (Math.Abs(dr) + Math.Abs(dg) + Math.Abs(db) < threshold * 3)
                {
                    o[i] = u;
                    continue;
                }

                // Pushes each channel away from its blurred value, keeping alpha. Red 150 over a
                // blurred 130 at 80% becomes 150 + 20*0.8 = 166.
                o[i] = Pack(A(u),
                    Clamp(R(u) + dr * amt),
                    Clamp(G(u) + dg * amt),
                    Clamp(B(u) + db * amt));
            }
        });
        return o;
    }

    /// <summary>
    /// Radius 1.5 reaches BoxesForGauss as sigma 0.75, which yields radii 0,0,1. Only one 3-tap box
    /// pass actually runs.
    /// </summary>
    public static uint[] Sharpen(uint[] src, int w, int h) => UnsharpMask(src, w, h, 80, 1.5, 0);

    // ------------------------------------------------------------ noise / median / etc

    public static uint[] AddNoise(uint[] src, int w, int h, double amountPct, bool mono, bool gaussian)
    {
        var o = new uint[src.Length];
        // Converts the percentage to channel units: 50% gives offsets up to ±127.5.
        var amt = amountPct / 100.0 * 255;
        var seed = Environment.TickCount;
        Parallel.For(0, h, y =>
        {
            // Each row gets its own Random, since a Random instance is not safe to share across
            // Parallel.For threads. Mixing the row number into the seed gives rows different
            // sequences; unchecked lets the sum wrap.
            var rnd = new Random(unchecked(seed + y * 7919));
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                var u = src[i];
                double One()
                {
                    if (!gaussian)
                    {
                        return rnd.NextDouble() * 2 - 1;
                    }

                    // Three uniforms summed and centred give a bell-shaped value. Dividing by 1.5
                    // keeps it within -1..1.
                    return (rnd.NextDouble() + rnd.NextDouble() + rnd.NextDouble() - 1.5) / 1.5;
                }

                var n = One() * amt;
                // In mono mode all three channels get the same offset, so brightness changes
                // without tint.
                var o2 = mono ? n : One() * amt;
                var o3 = mono ? n : One() * amt;
                o[i] = Pack(A(u), Clamp(R(u) + n), Clamp(G(u) + o2), Clamp(B(u) + o3));
            }
        });
        return o;
    }

    public static uint[] Median(uint[] src, int w, int h, int radius)
    {
        if (radius < 1)
        {
            return (uint[])src.Clone();
        }

        var o = new uint[src.Length];
        Parallel.For(0, h, y =>
        {
            // Each row keeps 256-bin histograms per channel for the current window. They are
            // rebuilt at x = 0 and then updated incrementally.
            var hr = new int[256];
            var hg = new int[256];
            var hb = new int[256];
            var y0 = Math.Max(0, y - radius);
            var y1 = Math.Min(h - 1, y + radius);
            for (var x = 0; x < w; x++)
            {
                if (x == 0)
                {
                    Array.Clear(hr);
                    Array.Clear(hg);
                    Array.Clear(hb);
                    for (var yy = y0; yy <= y1; yy++)
                    {
                        // The first window spans rows y0..y1 and columns 0..radius, clipped to the
                        // image.
                        for (var xx = 0; xx <= Math.Min(w - 1, radius); xx++)
                        {
                            var u = src[yy * w + xx];
                            hr[R(u)]++;
                            hg[G(u)]++;
                            hb[B(u)]++;
                        }
                    }
                }
                else
                {
                    // Moving right drops the column leaving the window and adds the one entering.
                    // Either step is skipped outside the image, so the window shrinks at edges
                    // instead of replicating pixels.
                    var removeX = x - radius - 1;
                    var addX = x + radius;
                    for (var yy = y0; yy <= y1; yy++)
                    {
                        if (removeX >= 0)
                        {
                            var u = src[yy * w + removeX];
                            hr[R(u)]--;
                            hg[G(u)]--;
                            hb[B(u)]--;
                        }

                        if (addX < w)
                        {
                            var u = src[yy * w + addX];
                            hr[R(u)]++;
                            hg[G(u)]++;
                            hb[B(u)]++;
                        }
                    }
                }

                // half is half the pixel count of the clipped window. An interior radius-1 window
                // has 9 pixels, so half is 4 and Med returns the 5th smallest value.
                var half = (y1 - y0 + 1) * (Math.Min(w - 1, x + radius) - Math.Max(0, x - radius) + 1) / 2;
                o[y * w + x] = Pack(A(src[y * w + x]), Med(hr, half), Med(hg, half), Med(hb, half));
            }
        });
        return o;
    }

    /// <summary>
    /// Walks the cumulative counts and returns the first level whose total exceeds half. It falls
    /// back to 255 only when the histogram total is at most half.
    /// </summary>
    private static int Med(int[] hist, int half)
    {
        var acc = 0;
        for (var i = 0; i < 256; i++)
        {
            acc += hist[i];
            if (acc > half)
            {
                return i;
            }
        }

        return 255;
    }

    public static uint[] Emboss(uint[] src, int w, int h, double angleDeg, double strength)
    {
        var rad = angleDeg * Math.PI / 180.0;
        // The direction is rounded to a one-pixel step in one of eight directions. 45° gives cos
        // 0.71 → 1 and -sin → -1, so the step is (1,-1).
        var ox = (int)Math.Round(Math.Cos(rad));
        var oy = (int)Math.Round(-Math.Sin(rad));
        var o = new uint[src.Length];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var a = src[Math.Clamp(y - oy, 0, h - 1) * w + Math.Clamp(x - ox, 0, w - 1)];
                var b = src[Math.Clamp(y + oy, 0, h - 1) * w + Math.Clamp(x + ox, 0, w - 1)];
                // The luma difference between the pixel ahead and the pixel behind, scaled by
                // strength/100, is added to mid-grey 128. Alpha comes from the centre pixel.
                var d = (Luma(b) - Luma(a)) * strength / 100.0;
                var v = Clamp(128 + d);
                o[y * w + x] = Pack(A(src[y * w + x]), v, v, v);
            }
        });
        return o;
    }

    public static uint[] FindEdges(uint[] src, int w, int h, bool invert)
    {
        var o = new uint[src.Length];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                double gx = 0, gy = 0;
                for (var j = -1; j <= 1; j++)
                {
                    for (var i = -1; i <= 1; i++)
                    {
                        var s = src[Math.Clamp(y + j, 0, h - 1) * w + Math.Clamp(x + i, 0, w - 1)];
                        var l = Luma(s);
                        // These weights form the Sobel kernels: the centre row (for gx) or centre
                        // column (for gy) counts double. Neighbours are clamped at the borders.
                        var wx = i * (j == 0 ? 2 : 1);
                        var wy = j * (i == 0 ? 2 : 1);
                        gx += l * wx;
                        gy += l * wy;
                    }
                }

                // The gradient magnitude is clamped to 0..255. invert then turns strong edges dark
                // on a light background.
                var m = Clamp(Math.Sqrt(gx * gx + gy * gy));
                if (invert)
                {
                    m = 255 - m;
                }

                o[y * w + x] = Pack(A(src[y * w + x]), m, m, m);
            }
        });
        return o;
    }

    public static uint[] Pixelate(uint[] src, int w, int h, int cell)
    {
        // Cells are at least 2 pixels wide.
        cell = Math.Max(2, cell);
        var o = new uint[src.Length];
        // Rounding up covers a partial cell row at the bottom. Each parallel iteration owns one
        // band of cell rows, so writes never overlap.
        var rows = (h + cell - 1) / cell;
        Parallel.For(0, rows, by =>
        {
            var y0 = by * cell;
            var y1 = Math.Min(h, y0 + cell);
            for (var x0 = 0; x0 < w; x0 += cell)
            {
                var x1 = Math.Min(w, x0 + cell);
                double sa = 0, sr = 0, sg = 0, sb = 0;
                var n = 0;
                for (var y = y0; y < y1; y++)
                {
                    for (var x = x0; x < x1; x++)
                    {
                        var u = src[y * w + x];
                        var wa = A(u);
                        sa += wa;
                        sr += R(u) * wa;
                        sg += G(u) * wa;
                        sb += B(u) * wa;
                        n++;
                    }
                }

                // Same weighting as MotionBlur: colour is alpha-weighted, and alpha is the mean
                // over all n pixels in the cell. A cell with no alpha becomes zero.
                var p = sa <= 0
                    ? 0u
                    : Pack(Clamp(sa / n), Clamp(sr / sa), Clamp(sg / sa), Clamp(sb / sa));
                for (var y = y0; y < y1; y++)
                {
                    // Fills the cell's span in each row. The last cell in a row may be narrower
                    // than cell.
                    Array.Fill(o, p, y * w + x0, x1 - x0);
                }
            }
        });
        return o;
    }

    public static uint[] Vignette(uint[] src, int w, int h, double amountPct, double sizePct, double softnessPct)
    {
        var o = new uint[src.Length];
        var cx = w / 2.0;
        var cy = h / 2.0;
        var inner = sizePct / 100.0;
        var soft = Math.Max(0.01, softnessPct / 100.0);
        var amt = amountPct / 100.0;
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var dx = (x - cx) / cx;
                var dy = (y - cy) / cy;
                // The normalised offsets run -1..1. Dividing by sqrt 2 makes corners 1, and the
                // 1.25 factor pushes corners to 1.25; an edge midpoint lands at about 0.88.
                var d = Math.Sqrt(dx * dx + dy * dy) / Math.Sqrt(2) * 1.25;
                // t is 0 inside the inner radius and ramps over softness to 1, then is
                // smoothstepped. Softness is floored at 0.01 to avoid dividing by zero.
                var t = Math.Clamp((d - inner) / soft, 0, 1);
                t = t * t * (3 - 2 * t);
                var k = 1 - amt * t;
                var u = src[y * w + x];
                // A positive amount darkens by k, so at 50% and t = 1 the channels halve. A
                // negative amount blends toward white by -amount*t instead.
                if (amt >= 0)
                {
                    o[y * w + x] = Pack(A(u),
                        Clamp(R(u) * k), Clamp(G(u) * k), Clamp(B(u) * k));
                }
                else
                {
                    var w2 = -amt * t;
                    o[y * w + x] = Pack(A(u),
                        Clamp(R(u) + (255 - R(u)) * w2),
                        Clamp(G(u) + (255 - G(u)) * w2),
                        Clamp(B(u) + (255 - B(u)) * w2));
                }
            }
        });
        return o;
    }

    /// <summary>Oil Paint: each pixel takes the mean colour of whichever of its four quadrant
    /// neighbourhoods has the lowest luminance variance.</summary>
    public static uint[] OilPaint(uint[] src, int w, int h, int radius)
    {
        // The radius is held to 1..12.
        radius = Math.Clamp(radius, 1, 12);
        var W1 = w + 1;
        // Summed-area tables for luma, luma squared and the three channels, with an extra zero top
        // row and left column. Sum can then read x0 = 0 or y0 = 0 without special cases.
        var sl = new double[W1 * (h + 1)];
        var sl2 = new double[W1 * (h + 1)];
        var sr = new double[W1 * (h + 1)];
        var sg = new double[W1 * (h + 1)];
        var sb = new double[W1 * (h + 1)];
        for (var y = 0; y < h; y++)
        {
            double rl = 0, rl2 = 0, rr = 0, rg = 0, rb = 0;
            for (var x = 0; x < w; x++)
            {
                var u = src[y * w + x];
                var l = Luma(u);
                rl += l;
                rl2 += l * l;
                rr += R(u);
                rg += G(u);
                rb += B(u);
                // Each entry adds this row's running sum to the entry above. It ends up holding
                // the total over all pixels above and left of it, inclusive.
                var di = (y + 1) * W1 + (x + 1);
                var ui = y * W1 + (x + 1);
                sl[di] = sl[ui] + rl;
                sl2[di] = sl2[ui] + rl2;
                sr[di] = sr[ui] + rr;
                sg[di] = sg[ui] + rg;
                sb[di] = sb[ui] + rb;
            }
        }

        var o = new uint[src.Length];

        // Returns the total over columns x0..x1-1 and rows y0..y1-1 using four table reads,
        // whatever the area size.
        double Sum(double[] s, int x0, int y0, int x1, int y1) =>
            s[y1 * W1 + x1] - s[y0 * W1 + x1] - s[y1 * W1 + x0] + s[y0 * W1 + x0];

        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var best = double.MaxValue;
                var bx0 = 0;
                var by0 = 0;
                var bx1 = 1;
                var by1 = 1;
                // Checks four (radius+1)-square quadrants that all contain the centre pixel. q 0
                // and 1 lie above it, 2 and 3 below, and even q values lie to its left.
                for (var q = 0; q < 4; q++)
                {
                    var lx0 = q % 2 == 0 ? x - radius : x;
                    var lx1 = q % 2 == 0 ? x + 1 : x + radius + 1;
                    var ly0 = q < 2 ? y - radius : y;
                    var ly1 = q < 2 ? y + 1 : y + radius + 1;
                    // Quadrants are clipped to the image, so those at borders hold fewer pixels.
                    lx0 = Math.Max(0, lx0);
                    ly0 = Math.Max(0, ly0);
                    lx1 = Math.Min(w, lx1);
                    ly1 = Math.Min(h, ly1);
                    var n = (lx1 - lx0) * (ly1 - ly0);
                    if (n <= 0)
                    {
                        continue;
                    }

                    var mean = Sum(sl, lx0, ly0, lx1, ly1) / n;
                    // Variance is the mean of squares minus the squared mean. The flattest
                    // quadrant wins, and ties keep the first.
                    var varL = Sum(sl2, lx0, ly0, lx1, ly1) / n - mean * mean;
                    if (varL < best)
                    {
                        best = varL;
                        bx0 = lx0;
                        by0 = ly0;
                        bx1 = lx1;
                        by1 = ly1;
                    }
                }

                // Output is the mean RGB of the winning quadrant; alpha is kept from the source
                // pixel.
                var n2 = (bx1 - bx0) * (by1 - by0);
                o[y * w + x] = Pack(
                    A(src[y * w + x]),
                    Clamp(Sum(sr, bx0, by0, bx1, by1) / n2),
                    Clamp(Sum(sg, bx0, by0, bx1, by1) / n2),
                    Clamp(Sum(sb, bx0, by0, bx1, by1) / n2));
            }
        });
        return o;
    }

    public static uint[] Glow(uint[] src, int w, int h, double radius, double strengthPct)
    {
        var bl = GaussianBlur(src, w, h, radius);
        var k = strengthPct / 100.0;
        var o = new uint[src.Length];
        Parallel.For(0, src.Length / 4096 + 1, chunk =>
        {
            var lo = chunk * 4096;
            for (var hi = Math.Min(src.Length, lo + 4096); lo < hi; lo++)
            {
                var u = src[lo];
                var b = bl[lo];
                // A screen-style lighten: each channel moves toward 255 by the blurred value's
                // fraction times strength. With x 100, blurred 200 and strength 100%, the result
                // is 100 + 155*0.78 ≈ 222.
                int Scr(int x, int y) => Clamp(x + (255 - x) * (y / 255.0) * k);
                o[lo] = Pack(A(u), Scr(R(u), R(b)), Scr(G(u), G(b)), Scr(B(u), B(b)));
            }
        });
        return o;
    }

    // ------------------------------------------------------------ geometric (full-layer, no selection)

    /// <summary>Bilinear sampling of a raw (non-premultiplied) bitmap with transparent outside bounds;
    /// outside-bounds reads return zero so shapes don't fade to black at the borders.</summary>
    public static uint SampleBilinear(uint[] src, int w, int h, double x, double y)
    {
        uint P(int xx, int yy) => xx >= 0 && yy >= 0 && xx < w && yy < h ? src[yy * w + xx] : 0;
        // The half-pixel shift puts pixel centres at integer + 0.5, so x = 2.5 reads exactly pixel
        // 2.
        x -= 0.5;
        y -= 0.5;
        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var fx = (float)(x - x0);
        var fy = (float)(y - y0);
        var p00 = P(x0, y0);
        var p10 = P(x0 + 1, y0);
        var p01 = P(x0, y0 + 1);
        var p11 = P(x0 + 1, y0 + 1);
        // When all four neighbours are equal, including all outside the image, the value is
        // returned unchanged and the weighting is skipped.
        if (p00 == p10 && p10 == p01 && p01 == p11)
        {
            return p00;
        }

        var w00 = (1 - fx) * (1 - fy);
        var w10 = fx * (1 - fy);
        var w01 = (1 - fx) * fy;
        var w11 = fx * fy;
        // Weights are scaled by each neighbour's alpha, so transparent neighbours lower alpha but
        // not colour. Halfway between opaque red and transparent gives alpha 127.5 with red still
        // full.
        var a00 = A(p00) * w00;
        var a10 = A(p10) * w10;
        var a01 = A(p01) * w01;
        var a11 = A(p11) * w11;
        var a = a00 + a10 + a01 + a11;
        if (a < 0.5f)
        {
            return 0;
        }

        var r = (R(p00) * a00 + R(p10) * a10 + R(p01) * a01 + R(p11) * a11) / a;
        var g = (G(p00) * a00 + G(p10) * a10 + G(p01) * a01 + G(p11) * a11) / a;
        var b = (B(p00) * a00 + B(p10) * a10 + B(p01) * a01 + B(p11) * a11) / a;
        return Pack(Clamp(a), Clamp(r), Clamp(g), Clamp(b));
    }

    /// <summary>Sample with edge clamping (keeps colour near borders).</summary>
    public static uint SampleClamped(uint[] src, int w, int h, double x, double y) =>
        SampleBilinear(src, w, h, Math.Clamp(x, 0.5, w - 0.5), Math.Clamp(y, 0.5, h - 0.5));

    public static uint[] Twirl(uint[] src, int w, int h, double angleDeg)
    {
        var cx = w / 2.0;
        var cy = h / 2.0;
        // The effect radius is half the smaller dimension; pixels at or beyond it are copied
        // unchanged.
        var R = Math.Min(cx, cy);
        var ang = angleDeg * Math.PI / 180.0;
        var o = new uint[src.Length];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                // The +0.5 measures from pixel centres, matching the sampling convention.
                var dx = x + 0.5 - cx;
                var dy = y + 0.5 - cy;
                var r = Math.Sqrt(dx * dx + dy * dy);
                if (r >= R)
                {
                    o[y * w + x] = src[y * w + x];
                    continue;
                }

                var t = 1 - r / R;
                // Rotation scales with t squared: full angle at the centre and zero at the rim, so
                // the rim meets the untouched area smoothly. At r = R/2 the twist is a quarter of
                // the angle.
                var a = Math.Atan2(dy, dx) + ang * t * t;
                o[y * w + x] = SampleClamped(src, w, h, cx + Math.Cos(a) * r, cy + Math.Sin(a) * r);
            }
        });
        return o;
    }

    public static uint[] Bulge(uint[] src, int w, int h, double amountPct)
    {
        var cx = w / 2.0;
        var cy = h / 2.0;
        var R = Math.Min(cx, cy);
        var k = amountPct / 100.0;
        var o = new uint[src.Length];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var dx = x + 0.5 - cx;
                var dy = y + 0.5 - cy;
                var r = Math.Sqrt(dx * dx + dy * dy);
                // The centre pixel is copied as well, since f = 0 there would make g/f divide by
                // zero.
                if (r >= R || r < 1e-6)
                {
                    o[y * w + x] = src[y * w + x];
                    continue;
                }

                var f = r / R;
                // A positive amount gives an exponent above 1, which samples closer to the centre
                // and magnifies it. Amount 100 at f = 0.5 gives g = 0.25, halving the sample
                // distance. A negative amount gives an exponent below 1 and pinches instead.
                var g = k >= 0 ? Math.Pow(f, 1 + k) : Math.Pow(f, 1 / (1 - k));
                var sf = g / f;
                o[y * w + x] = SampleClamped(src, w, h, cx + dx * sf, cy + dy * sf);
            }
        });
        return o;
    }

    public static uint[] Wave(uint[] src, int w, int h, double amplitude, double wavelength)
    {
        // The wavelength is held at 2 or more.
        wavelength = Math.Max(2, wavelength);
        var o = new uint[src.Length];
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                // The horizontal shift follows the row and the vertical shift follows the column,
                // both in pixels of amplitude.
                var sx = x + 0.5 + amplitude * Math.Sin(2 * Math.PI * y / wavelength);
                var sy = y + 0.5 + amplitude * Math.Sin(2 * Math.PI * x / wavelength);
                o[y * w + x] = SampleClamped(src, w, h, sx, sy);
            }
        });
        return o;
    }

    // ------------------------------------------------------------ render

    /// <summary>Cloud generator: smoothly interpolated noise octaves between two colours.</summary>
    public static uint[] Clouds(int w, int h, System.Windows.Media.Color fg, System.Windows.Media.Color bg,
        double scale, int seed)
    {
        // A fixed seed reproduces the same clouds.
        var rnd = new Random(seed);
        // A 256-by-256 grid of random values. Indices wrap with & (G-1), so the noise repeats
        // every 256 grid units.
        const int G = 256;
        var grid = new float[G * G];
        for (var i = 0; i < grid.Length; i++)
        {
            grid[i] = (float)rnd.NextDouble();
        }

        float Noise(double x, double y)
        {
            var xi = (int)Math.Floor(x);
            var yi = (int)Math.Floor(y);
            var tx = x - xi;
            var ty = y - yi;
            // smoothstep
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            double V(int a, int b) => grid[(b & (G - 1)) * G + (a & (G - 1))];
            // Interpolates the grid values bilinearly at the smoothstepped fractions, giving a
            // value in 0..1.
            var top = V(xi, yi) + (V(xi + 1, yi) - V(xi, yi)) * tx;
            var bottom = V(xi, yi + 1) + (V(xi + 1, yi + 1) - V(xi, yi + 1)) * tx;
            return (float)(top + (bottom - top) * ty);
        }

        var o = new uint[w * h];
        // The scale is floored at 4, so one grid cell spans at least 4 pixels.
        var baseF = 1.0 / Math.Max(4, scale);
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                double v = 0, amp = 0.5, f = baseF, sum = 0;
                // Six octaves, each at double the frequency and half the amplitude. The amplitudes
                // total 0.984375, and dividing by that keeps n in 0..1.
                for (var i = 0; i < 6; i++)
                {
                    v += Noise(x * f, y * f) * amp;
                    sum += amp;
                    amp *= 0.5;
                    f *= 2;
                }

                var n = v / sum;
                // The output is opaque, interpolating from the background colour at n = 0 to the
                // foreground at n = 1.
                o[y * w + x] = Pack(255,
                    Clamp(bg.R + (fg.R - bg.R) * n),
                    Clamp(bg.G + (fg.G - bg.G) * n),
                    Clamp(bg.B + (fg.B - bg.B) * n));
            }
        });
        return o;
    }

    /// <summary>Applies a blended result through a per-pixel mask (0..255): output = lerp(orig, result, m).</summary>
    public static uint[] Masked(uint[] original, uint[] result, byte[] mask)
    {
        // A null mask returns the result array itself, not a copy.
        if (mask == null)
        {
            return result;
        }

        var o = new uint[original.Length];
        Parallel.For(0, original.Length / 4096 + 1, chunk =>
        {
            var lo = chunk * 4096;
            for (var hi = Math.Min(original.Length, lo + 4096); lo < hi; lo++)
            {
                var m = mask[lo];
                // Mask indices line up with pixel indices, so the mask must be at least as long as
                // original. Values 255 and 0 pick one side directly; anything else goes through
                // Lerp.
                o[lo] = m == 255 ? result[lo] : m == 0 ? original[lo] : Lerp(original[lo], result[lo], m / 255f);
            }
        });
        return o;
    }
}
