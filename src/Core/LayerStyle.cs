/*
 * Composites a layer with its enabled effects into a new pixel buffer. Render first builds one
 * silhouette byte per pixel from the content alpha and the mask, then derives a feathered copy
 * and, for Stroke only, a grown copy. It then walks the rows in parallel and stacks each enabled
 * effect onto a transparent pixel with Over, in a fixed order with the content in the middle. Each
 * row writes only its own result indices, so the parallel loop shares nothing but read-only
 * buffers.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using static IxtaTor.Core.Px;

namespace IxtaTor.Core;

// Layer effects (drop shadow / outer+inner glow / stroke / bevel): per-pixel styling of
// the layer from its own silhouette — alpha × the optional layer mask. Stacking order:
// shadow bottom, then outer glow, stroke, the content at fill opacity, inner glow, bevel on top.
public sealed record LayerStyle
{
    public bool Shadow { get; init; }
    public bool OuterGlow { get; init; }
    public bool InnerGlow { get; init; }
    public bool Bevel { get; init; }
    public bool Stroke { get; init; }

    public int Size { get; init; } = 8;          // 1–100 px: effect reach and blur
    public int Distance { get; init; } = 8;      // shadow offset, px
    public double Angle { get; init; } = 135;    // degrees, y-down
    public double Strength { get; init; } = 0.65;
    public uint Color { get; init; } = 0xFF70BFFF; // glow/stroke colour (ARGB)

    public bool Enabled => Shadow || OuterGlow || InnerGlow || Bevel || Stroke;

    // The effect pixels for one layer. pixels: the layer's unblurred content; mask: the
    // layer mask (or null); w/h: canvas size; fill: 0–1 fill opacity of the content
    // (the effects stay at full strength). Returns the layer's final pixels.
    public uint[] Render(uint[] pixels, uint[] mask, int w, int h, double fill)
    {
        // Size is clamped before use so that a zero or very large value still gives a valid blur
        // radius. Distance is not clamped and serves only as an offset.
        int size = Math.Clamp(Size, 1, 100);
        double strength = Math.Clamp(Strength, 0, 1);

        // The effective silhouette: pixel alpha × the layer mask (any effect masks too).
        var alpha = new byte[pixels.Length];
        for (int i = 0; i < alpha.Length; i++)
            alpha[i] = (byte)(Px.A(pixels[i]) * (mask == null ? 255 : mask[i] & 0xFF) / 255);

        var soft = SelectionOps.Feather(alpha, w, h, size);   // the soft blur
        var expanded = Stroke ? SelectionOps.Grow(alpha, w, h, size) : null; // grown silhouette for the stroke

        var result = new uint[pixels.Length];
        double rad = Angle * Math.PI / 180;
        // Example: Angle 135 with Distance 8 gives cos ≈ −0.707 and sin ≈ 0.707, so dx = −6 and dy
        // = 6. The shadow at (x, y) then reads the silhouette at (x + 6, y − 6), which places the
        // shadow down and to the left in y-down coordinates.
        int dx = (int)Math.Round(Math.Cos(rad) * Distance), dy = (int)Math.Round(Math.Sin(rad) * Distance);
        int bx = (int)Math.Round(Math.Cos(rad) * size), by = (int)Math.Round(Math.Sin(rad) * size);
        // The unsigned casts turn negative coordinates into huge values, so one comparison per
        // axis rejects both sides, and off-canvas samples read as empty.
        double SoftAt(byte[] a, int x, int y) => (uint)x < w && (uint)y < h ? a[y * w + x] / 255.0 : 0.0;

        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x; double sa = alpha[i] / 255.0;
                uint outPx = 0;
                if (Shadow) // the offset, blurred silhouette behind the layer
                    outPx = Over(outPx, 0xFF000000u, SoftAt(soft, x - dx, y - dy) * strength);
                if (OuterGlow) // halo: blurred silhouette painted beneath the content
                    outPx = Over(outPx, Color, soft[i] / 255.0 * strength * 2);
                if (Stroke) // grown silhouette beneath the content = the outline band
                    outPx = Over(outPx, Color, expanded[i] / 255.0 * strength);
                // the layer's own content at fill opacity
                uint cOwn = (pixels[i] & 0xFFFFFFu) | ((uint)Math.Round(alpha[i] * Math.Clamp(fill, 0.0, 1.0)) << 24);
                outPx = Over(outPx, cOwn, 1);
                if (InnerGlow) // glow inside just within the edge, clipped to the silhouette
                    outPx = Over(outPx, Color, sa * (1 - soft[i] / 255.0) * strength * 2);
                if (Bevel) // light from the +angle side, shadow from the -angle side, inside the edge
                {
                    // d is positive where the silhouette is denser one size step toward +angle
                    // than toward −angle, so that edge gets white and the opposite edge gets
                    // black. Flat interiors give d = 0.
                    double d = SoftAt(alpha, x + bx, y + by) - SoftAt(alpha, x - bx, y - by);
                    outPx = Over(outPx, d > 0 ? 0xFFFFFFFFu : 0xFF000000u, Math.Abs(d) * sa * strength);
                }
                result[i] = outPx;
            }
        });
        return result;
    }
}
