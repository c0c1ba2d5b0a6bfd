/*
 * The curve control of the Curves dialog and of curves adjustment layers. Points holds (in, out)
 * pairs on the 0–255 scale and starts as the straight line (0,0)–(255,255). A click away from the
 * points adds one there, dragging moves a point between its neighbours, and a right-click removes
 * a point while at least two stay. The drawing shows a quarter grid, the luma histogram behind,
 * and the curve through Adjustments.CurveLut, so what is drawn is exactly what is applied.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IxtaTor.Core;

namespace IxtaTor.UI;

public sealed class CurvesEditor : FrameworkElement
{
    const double Pad = 8, Hit = 8;
    int[]? _hist;
    int _drag = -1;

    public List<Point> Points { get; } = [new(0, 0), new(255, 255)];

    /// <summary>256 luma bins drawn behind the curve, or null for none.</summary>
    public int[]? Histogram { get => _hist; set { _hist = value; InvalidateVisual(); } }

    public event Action? Changed;

    public void Reset()
    {
        Points.Clear();
        Points.Add(new(0, 0)); Points.Add(new(255, 255));
        InvalidateVisual();
    }

    double Sx => Math.Max(1, ActualWidth - 2 * Pad) / 255;
    double Sy => Math.Max(1, ActualHeight - 2 * Pad) / 255;
    Point ToScreen(Point p) => new(Pad + p.X * Sx, Pad + (255 - p.Y) * Sy);
    Point ToCurve(Point s) => new(Math.Clamp(Math.Round((s.X - Pad) / Sx), 0, 255), Math.Clamp(Math.Round(255 - (s.Y - Pad) / Sy), 0, 255));

    /// <summary>Index of the point within Hit pixels of s, or -1.</summary>
    int Near(Point s)
    {
        for (int i = 0; i < Points.Count; i++)
            if ((ToScreen(Points[i]) - s).Length <= Hit) return i;
        return -1;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var s = e.GetPosition(this);
        _drag = Near(s);
        if (_drag < 0)
        {
            // The new point goes in X order, so dragging keeps it between its neighbours.
            var c = ToCurve(s);
            if (Points.Any(p => p.X == c.X)) return;
            _drag = Points.Count(p => p.X < c.X);
            Points.Insert(_drag, c);
            Changed?.Invoke();
            InvalidateVisual();
        }
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag < 0 || !IsMouseCaptured) return;
        var c = ToCurve(e.GetPosition(this));
        double lo = _drag > 0 ? Points[_drag - 1].X + 1 : 0, hi = _drag < Points.Count - 1 ? Points[_drag + 1].X - 1 : 255;
        Points[_drag] = new(Math.Clamp(c.X, lo, Math.Max(lo, hi)), c.Y);
        Changed?.Invoke();
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _drag = -1;
        ReleaseMouseCapture();
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        int i = Near(e.GetPosition(this));
        if (i < 0 || Points.Count <= 2) return;
        Points.RemoveAt(i);
        Changed?.Invoke();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // A filled background also makes the whole area hit-testable for clicks.
        dc.DrawRoundedRectangle(UIx.R<Brush>("Bg0"), null, new Rect(0, 0, w, h), 8, 8);
        var grid = new Pen(UIx.R<Brush>("Line"), 1);
        for (int i = 0; i <= 4; i++)
        {
            dc.DrawLine(grid, ToScreen(new(i * 63.75, 0)), ToScreen(new(i * 63.75, 255)));
            dc.DrawLine(grid, ToScreen(new(0, i * 63.75)), ToScreen(new(255, i * 63.75)));
        }
        if (_hist is { Length: 256 })
        {
            // Scaled to the tallest inner bin so spikes at pure black or white do not flatten it.
            double max = 1;
            for (int i = 2; i < 254; i++) max = Math.Max(max, _hist[i]);
            var geo = new StreamGeometry();
            using (var c = geo.Open())
            {
                c.BeginFigure(ToScreen(new(0, 0)), true, true);
                for (int i = 0; i < 256; i++) c.LineTo(ToScreen(new(i, Math.Min(1, _hist[i] / max) * 255)), true, false);
                c.LineTo(ToScreen(new(255, 0)), true, false);
            }
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), null, geo);
        }
        dc.DrawLine(new Pen(UIx.R<Brush>("Line2"), 1), ToScreen(new(0, 0)), ToScreen(new(255, 255)));

        var lut = Adjustments.CurveLut(Points);
        var curve = new StreamGeometry();
        using (var c = curve.Open())
        {
            c.BeginFigure(ToScreen(new(0, lut[0])), false, false);
            for (int i = 1; i < 256; i++) c.LineTo(ToScreen(new(i, lut[i])), true, false);
        }
        var text = UIx.R<Brush>("Text");
        dc.DrawGeometry(null, new Pen(text, 2), curve);
        foreach (var p in Points) dc.DrawEllipse(UIx.R<Brush>("Bg0"), new Pen(text, 1.5), ToScreen(p), 4, 4);
    }
}
