/*
 * Carries every canvas tool of the editor. The canvas hands it each press, drag, release and
 * capture loss in screen and document coordinates, the window hands it keys first, and the option
 * bar reads and writes the tool settings kept here. A press picks what the drag does from the
 * active tool: a brush stroke, a move, a selection outline, a crop box, a gradient line or a
 * shape; the release turns it into one undo step. Pending work (a free transform, a text edit, a
 * drag) is committed by FinishPending before anything else changes the document. This file holds
 * the routing, keys, cursors, overlays, selections, brushes and the move tool; the free
 * transform, crop, gradient, bucket, text and shapes are in ToolController.Edits.cs.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IxtaTor.Core;
using IxtaTor.UI;

namespace IxtaTor.Tools;

public sealed partial class ToolController
{
    // What the left button is doing between its press and its release.
    enum Drag { None, Stroke, Move, Transform, Marquee, Lasso, Crop, Pick, Gradient, Shape }

    readonly IEditorHost host;
    Tool _tool;
    Drag _drag;
    /// <summary>
    /// Document points: the press, the latest pointer position, and the constrained far end of a
    /// marquee, gradient or shape drag.
    /// </summary>
    Point _down, _last, _end;
    SelectMode _mode;                 // how the outline being drawn combines with the selection
    StrokeSession? _stroke;
    Point? _lastPaint, _cloneSrc;     // end of the last stroke (Shift-click lines), Alt-click source
    List<Point>? _lasso, _poly;       // freehand outline being dragged; polygon being clicked

    public ToolController(IEditorHost host) => this.host = host;

    public CanvasView Canvas { get; set; } = null!;
    public event Action? ToolChanged;

    public Tool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            // The old tool's work lands first; a crop box belongs to the crop tool and goes with it.
            FinishPending();
            if (_crop != null) { _crop = null; Canvas.InvalidateVisual(); }
            _tool = value;
            ToolChanged?.Invoke();
        }
    }

    /// <summary>The one brush every painting and retouching tool shares.</summary>
    public BrushSettings CurrentBrush { get; } = new();
    /// <summary>The open move or free transform; Handles is true for a free transform.</summary>
    public TransformSession? Xf { get; private set; }
    public bool SpaceHeld { get; set; }
    /// <summary>A drag is under way, so history must not move beneath it.</summary>
    public bool Busy => _drag != Drag.None;
    public bool HasAntsPreview => _drag is Drag.Marquee or Drag.Lasso || _poly != null;

    // ---- tool options, read and written by the option bar ----
    public bool AutoSelect { get; set; }
    public SelectMode SelMode { get; set; }
    public double Feather { get; set; }
    public int WandTolerance { get; set; } = 32;
    public bool WandContiguous { get; set; } = true;
    public bool SampleAll { get; set; }
    /// <summary>Ratio is width / height; 0 leaves the box free and -1 takes the canvas's own.</summary>
    public static readonly (string Label, double Ratio)[] CropRatios =
        { ("Free", 0), ("Original", -1), ("1:1", 1), ("4:3", 4 / 3.0), ("3:2", 1.5), ("16:9", 16 / 9.0) };
    public int CropRatio { get; set; }
    public int GradientType { get; set; }        // 0 linear, 1 radial, 2 reflected
    public int GradientMode { get; set; }        // 0 foreground → background, 1 foreground → transparent
    public double BucketTolerance { get; set; } = 32;
    public bool BucketContiguous { get; set; } = true;
    public string FontName { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 72;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool ShapeFill { get; set; } = true;
    public bool ShapeStroke { get; set; }
    public double StrokeWidth { get; set; } = 4;
    public double CornerRadius { get; set; }

    // ---------------- pending work ----------------

    public void FinishPending()
    {
        if (_drag != Drag.None) EndDrag();
        if (Xf != null) CommitTransform();
        if (TextActive) CommitText();
        // An unclosed polygon is only an outline in progress; it is dropped, not turned into a selection.
        if (_poly != null) { _poly = null; Canvas.InvalidateVisual(); }
    }

    public void OnDocumentSwitched()
    {
        // The crop box, the clone source and the line start were points on the old canvas.
        _crop = null;
        _cloneSrc = _lastPaint = null;
        host.OnToolStateChanged();
    }

    /// <summary>
    /// Settles pending work, then says whether the layer's pixels (or the mask being edited) may
    /// change, with a message when not. Adjustment layers have only their mask to paint, and text
    /// layers must be rasterized first so their pixels keep matching their text.
    /// </summary>
    public bool PrepareForPixelEdit(Layer? l)
    {
        FinishPending();
        string? why = l == null ? "Select a layer first"
            : l.Locked ? "“" + l.Name + "” is locked"
            : !l.Visible ? "“" + l.Name + "” is hidden"
            : l.EditMask && l.HasMask ? null
            : l.IsAdjustmentLike ? "Adjustment layers are edited through their mask"
            : l.IsText || l.Psd?.KindLabel != null ? "Rasterize “" + l.Name + "” first (Layer ▸ Rasterize layer)"
            : null;
        if (why != null) host.Toast(why);
        return why == null;
    }

    public void Deselect()
    {
        var d = host.ActiveDoc;
        if (d == null || !d.HasSelection) return;
        FinishPending();
        var st = d.Capture();
        d.SetSelection(null);
        d.Record("Deselect", st, "⬚");
    }

    // ---------------- mouse ----------------

    public void MouseDown(Point screen, Point p, ModifierKeys mods, int clicks)
    {
        var d = host.ActiveDoc;
        if (d == null) return;
        _down = _last = _end = p;
        bool shift = mods.HasFlag(ModifierKeys.Shift), alt = mods.HasFlag(ModifierKeys.Alt);
        // An open transform takes every press, whatever the tool.
        if (Xf != null) { XfDown(screen, p); return; }
        switch (Tool)
        {
            case Tool.Move: MoveDown(d, p); break;
            case Tool.MarqueeRect or Tool.MarqueeEllipse or Tool.Lasso:
                _mode = ModeFor(mods);
                _lasso = [p];
                _drag = Tool == Tool.Lasso ? Drag.Lasso : Drag.Marquee;
                break;
            case Tool.PolyLasso: PolyDown(screen, p, mods, clicks); break;
            case Tool.MagicWand:
                if (!At(d, p, out _)) break;
                _mode = ModeFor(mods);
                var l = d.ActiveLayer;
                Select(d, SelectionOps.MagicWand(SampleAll || l == null ? d.Flat : l.Pixels, d.Width, d.Height, (int)p.X, (int)p.Y, WandTolerance, WandContiguous));
                break;
            case Tool.Crop: CropDown(screen, p, clicks); break;
            case Tool.Eyedropper: Pick(d, p, alt); _drag = Drag.Pick; break;
            case Tool.Gradient: if (PrepareForPixelEdit(d.ActiveLayer)) _drag = Drag.Gradient; break;
            case Tool.Bucket: Bucket(d, p); break;
            case Tool.Text: if (TextActive) CommitText(); else OpenText(p, "", null); break;
            case Tool.ShapeRect or Tool.ShapeEllipse or Tool.ShapeLine: _drag = Drag.Shape; break;
            case Tool.Hand or Tool.Zoom: break;   // the canvas pans and zooms itself
            default: StrokeDown(d, p, shift, alt); break;
        }
    }

    public void MouseMove(Point screen, Point p, ModifierKeys mods, bool dragging)
    {
        _last = p;
        var d = host.ActiveDoc;
        if (d == null) return;
        bool shift = mods.HasFlag(ModifierKeys.Shift);
        switch (_drag)
        {
            case Drag.Stroke: d.Render(_stroke!.MoveTo(p)); break;
            // Enter may have applied the move mid-drag; the rest of the drag then does nothing.
            case Drag.Move: if (Xf != null) Xf.T = p - _down; break;
            case Drag.Transform: XfDrag(p, shift); break;
            case Drag.Lasso: _lasso!.Add(p); break;
            case Drag.Crop: CropDrag(d, p); break;
            case Drag.Pick: Pick(d, p, mods.HasFlag(ModifierKeys.Alt)); break;
            // Shift squares a box and snaps a line to 45°.
            case Drag.Marquee or Drag.Gradient or Drag.Shape:
                _end = !shift ? p : _drag == Drag.Gradient || Tool == Tool.ShapeLine ? Snap45(_down, p) : Square(_down, p);
                break;
        }
    }

    public void MouseUp(Point screen, Point p, ModifierKeys mods)
    {
        if (p != _last) MouseMove(screen, p, mods, true);
        EndDrag();
    }

    /// <summary>Also follows every MouseUp, when nothing is left to end.</summary>
    public void CaptureLost()
    {
        if (_drag != Drag.None) EndDrag();
    }

    void EndDrag()
    {
        var drag = _drag;
        _drag = Drag.None;
        var d = host.ActiveDoc;
        if (d == null) return;
        switch (drag)
        {
            case Drag.Stroke:
                _stroke!.Commit(ToolInfo.Name(Tool));
                _stroke = null;
                _lastPaint = _last;
                break;
            case Drag.Move: CommitTransform(); break;
            case Drag.Marquee:
                var dragged = RectUtil.FromPoints(_down.X, _down.Y, _end.X, _end.Y);
                var r = RectUtil.Clip(dragged, d.Width, d.Height);
                // A click without a drag deselects, as a click of any selection tool outside does.
                if ((_end - _down).Length < 1) { if (_mode == SelectMode.New) Deselect(); }
                else if (!RectUtil.IsEmptyRect(r))
                    Select(d, Tool == Tool.MarqueeEllipse ? SelectionOps.Ellipse(d.Width, d.Height, dragged) : SelectionOps.Rect(d.Width, d.Height, r));
                break;
            case Drag.Lasso:
                if (_lasso!.Count > 2) Select(d, SelectionOps.Polygon(d.Width, d.Height, _lasso));
                else if (_mode == SelectMode.New) Deselect();
                _lasso = null;
                break;
            case Drag.Crop:
                if (_crop is Rect c && (c.Width < 1 || c.Height < 1)) _crop = null;
                host.OnToolStateChanged();
                break;
            case Drag.Gradient: ApplyGradient(d); break;
            case Drag.Shape: DrawShape(d); break;
        }
    }

    // ---------------- keys ----------------

    /// <summary>Enter, Esc and Backspace for the transform, the polygon and the crop box.</summary>
    public bool KeyDown(Key key, ModifierKeys mods)
    {
        if (Xf != null && key is Key.Enter or Key.Escape)
        {
            if (key == Key.Enter) CommitTransform(); else CancelTransform();
            return true;
        }
        if (_poly != null && key is Key.Enter or Key.Escape or Key.Back)
        {
            if (key == Key.Enter) ClosePoly();
            else if (key == Key.Escape || _poly.Count == 1) _poly = null;
            else _poly.RemoveAt(_poly.Count - 1);
            Canvas.InvalidateVisual();
            return true;
        }
        if (_crop != null && key is Key.Enter or Key.Escape)
        {
            if (key == Key.Enter) ApplyCrop(); else CancelCrop();
            return true;
        }
        return false;
    }

    // ---------------- cursor and overlay ----------------

    public Cursor CursorFor(Point? screen)
    {
        if (screen is not Point s) return Cursors.Arrow;
        if (Xf is { Handles: true } x)
        {
            int i = HitHandle(Screen(x.Corners()), s);
            return i >= 0 ? SizeCursor(i) : InsideXf(x, Canvas.ToDoc(s)) ? Cursors.SizeAll : Cursors.Cross;
        }
        if (_crop is Rect c && Tool == Tool.Crop)
        {
            int i = HitHandle(Screen(Corners(c)), s);
            if (i >= 0) return SizeCursor(i);
            if (c.Contains(Canvas.ToDoc(s))) return Cursors.SizeAll;
        }
        return Tool switch
        {
            Tool.Move => Cursors.SizeAll,
            Tool.Text => Cursors.IBeam,
            // Brush tools show the canvas's size ring instead of a pointer.
            _ when ToolInfo.IsBrushLike(Tool) => Cursors.None,
            _ => Cursors.Cross,
        };
    }

    /// <summary>Drawn in screen space over the selection ants, under the brush ring.</summary>
    public void DrawOverlay(DrawingContext dc, CanvasView v)
    {
        var d = v.Doc;
        if (d == null) return;
        if (Xf is { Handles: true } x) DrawBox(dc, Screen(x.Corners()));
        if (_crop is Rect c)
        {
            var sc = Screen(Corners(c));
            // The part that will be cut away is dimmed.
            var canvas = new Rect(v.ToScreen(new Point(0, 0)), v.ToScreen(new Point(d.Width, d.Height)));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), null,
                new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(canvas), new RectangleGeometry(new Rect(sc[0], sc[2]))));
            DrawBox(dc, sc);
        }
        switch (_drag)
        {
            case Drag.Marquee:
                var box = new Rect(_down, _end);
                Ants(dc, v, Tool == Tool.MarqueeEllipse ? new EllipseGeometry(box) : new RectangleGeometry(box));
                break;
            case Drag.Lasso: Ants(dc, v, Polyline(_lasso!)); break;
            case Drag.Gradient:
                Point a = v.ToScreen(_down), b = v.ToScreen(_end);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), 3), a, b);
                dc.DrawLine(new Pen(Brushes.White, 1.2), a, b);
                dc.DrawEllipse(Brushes.White, new Pen(Brushes.Black, 1), a, 3.5, 3.5);
                dc.DrawEllipse(Brushes.White, new Pen(Brushes.Black, 1), b, 3.5, 3.5);
                break;
            case Drag.Shape:
                var (fill, pen) = ShapePaint();
                dc.PushTransform(new MatrixTransform(v.View));
                dc.DrawGeometry(fill, pen, Raster.ShapeGeometry(Tool, _down, _end, CornerRadius));
                dc.Pop();
                break;
        }
        // The polygon runs on to the pointer until it is closed.
        if (_poly != null) Ants(dc, v, Polyline([.. _poly, _last]));
    }

    // An outline in document units, drawn as marching ants about one screen pixel wide.
    static void Ants(DrawingContext dc, CanvasView v, Geometry g)
    {
        dc.PushTransform(new MatrixTransform(v.View));
        v.DrawAnts(dc, g, 1 / v.Zoom);
        dc.Pop();
    }

    static Geometry Polyline(List<Point> pts)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(pts[0], false, false);
            c.PolyLineTo(pts.Skip(1).ToList(), true, false);
        }
        return g;
    }

    // A box's outline and its eight handles, from its four screen corners.
    static void DrawBox(DrawingContext dc, Point[] c)
    {
        var dark = new Pen(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), 3);
        var light = new Pen(Brushes.White, 1);
        for (int i = 0; i < 4; i++) { dc.DrawLine(dark, c[i], c[(i + 1) % 4]); dc.DrawLine(light, c[i], c[(i + 1) % 4]); }
        foreach (var h in HandlePoints(c)) dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1), new Rect(h.X - 4, h.Y - 4, 8, 8));
    }

    // ---------------- handles shared by the transform and the crop box ----------------

    /// <summary>
    /// Which side each handle sits on: the four corners clockwise from top-left, then the middles
    /// of the top, right, bottom and left edges.
    /// </summary>
    static readonly (int X, int Y)[] HandleSides = { (-1, -1), (1, -1), (1, 1), (-1, 1), (0, -1), (1, 0), (0, 1), (-1, 0) };

    static Point Mid(Point a, Point b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
    static Point[] HandlePoints(Point[] c) => [c[0], c[1], c[2], c[3], Mid(c[0], c[1]), Mid(c[1], c[2]), Mid(c[2], c[3]), Mid(c[3], c[0])];
    static Point[] Corners(Rect r) => [r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft];
    Point[] Screen(Point[] docPts) => docPts.Select(Canvas.ToScreen).ToArray();
    /// <summary>The handle within 7 screen pixels of s, or -1.</summary>
    static int HitHandle(Point[] corners, Point s) => Array.FindIndex(HandlePoints(corners), h => (h - s).Length <= 7);
    static Cursor SizeCursor(int i) => (HandleSides[i].X * HandleSides[i].Y) switch
    {
        1 => Cursors.SizeNWSE, -1 => Cursors.SizeNESW, _ => HandleSides[i].X == 0 ? Cursors.SizeNS : Cursors.SizeWE,
    };

    // ---------------- selections ----------------

    SelectMode ModeFor(ModifierKeys m) => (m & (ModifierKeys.Shift | ModifierKeys.Alt)) switch
    {
        ModifierKeys.Shift | ModifierKeys.Alt => SelectMode.Intersect,
        ModifierKeys.Shift => SelectMode.Add,
        ModifierKeys.Alt => SelectMode.Subtract,
        _ => SelMode,
    };

    // The new outline, feathered, joins the selection by the mode chosen at the press.
    void Select(Document d, byte[] sel)
    {
        if (Feather > 0) sel = SelectionOps.Feather(sel, d.Width, d.Height, Feather);
        var st = d.Capture();
        d.SetSelection(SelectionOps.Combine(d.Selection, sel, _mode));
        d.Record(ToolInfo.Name(Tool), st, "⬚");
    }

    void PolyDown(Point screen, Point p, ModifierKeys mods, int clicks)
    {
        if (_poly == null) { _mode = ModeFor(mods); _poly = [p]; return; }
        // A double-click, or a click back on the first point, closes the outline.
        if (clicks > 1 || (_poly.Count > 2 && (Canvas.ToScreen(_poly[0]) - screen).Length <= 7)) ClosePoly();
        else _poly.Add(p);
    }

    void ClosePoly()
    {
        var pts = _poly!;
        _poly = null;
        var d = host.ActiveDoc;
        if (d != null && pts.Count > 2) Select(d, SelectionOps.Polygon(d.Width, d.Height, pts));
    }

    static Point Square(Point a, Point p)
    {
        double s = Math.Max(Math.Abs(p.X - a.X), Math.Abs(p.Y - a.Y));
        return new(a.X + (p.X < a.X ? -s : s), a.Y + (p.Y < a.Y ? -s : s));
    }

    static Point Snap45(Point a, Point p)
    {
        var v = p - a;
        double ang = Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4)) * (Math.PI / 4);
        return a + new Vector(Math.Cos(ang), Math.Sin(ang)) * v.Length;
    }

    // ---------------- colour picking, brushes, move ----------------

    /// <summary>The pixel index under p, false when p is off the canvas.</summary>
    static bool At(Document d, Point p, out int i)
    {
        int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
        i = y * d.Width + x;
        return x >= 0 && y >= 0 && x < d.Width && y < d.Height;
    }

    // Picks the colour under p from the layer or the composite; transparent pixels give nothing.
    void Pick(Document d, Point p, bool background)
    {
        if (!At(d, p, out int i)) return;
        var l = d.ActiveLayer;
        uint v = (SampleAll || l == null ? d.Flat : l.Pixels)[i];
        if (Px.A(v) == 0) return;
        var c = Px.ToColor(v | 0xFF000000);
        if (background) host.SetBg(c); else host.SetFg(c);
    }

    void StrokeDown(Document d, Point p, bool shift, bool alt)
    {
        if (alt && Tool is Tool.Heal or Tool.Clone) { _cloneSrc = p; host.Toast("Source set"); return; }
        if (alt && Tool is Tool.Brush or Tool.Pencil) { Pick(d, p, false); return; }
        if (Tool is Tool.Heal or Tool.Clone && _cloneSrc == null) { host.Toast("Alt-click to set the source first"); return; }
        var l = d.ActiveLayer;
        if (!PrepareForPixelEdit(l)) return;
        // Clone and heal read from the source's offset to this press, fixed for the whole stroke.
        var offset = _cloneSrc is Point src ? src - p : default;
        // The tool names match the stroke kinds, except that the brush paints and the eraser erases.
        var kind = Tool switch { Tool.Brush => StrokeKind.Paint, Tool.Eraser => StrokeKind.Erase, _ => Enum.Parse<StrokeKind>(Tool.ToString()) };
        _stroke = new StrokeSession(d, l!, kind, CurrentBrush, Px.FromColor(host.Fg), offset);
        _drag = Drag.Stroke;
        // Shift-click runs a straight line on from where the last stroke ended.
        if (shift && _lastPaint is Point from) d.Render(_stroke.MoveTo(from));
        d.Render(_stroke.MoveTo(p));
    }

    void MoveDown(Document d, Point p)
    {
        if (AutoSelect && TopLayerAt(d, p) is Layer hit) d.ActiveLayer = hit;
        if (!PrepareForPixelEdit(d.ActiveLayer)) return;
        // The layer, or its selected pixels, float until the release commits them.
        Xf = TransformSession.Begin(d, false);
        if (Xf != null) _drag = Drag.Move;
    }

    // The topmost shown pixel layer with a visible pixel at p (index 0 is the top of the stack).
    static Layer? TopLayerAt(Document d, Point p)
    {
        if (!At(d, p, out int i)) return null;
        return d.Layers.FirstOrDefault(l => l.Visible && !l.IsAdjustmentLike && i < l.Pixels.Length && Px.A(l.Pixels[i]) > 0
            && (l.Mask == null || !l.MaskEnabled || Masks.Value(l.Mask[i]) > 0));
    }
}
