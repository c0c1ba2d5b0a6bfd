/*
 * Geometric operations on row-major arrays of packed 32-bit pixels; the pixel operations each
 * return a new array. Flips, rotations, crops and canvas changes move pixels one for one, in
 * parallel loops whose iterations write separate output cells. Resize uses area averaging for
 * shrinking and bicubic sampling for growing, and goes through both when one axis shrinks while
 * the other grows. Affine maps each destination pixel centre back through the inverse matrix,
 * hands whole-pixel moves to Canvas, and pre-shrinks strongly reduced sources with AreaDown.
 * OpaqueBounds finds the box of pixels whose top byte is non-zero.
 */
using System.Windows;
using System.Windows.Media;

namespace IxtaTor.Core;

/// <summary>Global image transforms over BGRA32 buffers.</summary>
public static class Transforms
{
    public static uint[] FlipH(uint[] src, int w, int h)
    {
        var o = new uint[src.Length];
        Parallel.For(0, h, y => { int s = y * w; for (int x = 0; x < w; x++) o[s + x] = src[s + (w - 1 - x)]; });
        return o;
    }

    public static uint[] FlipV(uint[] src, int w, int h)
    {
        var o = new uint[src.Length];
        // Output row y takes source row h-1-y whole.
        Parallel.For(0, h, y => Array.Copy(src, (h - 1 - y) * w, o, y * w, w));
        return o; // (copies full rows; no width swap)
    }

    public static uint[] Rotate90(uint[] src, int w, int h) // clockwise → new w=h,h=w
    {
        var o = new uint[src.Length];
        // The result is h wide and w tall, and source (x, y) lands in row x, column h-1-y. With w
        // = 3 and h = 2, the top-left pixel ends at the top-right of the 2-wide result.
        Parallel.For(0, h, y => { for (int x = 0; x < w; x++) o[x * h + (h - 1 - y)] = src[y * w + x]; });
        return o;
    }

    public static uint[] Rotate270(uint[] src, int w, int h) // counter-clockwise
    {
        var o = new uint[src.Length];
        // The result is also h wide and w tall, with source (x, y) landing in row w-1-x, column y.
        Parallel.For(0, h, y => { for (int x = 0; x < w; x++) o[(w - 1 - x) * h + y] = src[y * w + x]; });
        return o;
    }

    public static uint[] Rotate180(uint[] src, int w, int h)
    {
        var o = new uint[src.Length];
        int n = src.Length;
        // Reversing the whole array reverses both axes at once.
        Parallel.For(0, n, i => o[i] = src[n - 1 - i]);
        return o;
    }

    public static uint[] Crop(uint[] src, int w, int h, Int32Rect r)
    {
        var o = new uint[r.Width * r.Height];
        Parallel.For(0, r.Height, y =>
        {
            int sy = r.Y + y;
            // The unsigned casts reject negative coordinates as well, and parts of r outside the
            // source stay 0.
            if ((uint)sy >= (uint)h) return;
            for (int x = 0; x < r.Width; x++)
            {
                int sx = r.X + x;
                if ((uint)sx < (uint)w) o[y * r.Width + x] = src[sy * w + sx];
            }
        });
        return o;
    }

    /// <summary>Pad/crop with fill offset (ox,oy = where source lands in new canvas).</summary>
    public static uint[] Canvas(uint[] src, int w, int h, int nw, int nh, int ox, int oy, uint fill = 0)
    {
        var o = new uint[nw * nh];
        // A zero fill needs no pass because new arrays start zeroed. Offsets may be negative, and
        // source pixels landing outside the new size are dropped.
        if (fill != 0) Array.Fill(o, fill);
        Parallel.For(0, h, y =>
        {
            int dy = y + oy; if ((uint)dy >= (uint)nh) return;
            for (int x = 0; x < w; x++)
            {
                int dx = x + ox; if ((uint)dx < (uint)nw) o[dy * nw + dx] = src[y * w + x];
            }
        });
        return o;
    }

    // ---- resampling ----

