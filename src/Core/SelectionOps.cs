/*
 * Selections are document-sized byte masks, 0–255, where 255 is selected; "no selection" is null
 * and never an empty mask. These builders make masks from shapes and colours, combine them by the
 * four selection modes, and modify them: Grow dilates (a positive radius) or erodes (negative)
 * with a disc, Feather softens with the Gaussian used by the blurs, Smooth rounds off jagged
 * edges. Outline gives the geometry drawn as marching ants.
 */
using System.Windows;
using System.Windows.Media;

namespace IxtaTor.Core;

public static class SelectionOps
{
    public static bool IsEmpty(byte[] m) => m.AsSpan().IndexOfAnyExcept((byte)0) < 0;

    /// <summary>Tight rectangle around the nonzero pixels; Empty when there are none.</summary>
    public static Int32Rect Bounds(byte[] m, int w, int h)
    {
        int x0 = w, y0 = h, x1 = -1, y1 = -1;
        for (int y = 0; y < h; y++)
        {
            var row = m.AsSpan(y * w, w);
            int first = row.IndexOfAnyExcept((byte)0);
            if (first < 0) continue;
            int last = row.LastIndexOfAnyExcept((byte)0);
            if (y < y0) y0 = y;
            y1 = y;
            x0 = Math.Min(x0, first); x1 = Math.Max(x1, last);
        }
        return x1 < 0 ? Int32Rect.Empty : new Int32Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
    }

    /// <summary>The edges between selected (128 or more) and unselected pixels, as line segments.</summary>
    public static Geometry? Outline(byte[] m, int w, int h)
    {
        bool In(int x, int y) => (uint)x < w && (uint)y < h && m[y * w + x] >= 128;
        var g = new StreamGeometry();
        bool any = false;
        using (var c = g.Open())
        {
            void Seg(double ax, double ay, double bx, double by)
            {
                c.BeginFigure(new Point(ax, ay), false, false);
                c.LineTo(new Point(bx, by), true, false);
                any = true;
            }
            // Runs of horizontal edges above each row, then of vertical edges left of each column,
            // each merged into one segment.
            for (int y = 0; y <= h; y++)
                for (int x = 0; x < w;)
                {
                    if (In(x, y - 1) == In(x, y)) { x++; continue; }
                    int s = x; bool above = In(x, y - 1);
                    while (x < w && In(x, y - 1) != In(x, y) && In(x, y - 1) == above) x++;
                    Seg(s, y, x, y);
                }
            for (int x = 0; x <= w; x++)
                for (int y = 0; y < h;)
                {
                    if (In(x - 1, y) == In(x, y)) { y++; continue; }
                    int s = y; bool left = In(x - 1, y);
                    while (y < h && In(x - 1, y) != In(x, y) && In(x - 1, y) == left) y++;
                    Seg(x, s, x, y);
                }
        }
        if (!any) return null;
        g.Freeze();
        return g;
    }

    public static byte[] Rect(int w, int h, Int32Rect r)
    {
        var m = new byte[w * h];
        r = RectUtil.Clip(r, w, h);
        if (RectUtil.IsEmptyRect(r)) return m;
        for (int y = r.Y; y < r.Y + r.Height; y++) m.AsSpan(y * w + r.X, r.Width).Fill(255);
        return m;
    }

    /// <summary>Pixels whose centres lie inside the ellipse inscribed in r.</summary>
    public static byte[] Ellipse(int w, int h, Int32Rect r)
    {
        var m = new byte[w * h];
        double rx = r.Width / 2.0, ry = r.Height / 2.0, cx = r.X + rx, cy = r.Y + ry;
        if (rx <= 0 || ry <= 0) return m;
        var c = RectUtil.Clip(r, w, h);
        for (int y = c.Y; y < c.Y + c.Height; y++)
            for (int x = c.X; x < c.X + c.Width; x++)
            {
                double dx = (x + 0.5 - cx) / rx, dy = (y + 0.5 - cy) / ry;
                if (dx * dx + dy * dy <= 1) m[y * w + x] = 255;
            }
        return m;
    }

