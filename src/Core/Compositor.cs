/*
 * Flattens a stack of layers into one array of packed straight-alpha pixels, and copies a
 * rectangle of that array into a premultiplied display buffer. Composite walks the layers once and
 * builds a bottom-to-top list of Prep entries. That pass settles visibility, group opacity,
 * clipping, styles and adjustments. Composite then runs CompositePixel on every pixel of the
 * rectangle, one parallel task per row. CompositePixel keeps a running straight colour plus its
 * coverage, and routes blend modes through Blend and its channel helpers. WritePremul is a
 * separate step, run once the flat array is current.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace IxtaTor.Core;

/// <summary>Layer compositing for the document's flattened image and its display.</summary>
public static class Compositor
{
    /// <summary>
    /// Per-layer inputs are resolved once before the parallel pass, so every pixel reads the same
    /// fixed values instead of querying the Layer.
    /// </summary>
    private sealed class Prep
    {
        /// <summary>
        /// Pixels to draw, either the layer's own or its style render, indexed like the flat image.
        /// </summary>
        public uint[]? Px;
        /// <summary>
        /// Only the low byte of each entry is read, as 0–255 coverage.
        /// </summary>
        public uint[]? Mask;
        /// <summary>
        /// Final opacity including the group chain; 0 marks an entry that only supplies a clipping
        /// base shape.
        /// </summary>
        public float Op;
        public BlendMode Blend;
        public bool Clipped;
        /// <summary>
        /// Set for adjustment layers: maps the packed colour below to its adjusted colour, and
        /// while it is set Px is never read.
        /// </summary>
        public System.Func<uint,uint>? Adj;
    }

    /// Layer-group visibility/opacity. Walks every ancestor of a '/'-separated group
    /// path: a hidden ancestor hides the layer, visible ones multiply their opacity.
    internal static bool GroupVisible(string? path, IReadOnlyDictionary<string,GroupInfo>? groups, out double opacity)
    {
        opacity = 1;
        if (string.IsNullOrEmpty(path) || groups == null || groups.Count == 0) return true;
        // Each pass takes the next prefix up to a '/': for "A/B/C" the keys are "A", "A/B", then
        // "A/B/C". Prefixes with no entry in groups are skipped, and the loop ends after the full
        // path.
        for (int i = -1;;)
        {
            i = path.IndexOf('/', i + 1);
            var key = i < 0 ? path : path.Substring(0, i);
            if (groups.TryGetValue(key, out var g))
            {
                if (!g.Visible) return false;
                // Opacities multiply, so ancestors at 0.5 and 0.8 give 0.4.
                opacity *= g.Opacity;
            }
            if (i < 0) return true;
        }
    }

    /// <summary>
    /// Writes dst only inside r after clipping, so pixels outside keep their values. Layers whose
    /// size differs from w×h are ignored, skip leaves one layer out, and fromIndex..toIndex limits
    /// which layer indices are used.
    /// </summary>
    public static void Composite(IList<Layer> layers, int w, int h, Int32Rect r,
        uint[] dst, Layer? skip = null, int fromIndex = 0, int toIndex = int.MaxValue,
        IReadOnlyDictionary<string,GroupInfo>? groups = null)
    {
        r = RectUtil.Clip(r, w, h);
        if (RectUtil.IsEmptyRect(r)) return;
        // Pre-fetch, bottom-to-top.
        var preps = new List<Prep>();
        // Higher indices are gathered first, so layers[hi] is drawn first and layers[0] ends up on
        // top.
        int hi = System.Math.Min(layers.Count - 1, toIndex);
        bool clipBase = true;   // the bottom layer and every plain layer is its own base
        for (int i = hi; i >= fromIndex; i--)
        {
            var l = layers[i];
            if (l.Width != w || l.Height != h) continue;
            // Opacity chain: group visibility/opacity.
            double chain = 1;
            bool vis = l.Visible && !ReferenceEquals(l, skip) && GroupVisible(l.Group, groups, out chain);
            if (!vis) chain = 0;
            // A plain layer starts a new clip group. Clipped layers above a base that is not
            // visible are dropped from the list entirely.
            if (!l.Clipped) clipBase = vis;
            else if (!clipBase) continue;
            // Layer Style: what the layer draws becomes the render.
            bool styled = (l.Style?.Enabled ?? false) && !l.IsAdjustment;
            // With a style, Fill goes to the style render instead of scaling opacity. Without one,
            // opacity, Fill and the group chain multiply, e.g. 0.8 × 0.5 × 0.5 = 0.2.
            float op = (float)(l.Opacity * (styled ? 1 : l.Fill) * chain);
            // A PSD adjustment we can't render passes through; a hidden or fully
            // transparent base still contributes its shape to the layers clipped to it.
            if (!vis || op <= 0 || (l.Psd?.UnrenderedAdjustment ?? false))
            {
                // Only a visible unclipped layer gets this zero-opacity entry, so its alpha and
                // mask still set clipBase in CompositePixel; a clipped layer reaching this point
                // adds nothing.
                if (!l.Clipped && vis)
                    preps.Add(new Prep { Px = l.Pixels, Mask = l.MaskEnabled ? l.Mask : null, Op = 0, Blend = l.Blend });
                continue;
            }
            preps.Add(new Prep
            {
                Px = styled ? l.Style!.Render(l.Pixels, l.MaskEnabled ? l.Mask : null, w, h, l.Fill) : l.Pixels,
                Mask = !styled && l.MaskEnabled ? l.Mask : null,   // styled renders are already masked
                Op = op, Blend = l.Blend, Clipped = l.Clipped, Adj = l.Adjustment?.Build()
            });
        }
        var arr = preps.ToArray();
        int x0 = r.X, x1 = r.X + r.Width;
        // Rows run in parallel: each writes only its own dst indices and reads the shared entries,
        // which nothing changes after this point.
        Parallel.For(r.Y, r.Y + r.Height, y =>
        {
            int row = y * w;
            for (int x = x0; x < x1; x++)
            {
                int idx = row + x;
                dst[idx] = CompositePixel(arr, idx);
            }
        });
    }

    /// <summary>
    /// Works in straight 0–1 colour: aR/aG/aB is the colour so far and acc its coverage. clipBase
    /// is the coverage of the latest unclipped entry, which each clipped entry above it multiplies
    /// in.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint CompositePixel(Prep[] arr, int idx)
    {
        float aR = 0, aG = 0, aB = 0, acc = 0, clipBase = 1;
        for (int k = 0; k < arr.Length; k++)
        {
            var e = arr[k];
            float lmask = e.Mask != null ? (e.Mask[idx] & 255) * (1f / 255) : 1f;
            if (e.Adj != null)
            {
                // Adjustment: the layer's Fill is irrelevant (it has no content).
                float a = e.Op * lmask;
                // An unclipped adjustment becomes a clip base whose shape is just its mask.
                if (e.Clipped) a *= clipBase; else clipBase = lmask;
                // Nothing is adjusted where no layer below has drawn. acc is never raised here,
                // because an adjustment adds no coverage.
                if (a <= 0 || acc <= 0) continue;
                // The current colour is packed opaque for Adj, and the result is mixed in by a:
                // with a = 0.25 each channel moves a quarter of the way toward the adjusted
                // colour.
                uint s = Px.Pack(255, (int)(aR * 255 + .5f), (int)(aG * 255 + .5f), (int)(aB * 255 + .5f));
                uint r = e.Adj(s);
                float ar = (r >> 16 & 255) * (1f / 255), ag = (r >> 8 & 255) * (1f / 255), ab = (r & 255) * (1f / 255);
                if (e.Blend != BlendMode.Normal) Blend(e.Blend, aR, aG, aB, ar, ag, ab, out ar, out ag, out ab);
                aR += (ar - aR) * a; aG += (ag - aG) * a; aB += (ab - aB) * a;
                continue;
            }
            uint px = e.Px![idx];
            float p = (px >> 24) * (1f / 255) * lmask;   // layer's own alpha × mask
            // clipBase takes the base's alpha × mask before its opacity, so a base at opacity 0
            // still shows the layers clipped to it. A base pixel of alpha 128 gives clipBase ≈ 0.5
            // and halves a fully opaque clipped pixel.
            if (e.Clipped) p *= clipBase; else clipBase = p;
            float s0 = p * e.Op;                         // including opacity
            if (s0 <= 0) continue;
            float sr = (px >> 16 & 255) * (1f / 255);
            float sg = (px >> 8 & 255) * (1f / 255);
            float sb = (px & 255) * (1f / 255);
            if (e.Blend != BlendMode.Normal && acc > 0)
            {
                // Blend only where there is a backdrop: the blend result is mixed
                // with the plain source colour in proportion to the backdrop's coverage.
                Blend(e.Blend, aR, aG, aB, sr, sg, sb, out float br, out float bg, out float bb);
                // With acc = 0.4, the colour becomes 60% plain source and 40% blend result.
                sr = (1 - acc) * sr + acc * br;
                sg = (1 - acc) * sg + acc * bg;
                sb = (1 - acc) * sb + acc * bb;
            }
            // Anything within 0.001 of opaque replaces the colour outright and sets coverage to 1.
            if (s0 >= .999f)
            {
                aR = sr; aG = sg; aB = sb; acc = 1;   // opaque source: fast path
                continue;
            }
            // Porter-Duff "over". `acc` is coverage — how much of this pixel's alpha
            // was already placed by the layers BELOW.
            float outA = s0 + acc * (1 - s0);
            float wBelow = acc * (1 - s0);         // backdrop's remaining share
            // E.g. acc = 1 and s0 = 0.5 give outA = 1 and wBelow = 0.5, so the new colour is the
            // plain average. With acc = 0 the source colour is taken as is.
            aR = (sr * s0 + aR * wBelow) / outA;   // outA can never return to 0 past here
            aG = (sg * s0 + aG * wBelow) / outA;
            aB = (sb * s0 + aB * wBelow) / outA;
            acc = outA;
        }
        if (acc <= 0) return 0;                    // nothing covers this pixel
        // Coverage becomes the output alpha, rounded; the channels are rounded and clamped to
        // 0–255 before packing.
        return Px.Pack(
            (int)(acc * 255 + .5f),
            System.Math.Clamp((int)(aR * 255 + .5f), 0, 255),
            System.Math.Clamp((int)(aG * 255 + .5f), 0, 255),
            System.Math.Clamp((int)(aB * 255 + .5f), 0, 255));
    }

    // Colors arrive straight (unpremultiplied); the resulting blend color is
    // composited by the main loop.
    public static void Blend(BlendMode m, float br, float bg, float bb, float sr, float sg, float sb,
        out float r, out float g, out float b)
    {
        // Hue, Saturation, Color and Luminosity work on the whole colour through weighted
        // luminance and saturation; every other mode applies Ch to each channel separately. Hue
        // takes the source hue with the backdrop's saturation and luminance, Saturation takes only
        // the source saturation, Color takes the source hue and saturation, and Luminosity gives
        // the backdrop colour the source luminance.
        switch (m)
        {
            case BlendMode.Hue: SetLum(SetSatOf(sr, sg, sb, Sat(br, bg, bb)), Lum(br, bg, bb), out r, out g, out b); break;
            case BlendMode.Saturation: SetLum(SetSatOf(br, bg, bb, Sat(sr, sg, sb)), Lum(br, bg, bb), out r, out g, out b); break;
            case BlendMode.Color: SetLum((sr, sg, sb), Lum(br, bg, bb), out r, out g, out b); break;
            case BlendMode.Luminosity: SetLum((br, bg, bb), Lum(sr, sg, sb), out r, out g, out b); break;
            default: r = Ch(m, br, sr); g = Ch(m, bg, sg); b = Ch(m, bb, sb); break;
        }
    }

    /// <summary>
    /// b is the backdrop channel and s the source, both 0–1, and any unlisted mode, Normal
    /// included, returns s. Divide by 0 gives 1, and the linear modes clamp to 0–1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Ch(BlendMode m, float b, float s) => m switch
    {
        BlendMode.Multiply => b * s,
        BlendMode.Screen => b + s - b * s,
        BlendMode.Overlay => HardLight(s, b),
        BlendMode.Darken => System.Math.Min(b, s),
        BlendMode.Lighten => System.Math.Max(b, s),
        BlendMode.ColorDodge => Dodge(b, s),
        BlendMode.ColorBurn => Burn(b, s),
        BlendMode.LinearBurn => System.Math.Max(0f, b + s - 1f),
        BlendMode.LinearDodge => System.Math.Min(1f, b + s),
        BlendMode.HardLight => HardLight(b, s),
        BlendMode.SoftLight => s <= .5f ? b - (1 - 2 * s) * b * (1 - b)
            : b + (2 * s - 1) * ((b <= .25f ? ((16 * b - 12) * b + 4) * b : System.MathF.Sqrt(b)) - b),
        BlendMode.VividLight => s <= .5f ? Burn(b, 2 * s) : Dodge(b, 2 * s - 1),
        BlendMode.LinearLight => System.Math.Clamp(b + 2 * s - 1, 0f, 1f),
        BlendMode.PinLight => s <= .5f ? System.Math.Min(b, 2 * s) : System.Math.Max(b, 2 * s - 1),
        BlendMode.Difference => System.Math.Abs(b - s),
        BlendMode.Exclusion => b + s - 2 * b * s,
        BlendMode.Subtract => System.Math.Max(0f, b - s),
        BlendMode.Divide => s <= 0 ? 1f : System.Math.Min(1f, b / s),
        _ => s// Normal
    };

    /// HardLight, shared by Hard Light and Overlay (which swaps the operands).
    private static float HardLight(float b, float s)
        => s <= .5f ? b * 2 * s : b + (2 * s - 1) - b * (2 * s - 1);
    /// <summary>
    /// A black backdrop stays 0 even for s = 1; otherwise s ≥ 1 gives 1, and b = 0.3 with s = 0.5
    /// gives 0.6.
    /// </summary>
    private static float Dodge(float b, float s) => b <= 0 ? 0 : s >= 1 ? 1 : System.Math.Min(1f, b / (1 - s));
    /// <summary>
    /// A white backdrop stays 1 and s ≤ 0 gives 0; b = 0.8 with s = 0.5 gives 1 − 0.4 = 0.6.
    /// </summary>
    private static float Burn(float b, float s) => b >= 1 ? 1 : s <= 0 ? 0 : 1 - System.Math.Min(1f, (1 - b) / s);
    /// <summary>
    /// Weighted luminance, so pure red gives 0.3.
    /// </summary>
    private static float Lum(float r, float g, float b) => .3f * r + .59f * g + .11f * b;
    /// <summary>
    /// Saturation is the spread between the largest and the smallest channel.
    /// </summary>
    private static float Sat(float r, float g, float b) => System.Math.Max(r, System.Math.Max(g, b)) - System.Math.Min(r, System.Math.Min(g, b));

    /// <summary>
    /// Shifts all channels by the same amount so the luminance equals l. If a channel then leaves
    /// 0–1, the channels are scaled toward that luminance until the lowest reaches 0 or the highest
    /// reaches 1, which keeps the luminance unchanged.
    /// </summary>
    private static void SetLum((float, float, float) c, float l, out float r, out float g, out float b)
    {
        float d = l - Lum(c.Item1, c.Item2, c.Item3);
        r = c.Item1 + d; g = c.Item2 + d; b = c.Item3 + d;
        float lum = Lum(r, g, b), mn = System.Math.Min(r, System.Math.Min(g, b)), mx = System.Math.Max(r, System.Math.Max(g, b));
        if (mn < 0) { r = lum + (r - lum) * lum / (lum - mn); g = lum + (g - lum) * lum / (lum - mn); b = lum + (b - lum) * lum / (lum - mn); }
        if (mx > 1) { r = lum + (r - lum) * (1 - lum) / (mx - lum); g = lum + (g - lum) * (1 - lum) / (mx - lum); b = lum + (b - lum) * (1 - lum) / (mx - lum); }
    }

    /// <summary>
    /// Rescales the colour so its smallest channel is 0 and its largest is s, with the middle one
    /// in proportion: (0.2, 0.5, 0.8) with s = 0.3 gives (0, 0.15, 0.3). A grey input has no spread
    /// and yields black.
    /// </summary>
    private static (float, float, float) SetSatOf(float r, float g, float b, float s)
    {
        float mx = System.Math.Max(r, System.Math.Max(g, b)), mn = System.Math.Min(r, System.Math.Min(g, b));
        float F(float c) => (c - mn) * s / (mx - mn);
        return mx <= mn ? (0, 0, 0) : (F(r), F(g), F(b));
    }

    /// Layers hold straight-alpha 0xAARRGGBB pixels, but the display bitmap takes
    /// PREMULTIPLIED BGRA32 — this converts the given rectangle into its back buffer.
    public static unsafe void WritePremul(uint[] src, int w, Int32Rect r, System.IntPtr backBuffer, int stride)
    {
        int x0 = r.X, x1 = r.X + r.Width;
        Parallel.For(r.Y, r.Y + r.Height, y =>
        {
            // The row offset is computed in long so that y × stride cannot overflow int. A
            // 0xAARRGGBB uint stored little-endian lies in memory as B, G, R, A, matching BGRA32.
            uint* row = (uint*)(backBuffer + (System.IntPtr)((long)y * stride));
            int sr = y * w;
            for (int x = x0; x < x1; x++)
            {
                uint p = src[sr + x];
                uint a = p >> 24;
                // Opaque pixels are already premultiplied and are copied as they are; fully
                // transparent ones become zero whatever their colour.
                if (a == 255) row[x] = p;
                else if (a == 0) row[x] = 0;
                else
                {
                    // Integer division truncates: red 255 at alpha 128 gives 128, and red 100 at
                    // alpha 128 gives 50.
                    uint pr = (p >> 16 & 255) * a / 255, pg = (p >> 8 & 255) * a / 255, pb = (p & 255) * a / 255;
                    row[x] = (a << 24) | (pr << 16) | (pg << 8) | pb;
                }
            }
        });
    }
}
