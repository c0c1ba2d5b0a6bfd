/*
 * Content-aware fill: the pixels of a region are synthesised from their surroundings, peeling the
 * region from its edge inwards. Each ring takes the average of its already-known neighbours, so
 * the colours around the hole flow into it; a partial region value blends the result with the
 * original. Everything outside the region comes back unchanged.
 */
namespace IxtaTor.Core;

public static class Inpaint
{
    /// <summary>A new full-size image with region (0–255, nonzero = to fill) synthesised.</summary>
    public static uint[] Fill(uint[] px, int w, int h, byte[] region)
    {
        var o = (uint[])px.Clone();
        var known = new bool[px.Length];
        var ring = new List<int>();
        for (int i = 0; i < px.Length; i++) known[i] = region[i] == 0;
        // A region that covers everything has nothing to grow from.
        if (Array.IndexOf(known, true) < 0) return o;
        var queued = new bool[px.Length];
        void Neighbours(int i, Action<int> f)
        {
            int x = i % w, y = i / w;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if ((dx != 0 || dy != 0) && (uint)(x + dx) < w && (uint)(y + dy) < h) f(i + dy * w + dx);
        }
        for (int i = 0; i < px.Length; i++)
            if (!known[i]) Neighbours(i, j => { if (known[j] && !queued[i]) { queued[i] = true; ring.Add(i); } });
        var fill = new uint[ring.Count];
        while (ring.Count > 0)
        {
            // The whole ring is computed before any of it counts as known, so the order within a
            // ring does not matter. Colour is averaged weighted by alpha.
            if (fill.Length < ring.Count) fill = new uint[ring.Count];
            for (int k = 0; k < ring.Count; k++)
            {
                long a = 0, r = 0, g = 0, b = 0, n = 0;
                Neighbours(ring[k], j =>
                {
                    if (!known[j]) return;
                    uint p = o[j]; int pa = Px.A(p);
                    a += pa; r += Px.R(p) * pa; g += Px.G(p) * pa; b += Px.B(p) * pa; n++;
                });
                fill[k] = a == 0 ? 0 : Px.Pack((int)(a / n), (int)(r / a), (int)(g / a), (int)(b / a));
            }
            var next = new List<int>();
            for (int k = 0; k < ring.Count; k++) { o[ring[k]] = fill[k]; known[ring[k]] = true; }
            foreach (int i in ring)
                Neighbours(i, j => { if (!known[j] && !queued[j]) { queued[j] = true; next.Add(j); } });
            ring = next;
        }
        for (int i = 0; i < o.Length; i++)
            if (region[i] is > 0 and < 255) o[i] = Px.Lerp(px[i], o[i], region[i] / 255f);
        return o;
    }
}
