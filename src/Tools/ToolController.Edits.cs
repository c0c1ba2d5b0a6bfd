/*
 * The tool work that goes beyond a plain drag: the free transform with its scale and rotate
 * handles, the crop box, the gradient and the paint bucket, text editing on the window's text
 * canvas, and shapes drawn onto new layers. Gradient and bucket rebuild the layer's target buffer
 * and record against a snapshot taken before, as the window's own layer operations do; text and
 * shapes insert or re-render a layer in the same way. Applying a crop is the window's work
 * (IEditorHost.CropTo), since it changes the whole document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxtaTor.Core;

namespace IxtaTor.Tools;

public sealed partial class ToolController
{
    // ---------------- free transform ----------------

    /// <summary>
    /// The dragged handle (0-7, see HandleSides), or -1 to move the box, or -2 to rotate it; with the session
    /// values at the press.
    /// </summary>
    int _handle;
    double _sx0, _sy0, _a0;
    Vector _t0;

    public void BeginFreeTransform()
    {
        var d = host.ActiveDoc;
        if (d == null || Xf != null || !PrepareForPixelEdit(d.ActiveLayer)) return;
        Xf = TransformSession.Begin(d, true);
        host.OnToolStateChanged();
    }

    public void CommitTransform()
    {
        if (Xf is not TransformSession x) return;
        Xf = null;
        x.Commit(host.ActiveDoc!, x.Handles ? "Free Transform" : "Move");
        if (x.Handles) host.OnToolStateChanged();
    }

    public void CancelTransform()
    {
        if (Xf is not TransformSession x) return;
        Xf = null;
        x.Cancel(host.ActiveDoc!);
        if (x.Handles) host.OnToolStateChanged();
    }

    /// <summary>
    /// Mirrors through a negative scale: inside a free transform it joins that transform, otherwise
    /// the layer (or its selected pixels) flips at once as its own step.
    /// </summary>
    public void FlipTransform(bool horizontal)
    {
        if (Xf is { Handles: true } x)
        {
            if (horizontal) x.Sx = -x.Sx; else x.Sy = -x.Sy;
            Canvas.InvalidateVisual();
            return;
        }
        var d = host.ActiveDoc;
        if (d == null || !PrepareForPixelEdit(d.ActiveLayer)) return;
        var s = TransformSession.Begin(d, false);
        if (s == null) return;
        if (horizontal) s.Sx = -1; else s.Sy = -1;
        s.Commit(d, horizontal ? "Flip Layer Horizontal" : "Flip Layer Vertical");
    }

    static bool InsideXf(TransformSession x, Point p)
    {
        var m = x.M;
        if (!m.HasInverse) return false;
        m.Invert();
        return x.Bounds.Contains(m.Transform(p));
    }

    void XfDown(Point screen, Point p)
    {
        var x = Xf!;
        _sx0 = x.Sx; _sy0 = x.Sy; _a0 = x.Angle; _t0 = x.T;
        _handle = HitHandle(Screen(x.Corners()), screen);
        if (_handle < 0) _handle = InsideXf(x, p) ? -1 : -2;
        _drag = Drag.Transform;
    }

    void XfDrag(Point p, bool shift)
    {
        if (Xf is not TransformSession x) return;
        Point c = x.Center + _t0;   // where the box's centre sat at the press
        if (_handle == -1) { x.T = _t0 + (p - _down); return; }
        if (_handle == -2)
        {
            // The angle follows the pointer around the centre; Shift snaps it to 15° steps.
            double a = _a0 + Deg(p - c) - Deg(_down - c);
            x.Angle = shift ? Math.Round(a / 15) * 15 : a;
            return;
        }
        // Scaling works in the box's own frame (its rotation undone about the centre), where the
        // handle opposite the dragged one stays put. Example: dragging the right edge of a box 100
        // wide to 50 px right of its centre gives an anchor at -50 and Sx = (50 + 50) / 100 = 1.
        var (hx, hy) = HandleSides[_handle];
        var rot = Matrix.Identity; rot.Rotate(-_a0);
        Vector m = rot.Transform(p - c);
        double w = x.Bounds.Width, h = x.Bounds.Height;
        var anchor = new Vector(-hx * _sx0 * w / 2, -hy * _sy0 * h / 2);
        double sx = hx == 0 ? _sx0 : (m.X - anchor.X) / (hx * w);
        double sy = hy == 0 ? _sy0 : (m.Y - anchor.Y) / (hy * h);
        // Corners keep the proportions unless Shift frees them; the larger change wins.
        if (!shift && hx != 0 && hy != 0)
        {
            double k = Math.Abs(sx / _sx0) > Math.Abs(sy / _sy0) ? sx / _sx0 : sy / _sy0;
            sx = _sx0 * k; sy = _sy0 * k;
        }
        x.Sx = Math.Abs(sx) < 0.01 ? 0.01 : sx;
        x.Sy = Math.Abs(sy) < 0.01 ? 0.01 : sy;
        // The centre moves to halfway between the anchor and the dragged handle.
        var mid = new Vector(hx == 0 ? 0 : anchor.X + hx * x.Sx * w / 2, hy == 0 ? 0 : anchor.Y + hy * x.Sy * h / 2);
        rot = Matrix.Identity; rot.Rotate(_a0);
        x.T = _t0 + rot.Transform(mid);
    }

    static double Deg(Vector v) => Math.Atan2(v.Y, v.X) * 180 / Math.PI;

    // ---------------- crop ----------------

    Rect? _crop;       // the crop box in document pixels
    Rect _crop0;       // the box at the press

    void CropDown(Point screen, Point p, int clicks)
    {
        _drag = Drag.Crop;
        if (_crop is Rect c)
        {
            if (clicks > 1 && c.Contains(p)) { _drag = Drag.None; ApplyCrop(); return; }
            _crop0 = c;
            // A handle resizes the box and a press inside it moves it (-1).
            _handle = HitHandle(Screen(Corners(c)), screen);
            if (_handle >= 0 || c.Contains(p)) return;
        }
        // Elsewhere a new box is dragged out by its bottom-right corner from the press.
        _crop = _crop0 = new Rect(p, p);
        _handle = 2;
    }

    void CropDrag(Document d, Point p)
    {
        var r0 = _crop0;
        if (_handle < 0) { _crop = Rect.Offset(r0, p - _down); return; }
        var (hx, hy) = HandleSides[_handle];
        double l = r0.Left, t = r0.Top, r = r0.Right, b = r0.Bottom;
        if (hx < 0) l = p.X; else if (hx > 0) r = p.X;
        if (hy < 0) t = p.Y; else if (hy > 0) b = p.Y;
        double ratio = CropRatios[CropRatio].Ratio;
        if (ratio < 0) ratio = (double)d.Width / d.Height;
        if (ratio > 0)
        {
            // The side the pointer doesn't set follows from the ratio: an edge handle keeps the
            // other side centred, a corner sets the height from the width.
            double wd = Math.Abs(r - l), ht = Math.Abs(b - t);
            if (hy == 0) { double cy = (t + b) / 2; t = cy - wd / ratio / 2; b = cy + wd / ratio / 2; }
            else if (hx == 0) { double cx = (l + r) / 2; l = cx - ht * ratio / 2; r = cx + ht * ratio / 2; }
            else
            {
                double s = b >= t ? 1 : -1;
                if (hy > 0) b = t + s * wd / ratio; else t = b - s * wd / ratio;
            }
        }
        _crop = new Rect(new Point(l, t), new Point(r, b));
    }

    public void ApplyCrop()
    {
        var d = host.ActiveDoc;
        if (_crop is not Rect c || d == null) return;
        _crop = null;
        host.OnToolStateChanged();
        var r = RectUtil.Clip(new Int32Rect((int)Math.Round(c.X), (int)Math.Round(c.Y), (int)Math.Round(c.Width), (int)Math.Round(c.Height)), d.Width, d.Height);
        if (!RectUtil.IsEmptyRect(r)) host.CropTo(r);
    }

    public void CancelCrop()
    {
        if (_drag == Drag.Crop) _drag = Drag.None;
        if (_crop == null) return;
        _crop = null;
        host.OnToolStateChanged();
    }

    // ---------------- gradient and bucket ----------------

    // On a mask the colours become greys of their luma, as the brushes paint there.
    internal static uint Tone(Layer l, uint c) => l.EditMask && l.HasMask ? Px.WithAlpha(Masks.Gray((byte)Px.Clamp(Px.Luma(c))), Px.A(c)) : c;

    void ApplyGradient(Document d)
    {
        var l = d.ActiveLayer!;
        if ((_end - _down).Length < 1) return;
        uint c0 = Tone(l, Px.FromColor(host.Fg));
        uint c1 = GradientMode == 1 ? Px.WithAlpha(c0, 0) : Tone(l, Px.FromColor(host.Bg));
        var before = d.Capture();
        var orig = l.Target;
        var grad = Gradient(d.Width, d.Height, _down, _end, GradientType, c0, c1);
        // The gradient goes over the layer, so a fade to transparent keeps what lies beneath it.
        l.SetTarget(Filters.Masked(orig, Raster.OverAll(orig, grad), d.Selection), true);
        Done(d, l);
        d.Record(l.EditMask ? "Gradient (mask)" : "Gradient", before, "◧");
    }

    /// <summary>
    /// A w × h gradient from c0 at a to c1 at b. Linear runs along a→b, radial grows with the
    /// distance from a, reflected mirrors the linear one about a. Example: halfway along a linear
    /// drag, t = 0.5 mixes the two colours evenly.
    /// </summary>
    static uint[] Gradient(int w, int h, Point a, Point b, int type, uint c0, uint c1)
    {
        var o = new uint[w * h];
        Vector ab = b - a;
        double len2 = ab.LengthSquared;
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                Vector ap = new Point(x + 0.5, y + 0.5) - a;
                double t = type == 1 ? Math.Sqrt(ap.LengthSquared / len2) : ap * ab / len2;
                if (type == 2) t = Math.Abs(t);
                o[y * w + x] = Px.Lerp(c0, c1, (float)Math.Clamp(t, 0, 1));
            }
        });
        return o;
    }

    // Fills the area of similar colour around p with the foreground. The area is the magic wand's,
    // found in the layer's own buffer or the composite, and the fill stays inside the selection.
    void Bucket(Document d, Point p)
    {
        var l = d.ActiveLayer;
        if (!At(d, p, out _) || !PrepareForPixelEdit(l)) return;
        var orig = l!.Target;
        var area = SelectionOps.MagicWand(SampleAll ? d.Flat : orig, d.Width, d.Height, (int)p.X, (int)p.Y, (int)BucketTolerance, BucketContiguous);
        uint col = Tone(l, Px.FromColor(host.Fg));
        var before = d.Capture();
        var filled = new uint[orig.Length];
        Parallel.For(0, orig.Length, i => filled[i] = area[i] == 0 ? orig[i] : Px.Over(orig[i], col, area[i] / 255.0));
        l.SetTarget(Filters.Masked(orig, filled, d.Selection), true);
        Done(d, l);
        d.Record(l.EditMask ? "Paint Bucket (mask)" : "Paint Bucket", before, "◧");
    }

    // Refreshes the composite, the thumbnails and the panels after a layer changed.
    static void Done(Document d, Layer l)
    {
        d.RenderAll();
        l.RefreshThumbnail(56);
        d.RefreshThumbnail();
        d.NotifyStructure();
    }

    // A new layer goes directly above the active one and becomes active.
    static void AddLayer(Document d, Layer l, string name, string icon)
    {
        var st = d.Capture();
        d.Layers.Insert(Math.Max(0, d.ActiveIndex), l);
        d.ActiveLayer = l;
        Done(d, l);
        d.Record(name, st, icon);
    }

    // ---------------- text ----------------

    TextBox? _box;
    Point _textAt;            // top-left of the text in document pixels
    Layer? _textLayer;        // the text layer being re-edited, hidden meanwhile
    bool _textWasVisible;

    public bool TextActive => _box != null;

    public void EditTextLayer(Layer l)
    {
        var d = host.ActiveDoc;
        if (d == null || l.Text is not TextSpec t) return;
        Tool = Tool.Text;
        FinishPending();
        d.ActiveLayer = l;
        FontName = t.Font; FontSize = t.Size; Bold = t.Bold; Italic = t.Italic;
        host.SetFg(t.Color);
        // The layer's pixels step aside while the editor shows its text in their place.
        _textWasVisible = l.Visible;
        l.Visible = false;
        d.RenderAll();
        OpenText(new Point(t.X, t.Y), t.Text, l);
    }

    void OpenText(Point at, string text, Layer? layer)
    {
        _textAt = at;
        _textLayer = layer;
        var box = _box = new TextBox
        {
            Text = text, AcceptsReturn = true, MinWidth = 24, Padding = new Thickness(0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, 128, 128, 128)),
        };
        // The window passes no keys on while a text box has focus, so commit and cancel are caught
        // on the box itself.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { CommitText(); e.Handled = true; }
            else if (e.Key == Key.Escape) { CancelText(); e.Handled = true; }
        };
        box.Loaded += (_, _) => { box.Focus(); box.CaretIndex = box.Text.Length; };
        host.TextHost.Children.Add(box);
        ApplyTextStyle();
        PositionTextBox();
        host.OnToolStateChanged();
    }

    // Removes the editor and brings back a re-edited layer's pixels.
    void CloseText()
    {
        host.TextHost.Children.Remove(_box);
        _box = null;
        if (_textLayer != null) _textLayer.Visible = _textWasVisible;
        Canvas.Focus();
    }

    /// <summary>
    /// Renders the text into a new text layer, or re-renders the layer being edited with a new
    /// TextSpec (a PSD keeps its original text block only while the spec is the same instance).
    /// </summary>
    public void CommitText()
    {
        if (_box is not TextBox box) return;
        var d = host.ActiveDoc;
        string s = box.Text;
        var l = _textLayer;
        CloseText();
        if (d != null && !string.IsNullOrWhiteSpace(s))
        {
            var spec = new TextSpec { Text = s, Font = FontName, Size = FontSize, Bold = Bold, Italic = Italic, Color = host.Fg, X = _textAt.X, Y = _textAt.Y };
            var px = Raster.Text(d.Width, d.Height, s, _textAt, new FontFamily(FontName), FontSize, Bold, Italic, host.Fg);
            if (l == null)
            {
                // The layer is named after its first line, as far as 30 characters.
                string name = s.Trim().Split('\n')[0].Trim();
                AddLayer(d, new Layer(name.Length > 30 ? name[..30] : name, d.Width, d.Height, px) { Text = spec }, "Type", "T");
            }
            else
            {
                var st = d.Capture();
                l.SetPixels(px, d.Width, d.Height);
                l.Text = spec;
                Done(d, l);
                d.Record("Edit Text", st, "T");
            }
        }
        else if (l != null) d?.RenderAll();
        host.OnToolStateChanged();
    }

    public void CancelText()
    {
        if (_box == null) return;
        var l = _textLayer;
        CloseText();
        if (l != null) host.ActiveDoc?.RenderAll();
        host.OnToolStateChanged();
    }

    /// <summary>Font, size at the current zoom, weight, slant and the foreground colour.</summary>
    public void ApplyTextStyle()
    {
        if (_box is not TextBox box) return;
        box.FontFamily = new FontFamily(FontName);
        // WPF refuses font sizes past about 35000.
        box.FontSize = Math.Min(35000, Math.Max(1, FontSize) * Canvas.Zoom);
        box.FontWeight = Bold ? FontWeights.Bold : FontWeights.Normal;
        box.FontStyle = Italic ? FontStyles.Italic : FontStyles.Normal;
        box.Foreground = box.CaretBrush = new SolidColorBrush(host.Fg);
    }

    public void PositionTextBox()
    {
        if (_box is not TextBox box) return;
        var s = Canvas.TranslatePoint(Canvas.ToScreen(_textAt), host.TextHost);
        // The border and the text view's inner margin come before the first letter.
        System.Windows.Controls.Canvas.SetLeft(box, s.X - 3);
        System.Windows.Controls.Canvas.SetTop(box, s.Y - 1);
    }

    // ---------------- shapes ----------------

    // Fill in the foreground, stroke in the background, as the option bar says. A line has no
    // fill and no toggles: it is always its stroke.
    (Brush? fill, Pen? pen) ShapePaint() => (
        ShapeFill && Tool != Tool.ShapeLine ? new SolidColorBrush(host.Fg) : null,
        ShapeStroke || Tool == Tool.ShapeLine ? new Pen(new SolidColorBrush(host.Bg), StrokeWidth) : null);

    void DrawShape(Document d)
    {
        var (fill, pen) = ShapePaint();
        if ((_end - _down).Length < 1 || (fill == null && pen == null)) return;
        var px = Raster.Shape(d.Width, d.Height, Raster.ShapeGeometry(Tool, _down, _end, CornerRadius), fill!, pen!);
        AddLayer(d, new Layer(ToolInfo.Name(Tool), d.Width, d.Height, px), ToolInfo.Name(Tool), "▢");
    }
}
