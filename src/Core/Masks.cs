/*
 * Layer masks are uint arrays of opaque grey pixels: the grey level is the coverage, 255 shows the
 * layer and 0 hides it. Alpha stays 255 so that resampling through the pixel code keeps coverage
 * in Px.A too. EdgeValue is the grey along the border: the PSD "default colour" outside a stored
 * rect, and the fill wherever a mask is padded or uncovered.
 */
namespace IxtaTor.Core;

public static class Masks
{
    public static uint Gray(byte v) => 0xFF000000u | (uint)v << 16 | (uint)v << 8 | v;

    public static byte Value(uint m) => (byte)(m & 255);

    /// <summary>The most common grey level on the mask's outer ring.</summary>
    public static byte EdgeValue(uint[] mask, int w, int h)
    {
        if (w <= 0 || h <= 0) return 255;
        var count = new int[256];
        for (int x = 0; x < w; x++) { count[Value(mask[x])]++; count[Value(mask[(h - 1) * w + x])]++; }
        for (int y = 0; y < h; y++) { count[Value(mask[y * w])]++; count[Value(mask[y * w + w - 1])]++; }
        int best = 0;
        for (int v = 1; v < 256; v++) if (count[v] > count[best]) best = v;
        return (byte)best;
    }

    /// <summary>Each selection byte becomes that grey; no selection reveals everything.</summary>
    public static uint[] FromSelection(byte[]? sel, int w, int h)
    {
        var m = new uint[w * h];
        for (int i = 0; i < m.Length; i++) m[i] = Gray(sel == null ? (byte)255 : sel[i]);
        return m;
    }
}