    /// <summary>Even-odd fill of the closed polygon, sampled at pixel centres.</summary>
    public static byte[] Polygon(int w, int h, IList<Point> pts)
    {
        var m = new byte[w * h];
        if (pts.Count < 3) return m;
        var xs = new List<double>();
        for (int y = 0; y < h; y++)
        {
            double sy = y + 0.5;
            xs.Clear();
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                Point a = pts[i], b = pts[j];
                if ((a.Y <= sy) != (b.Y <= sy)) xs.Add(a.X + (sy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            xs.Sort();
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                int x0 = Math.Max(0, (int)Math.Ceiling(xs[k] - 0.5)), x1 = Math.Min(w - 1, (int)Math.Floor(xs[k + 1] - 0.5));
                if (x1 >= x0) m.AsSpan(y * w + x0, x1 - x0 + 1).Fill(255);
            }
        }
        return m;
    }

    /// <summary>The existing selection a (null = none) with the new one b, by mode.</summary>
    public static byte[] Combine(byte[]? a, byte[] b, SelectMode mode)
    {
        if (mode == SelectMode.New) return b;
        if (a == null) return mode == SelectMode.Add ? b : new byte[b.Length];
        var o = new byte[b.Length];
        for (int i = 0; i < o.Length; i++)
            o[i] = mode switch
            {
                SelectMode.Add => Math.Max(a[i], b[i]),
                SelectMode.Subtract => (byte)(a[i] * (255 - b[i]) / 255),
                _ => Math.Min(a[i], b[i]),
            };
        return o;
    }

    /// <summary>
    /// Pixels whose channels (alpha included) all lie within tolerance of the clicked pixel's:
    /// the 4-connected region around it when contiguous, else every such pixel.
    /// </summary>
    public static byte[] MagicWand(uint[] px, int w, int h, int x, int y, int tolerance, bool contiguous)
    {
        var m = new byte[w * h];
        if ((uint)x >= w || (uint)y >= h) return m;
        uint seed = px[y * w + x];
        bool Near(uint p) => Math.Abs(Px.A(p) - Px.A(seed)) <= tolerance && Math.Abs(Px.R(p) - Px.R(seed)) <= tolerance
            && Math.Abs(Px.G(p) - Px.G(seed)) <= tolerance && Math.Abs(Px.B(p) - Px.B(seed)) <= tolerance;
        if (!contiguous)
        {
            Parallel.For(0, m.Length, i => { if (Near(px[i])) m[i] = 255; });
            return m;
        }
        var stack = new Stack<int>();
        stack.Push(y * w + x); m[y * w + x] = 255;
        while (stack.Count > 0)
        {
            int i = stack.Pop(), cx = i % w;
            void Visit(int j) { if (m[j] == 0 && Near(px[j])) { m[j] = 255; stack.Push(j); } }
            if (cx > 0) Visit(i - 1);
            if (cx < w - 1) Visit(i + 1);
            if (i >= w) Visit(i - w);
            if (i < m.Length - w) Visit(i + w);
        }
        return m;
    }

    public static byte[] Invert(byte[] m, int w, int h)
    {
        var o = new byte[m.Length];
        for (int i = 0; i < o.Length; i++) o[i] = (byte)(255 - m[i]);
        return o;
    }

    /// <summary>
    /// r &gt; 0 takes each pixel's maximum over a disc of radius r (dilation); r &lt; 0 the minimum
    /// (erosion), where outside the canvas counts as unselected. Null when shrinking leaves nothing.
    /// </summary>
    public static byte[]? Grow(byte[] m, int w, int h, int r)
    {
        if (r == 0) return (byte[])m.Clone();
        bool grow = r > 0; int rad = Math.Abs(r);
        // Each row of the disc is a horizontal run of half-width chord[dy]; taking the run's
        // extreme from every row dy away gives the disc's extreme.
        var chord = new int[rad + 1];
        for (int dy = 0; dy <= rad; dy++) chord[dy] = (int)Math.Floor(Math.Sqrt(rad * rad - dy * dy));
        var o = new byte[m.Length];
        Parallel.For(0, h, y =>
        {
            var acc = new byte[w];
            Array.Fill(acc, grow ? (byte)0 : (byte)255);
            int n = w + 2 * rad;
            byte[] pad = new byte[n], pre = new byte[n], suf = new byte[n];
            byte Pick(byte a, byte b) => grow ? Math.Max(a, b) : Math.Min(a, b);
            for (int dy = -rad; dy <= rad; dy++)
            {
                int sy = y + dy, hw = chord[Math.Abs(dy)], k = 2 * hw + 1;
                if ((uint)sy >= h) { if (!grow) Array.Clear(acc); continue; }
                // The row padded with unselected pixels, then the running extreme from each block
                // start (pre) and to each block end (suf), blocks k wide: any k-wide window spans at
                // most two blocks, so its extreme is suf at its start against pre at its end.
                Array.Clear(pad);
                Array.Copy(m, sy * w, pad, rad, w);
                for (int j = 0; j < n; j++) pre[j] = j % k == 0 ? pad[j] : Pick(pre[j - 1], pad[j]);
                for (int j = n - 1; j >= 0; j--) suf[j] = j == n - 1 || (j + 1) % k == 0 ? pad[j] : Pick(suf[j + 1], pad[j]);
                for (int x = 0, s0 = rad - hw; x < w; x++) acc[x] = Pick(acc[x], Pick(suf[s0 + x], pre[s0 + x + k - 1]));
            }
            acc.CopyTo(o, y * w);
        });
        return !grow && IsEmpty(o) ? null : o;
    }

    /// <summary>Soft edges: the selection blurred by the Gaussian of the given radius.</summary>
    public static byte[] Feather(byte[] m, int w, int h, double r)
    {
        var f = new float[m.Length];
        for (int i = 0; i < f.Length; i++) f[i] = m[i];
        Filters.GaussPlane(f, w, h, r);
        var o = new byte[m.Length];
        for (int i = 0; i < o.Length; i++) o[i] = (byte)Px.Clamp(f[i]);
        return o;
    }

    /// <summary>Rounds off jagged corners and specks: the mask averaged over radius r, cut at half.</summary>
    public static byte[] Smooth(byte[] m, int w, int h, int r)
    {
        var f = new float[m.Length];
        for (int i = 0; i < f.Length; i++) f[i] = m[i];
        Filters.BoxBlurFloat(f, w, h, r);
        var o = new byte[m.Length];
        for (int i = 0; i < o.Length; i++) o[i] = f[i] >= 127.5f ? (byte)255 : (byte)0;
        return o;
    }
}
