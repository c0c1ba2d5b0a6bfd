/*
 * Integer rectangle helpers for dirty regions. A rect whose width or height is not positive counts
 * as empty even when it keeps an X or Y, and an empty rect is the identity of Union.
 */
using System.Windows;

namespace IxtaTor.Core;

public static class RectUtil
{
    public static bool IsEmptyRect(Int32Rect r) => r.Width <= 0 || r.Height <= 0;

    /// <summary>Intersection with (0, 0, w, h); r may start at negative coordinates.</summary>
    public static Int32Rect Clip(Int32Rect r, int w, int h)
    {
        int x0 = Math.Max(0, r.X), y0 = Math.Max(0, r.Y);
        int x1 = Math.Min(w, r.X + r.Width), y1 = Math.Min(h, r.Y + r.Height);
        return x1 <= x0 || y1 <= y0 ? Int32Rect.Empty : new Int32Rect(x0, y0, x1 - x0, y1 - y0);
    }

    public static Int32Rect Union(Int32Rect a, Int32Rect b)
    {
        if (IsEmptyRect(a)) return b;
        if (IsEmptyRect(b)) return a;
        int x0 = Math.Min(a.X, b.X), y0 = Math.Min(a.Y, b.Y);
        int x1 = Math.Max(a.X + a.Width, b.X + b.Width), y1 = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new Int32Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>The integer rect covering two corners: floor of the minimum, ceiling of the maximum.</summary>
    public static Int32Rect FromPoints(double x0, double y0, double x1, double y1)
    {
        int l = (int)Math.Floor(Math.Min(x0, x1)), t = (int)Math.Floor(Math.Min(y0, y1));
        int r = (int)Math.Ceiling(Math.Max(x0, x1)), b = (int)Math.Ceiling(Math.Max(y0, y1));
        return new Int32Rect(l, t, r - l, b - t);
    }
}