    public static uint[] Resize(uint[] src, int w, int h, int nw, int nh)
    {
        // Clones so a separate array comes back even when the size is unchanged.
        if (nw == w && nh == h) return (uint[])src.Clone();
        if (nw <= w && nh <= h) return AreaDown(src, w, h, nw, nh);
        if (nw >= w && nh >= h) return Bicubic(src, w, h, nw, nh);
        // mixed: area-down to intermediate then up
        var mid = AreaDown(src, w, h, Math.Min(w, nw), Math.Min(h, nh));
        return Bicubic(mid, Math.Min(w, nw), Math.Min(h, nh), nw, nh);
    }

    private static uint[] AreaDown(uint[] src, int w, int h, int nw, int nh)
    {
        var o = new uint[nw * nh];
        // Each target pixel covers an sx by sy box of source, and partly covered source pixels
        // count by their overlap. With sx = 1.5, target 0 takes source 0 at weight 1 and source 1
        // at 0.5.
        double sx = (double)w / nw, sy = (double)h / nh;
        Parallel.For(0, nh, ty =>
        {
            double y0 = ty * sy, y1 = y0 + sy;
            for (int tx = 0; tx < nw; tx++)
            {
                double x0 = tx * sx, x1 = x0 + sx;
                double ra = 0, rr = 0, rg = 0, rb = 0, rw = 0;
                for (int yy = (int)y0; yy < Math.Min(h, (int)Math.Ceiling(y1)); yy++)
                {
                    double wy = Math.Min(yy + 1, y1) - Math.Max(yy, y0);
                    if (wy <= 0) continue;
                    for (int xx = (int)x0; xx < Math.Min(w, (int)Math.Ceiling(x1)); xx++)
                    {
                        double wx = Math.Min(xx + 1, x1) - Math.Max(xx, x0);
                        if (wx <= 0) continue;
                        double ww = wx * wy;
                        uint p = src[yy * w + xx];
                        double pa = Px.A(p) * ww;
                        // Px.R, Px.G and Px.B are weighted by Px.A times coverage and later
                        // divided by that total, so pixels whose Px.A is zero add nothing to the
                        // colour. Px.A itself is averaged by coverage alone.
                        ra += pa; rr += Px.R(p) * pa; rg += Px.G(p) * pa; rb += Px.B(p) * pa; rw += ww;
                    }
                }
                // A pixel whose Px.A-weighted sum is zero is written as 0.
                o[ty * nw + tx] = ra <= 0 ? 0 : Px.Pack(Px.Clamp(ra / rw), Px.Clamp(rr / ra), Px.Clamp(rg / ra), Px.Clamp(rb / ra));
            }
        });
        return o;
    }

    static double Cubic(double x)
    {
        x = Math.Abs(x);
        // This is the Keys cubic with a = -0.5 (Catmull-Rom): 1 at distance 0, 0 at whole-number
        // distances, negative between 1 and 2, and zero from 2 on.
        if (x <= 1) return 1.5 * x * x * x - 2.5 * x * x + 1;
        if (x < 2) return -0.5 * x * x * x + 2.5 * x * x - 4 * x + 2;
        return 0;
    }

    private static uint[] Bicubic(uint[] src, int w, int h, int nw, int nh)
    {
        var o = new uint[nw * nh];
        double sx = (double)w / nw, sy = (double)h / nh;
        Parallel.For(0, nh, ty =>
        {
            // Pixel centres are aligned. When doubling (sy = 0.5), row 0 maps to -0.25, so y0 = -1
            // and taps -2..1 are clamped to the edge row.
            double fy = (ty + 0.5) * sy - 0.5;
            int y0 = (int)Math.Floor(fy);
            Span<double> wy = stackalloc double[4], wx = stackalloc double[4];
            for (int j = 0; j < 4; j++) wy[j] = Cubic(fy - (y0 - 1 + j));
            for (int tx = 0; tx < nw; tx++)
            {
                double fx = (tx + 0.5) * sx - 0.5;
                int x0 = (int)Math.Floor(fx);
                for (int i = 0; i < 4; i++) wx[i] = Cubic(fx - (x0 - 1 + i));
                double a = 0, r = 0, g = 0, b = 0, ws = 0;
                for (int j = 0; j < 4; j++)
                {
                    int yy = Math.Clamp(y0 - 1 + j, 0, h - 1);
                    for (int i = 0; i < 4; i++)
                    {
                        int xx = Math.Clamp(x0 - 1 + i, 0, w - 1);
                        double wgt = wx[i] * wy[j];
                        uint p = src[yy * w + xx];
                        double pa = Px.A(p) * wgt;
                        // Weights may be negative, and ws normalises them. The result is written
                        // as 0 unless the weighted Px.A sum exceeds 0.5.
                        a += pa; r += Px.R(p) * pa; g += Px.G(p) * pa; b += Px.B(p) * pa; ws += wgt;
                    }
                }
                o[ty * nw + tx] = a > 0.5 ? Px.Pack(Px.Clamp(a / ws), Px.Clamp(r / a), Px.Clamp(g / a), Px.Clamp(b / a)) : 0u;
            }
        });
        return o;
    }

