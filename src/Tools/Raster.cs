/*
 * Renders WPF drawings such as text and geometry offscreen at one pixel per unit and returns
 * straight-alpha uint pixel arrays, then composites such arrays with an optional per-pixel mask.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxtaTor.Core;

namespace IxtaTor.Tools
{
    // ---------------- offscreen rendering into straight-alpha pixel buffers ----------------
    public static class Raster
    {
        public static uint[] Render(int w, int h, Action<DrawingContext> draw)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                draw(dc);
            }
            // At 96 DPI one drawing unit maps to one pixel, so w and h are the pixel size of the
            // result.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            RenderOptions.SetEdgeMode(dv, EdgeMode.Unspecified);
            rtb.Render(dv);
            var px = new uint[w * h];
            // Row stride is w*4 bytes because each Pbgra32 pixel is one uint.
            rtb.CopyPixels(px, w * 4, 0);
            // un-premultiply the rendered colours
            Parallel.For(0, px.Length, i =>
            {
                uint c = px[i];
                uint a = c >> 24;
                // Fully transparent and fully opaque pixels are skipped; the first would divide by
                // zero and the second is already unchanged.
                if (a == 0 || a == 255) return;
                // Each channel is divided by alpha, for example premultiplied 64 at alpha 128
                // gives 64*255/128 = 127, and Min keeps rounding from going past 255.
                uint r = Math.Min(255u, ((c >> 16) & 255u) * 255u / a);
                uint g = Math.Min(255u, ((c >> 8) & 255u) * 255u / a);
                uint b = Math.Min(255u, (c & 255u) * 255u / a);
                px[i] = (a << 24) | (r << 16) | (g << 8) | b;
            });
            return px;
        }

        /// <summary>
        /// Null text becomes empty, the size never drops below 1, and pixelsPerDip 1 matches
        /// Render's one unit per pixel.
        /// </summary>
        public static FormattedText MakeText(string text, FontFamily ff, double size, bool bold, bool italic, Brush brush, TextAlignment align = TextAlignment.Left)
            => new FormattedText(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(ff, italic ? FontStyles.Italic : FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                Math.Max(1, size), brush, 1) { TextAlignment = align };

        public static uint[] Text(int w, int h, string text, Point pos, FontFamily ff, double size, bool bold, bool italic, Color color)
            => Render(w, h, dc => dc.DrawText(MakeText(text, ff, size, bold, italic, new SolidColorBrush(color)), pos));

        public static Geometry ShapeGeometry(Tool tool, Point a, Point b, double corner)
        {
            // Rect orders the two corners itself, so a drag in any direction gives a valid box,
            // while the line keeps the raw endpoints.
            var r = new Rect(a, b);
            return tool switch
            {
                Tool.ShapeEllipse => new EllipseGeometry(r),
                Tool.ShapeLine => new LineGeometry(a, b),
                _ => new RectangleGeometry(r, corner, corner)
            };
        }

        public static uint[] Shape(int w, int h, Geometry g, Brush fill, Pen pen)
            => Render(w, h, dc => dc.DrawGeometry(fill, pen, g));

        // composite src over dst everywhere, optionally weighted by a mask
        public static uint[] OverAll(uint[] dst, uint[] src, byte[]? mask = null)
        {
            // Writes into a new array, so dst is never changed; src and mask are indexed by dst's
            // length and need at least that many entries.
            var o = new uint[dst.Length];
            Parallel.For(0, dst.Length, i =>
            {
                uint s = src[i];
                // Transparent source pixels copy dst exactly and skip the blend.
                if (s >> 24 == 0) { o[i] = dst[i]; return; }
                // A mask byte of 255 gives full weight 1 and 0 gives weight 0.
                float k = mask == null ? 1f : mask[i] / 255f;
                o[i] = Px.Over(dst[i], s, k);
            });
            return o;
        }
    }
}
