/*
 * Counts red, green, blue and luma values from packed pixels into 256-bin arrays and draws them as
 * four overlaid translucent filled curves, with a line of mean luma and sample count underneath.
 * Update refills the bins and asks for a redraw, and OnRender scales all four curves to one shared
 * peak.
 */
using System;
using System.Windows;
using System.Windows.Media;
using IxtaTor.Core;
using static IxtaTor.UI.UIx;

namespace IxtaTor.UI;

public sealed class HistogramView : FrameworkElement
{
    /// <summary>
    /// There is one bin per 0–255 value for each channel and for luma.
    /// </summary>
    int[] _r = new int[256], _g = new int[256], _b = new int[256], _l = new int[256];
    string _info = "";

    public void Update(uint[]? px)
    {
        Array.Clear(_r); Array.Clear(_g); Array.Clear(_b); Array.Clear(_l);
        _info = "";
        if (px is not null)
        {
            // The stride caps the work on large images: 12,000,000 pixels gives step 30 and
            // 400,000 samples; below 800,000 pixels the step stays 1.
            int step = Math.Max(1, px.Length / 400000);
            long n = 0; double mean = 0;
            for (int i = 0; i < px.Length; i += step)
            {
                uint p = px[i];
                // Pixels whose top byte is below 8 are skipped, so nearly transparent areas do not
                // skew the counts.
                if (p >> 24 < 8) continue;
                _r[Px.R(p)]++; _g[Px.G(p)]++; _b[Px.B(p)]++;
                int L = Px.Clamp(Px.Luma(p)); _l[L]++; mean += L; n++;
            }
            _info = n == 0 ? "Transparent" : $"Mean {mean / n:0}   ·   Samples {n:N0}";
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The bottom 18 px are kept free for the info text.
        double w = ActualWidth, h = ActualHeight - 18;
        dc.DrawRoundedRectangle(R<Brush>("Bg0"), null, new Rect(0, 0, w, h), 10, 10);
        // The peak comes from bins 2..253 only, so spikes at pure black or white do not flatten
        // the curves; those bins are clipped at the top by Math.Min.
        double max = 1; for (int i = 2; i < 254; i++) max = Math.Max(max, Math.Max(_l[i], Math.Max(_r[i], Math.Max(_g[i], _b[i]))));
        void Plot(int[] data, Color col)
        {
            var geo = new StreamGeometry();
            using (var c = geo.Open())
            {
                c.BeginFigure(new Point(6, h - 6), true, true);
                for (int i = 0; i < 256; i++)
                {
                    // For example, with h = 118, a bin at half the peak plots at y = 112 − 0.5 ×
                    // 102 = 61.
                    double y = h - 6 - Math.Min(1, data[i] / max) * (h - 16);
                    c.LineTo(new Point(6 + i / 255.0 * (w - 12), y), true, false);
                }
                c.LineTo(new Point(w - 6, h - 6), true, false);
            }
            dc.DrawGeometry(new SolidColorBrush(col), null, geo);
        }
        Plot(_r, Color.FromArgb(90, 255, 80, 90));
        Plot(_g, Color.FromArgb(90, 80, 230, 120));
        Plot(_b, Color.FromArgb(90, 90, 140, 255));
        Plot(_l, Color.FromArgb(70, 255, 255, 255));
        var ft = new FormattedText(_info, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10.5, R<Brush>("Text3"), 1.0);
        dc.DrawText(ft, new Point(2, h + 4));
    }
}