    /// <summary>Affine with source→dest matrix; bilinear, with an area pre-filter when
    /// the overall scale drops below one half (a 2×2 kernel would miss most source pixels).</summary>
    public static uint[] Affine(uint[] src, int w, int h, Matrix m, int dstW, int dstH)
    {
        var o = new uint[dstW * dstH];
        // A singular matrix yields an all-zero result.
        if (!m.HasInverse) return o;

        // Exact integer translation (the common nudge/reposition case) is a pixel shift;
        // no resampler needed and it stays bit-exact.
        if (m.M11 == 1 && m.M22 == 1 && m.M12 == 0 && m.M21 == 0 &&
            m.OffsetX == Math.Round(m.OffsetX) && m.OffsetY == Math.Round(m.OffsetY))
            return Canvas(src, w, h, dstW, dstH, (int)m.OffsetX, (int)m.OffsetY, 0);

        var inv = m;
        inv.Invert();
        // bounds of mapped source into dest
        var corners = new[] { new Point(0, 0), new Point(w, 0), new Point(0, h), new Point(w, h) }.Select(m.Transform).ToArray();
        // Only the destination box covered by the transformed source corners, clipped to
        // dstW×dstH, is visited.
        int x0 = Math.Max(0, (int)Math.Floor(corners.Min(p => p.X)));
        int x1 = Math.Min(dstW, (int)Math.Ceiling(corners.Max(p => p.X)));
        int y0 = Math.Max(0, (int)Math.Floor(corners.Min(p => p.Y)));
        int y1 = Math.Min(dstH, (int)Math.Ceiling(corners.Max(p => p.Y)));
        if (x1 <= x0 || y1 <= y0) return o;

        // Strong downscale: pre-average with a true area filter and resample that.
        // The square root of the determinant is the linear scale.
        double scale = Math.Sqrt(Math.Abs(m.M11 * m.M22 - m.M12 * m.M21));
        // With scale 0.2 on a 1000-wide source, the pre-filter averages down to 300 wide. The
        // recursive matrix then has a scale of about 0.67, so that call samples directly.
        int pw = Math.Max(1, (int)(w * scale * 1.5)), ph = Math.Max(1, (int)(h * scale * 1.5));
        // Only while the pre-filter still shrinks the image: at 1×1 it cannot, and resampling
        // that would recurse for ever.
        if (scale < 0.5 && (pw < w || ph < h))
        {
            var pre = AreaDown(src, w, h, pw, ph);
            // back stretches pre-filter coordinates to the original size, and Append makes it act
            // before m.
            var back = new Matrix(w / (double)pw, 0, 0, h / (double)ph, 0, 0);
            back.Append(m);
            return Affine(pre, pw, ph, back, dstW, dstH);
        }

        Parallel.For(y0, y1, y =>
        {
            for (int x = x0; x < x1; x++)
            {
                var s = inv.Transform(new Point(x + 0.5, y + 0.5));
                // Centres that map more than a pixel outside the source are left 0.
                if (s.X < -1 || s.Y < -1 || s.X > w + 1 || s.Y > h + 1) continue;
                o[y * dstW + x] = Filters.SampleBilinear(src, w, h, s.X, s.Y);
            }
        });
        return o;
    }

    /// <summary>Bounds of non-transparent pixels (for trim).</summary>
    public static Int32Rect OpaqueBounds(uint[] px, int w, int h)
    {
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if ((px[y * w + x] >> 24) != 0)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    // Rows are scanned top-down, so the latest row with a hit is the bottom.
                    maxY = y;
                }
        // Width and height include both edges, and when nothing is hit the result is
        // Int32Rect.Empty.
        return maxX < 0 ? Int32Rect.Empty : new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }
}
