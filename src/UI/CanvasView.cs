/*
 * Draws the open document using the zoom and pan stored on the Document, so each document keeps
 * its own view. Mouse input becomes panning, zoom steps or calls into the tool controller. View
 * changes go through SetView, which stores the values, repaints and raises ViewChanged. Drawing
 * runs in this order: shadow, checkerboard, image, border, selection ants, tool overlay, brush
 * ring.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxtaTor.Core;
using IxtaTor.Tools;

namespace IxtaTor.UI;

/// <summary>The zoom/pan image canvas: checkerboard, shadow, float-layer surface, marching-ants selection
/// and brush cursor. All tool input is forwarded to <see cref="Ctl"/>.</summary>
public sealed class CanvasView : FrameworkElement
{
    static readonly ImageBrush CheckerBrush = UIx.Checker(8, false);
    /// <summary>
    /// Zoom presets that ZoomStep walks through, spanning the same 0.01–64 range that ZoomAt clamps
    /// to.
    /// </summary>
    static readonly double[] Steps = { .01,.02,.03,.05,.0667,.1,.125,.1667,.25,.3333,.5,.6667,1,1.5,2,3,4,5,6,8,12,16,24,32,48,64 };
    Document? _doc;
    public ToolController? Ctl;
    public event Action? ViewChanged;
    public event Action<Point?>? CursorMoved;
    public double AntOffset { get; private set; }
    Point? _mouse;
    readonly System.Windows.Threading.DispatcherTimer _ants;

    public CanvasView()
    {
        Focusable = true; FocusVisualStyle = null; ClipToBounds = true; SnapsToDevicePixels = true;
        _ants = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(110) };
        // The offset wraps at 8, the length of the 4-on, 4-off dash. With nothing to animate, the
        // timer keeps ticking but does not repaint.
        _ants.Tick += (_, _) => { if (_doc?.HasSelection == true || Ctl?.HasAntsPreview == true) { AntOffset = (AntOffset + 1) % 8; InvalidateVisual(); } };
        _ants.Start();
        AllowDrop = true;
    }

    public Document? Doc { get => _doc; set
        {
            if (ReferenceEquals(_doc, value)) return;
            if (_doc != null) { _doc.Rendered -= OnRendered; _doc.StructureChanged -= OnStructure; }
            _doc = value;
            // Fitting needs a laid-out size. A document assigned before layout is fitted later by
            // OnRenderSizeChanged.
            if (_doc != null) { _doc.Rendered += OnRendered; _doc.StructureChanged += OnStructure; if (!_doc.ViewInitialized && ActualWidth > 0) Fit(); }
            InvalidateVisual(); ViewChanged?.Invoke();
        } }
    void OnRendered(Int32Rect r) => InvalidateVisual();
    void OnStructure() => InvalidateVisual();

    public double Zoom => _doc?.Zoom ?? 1;
    Vector Pan => _doc?.Pan ?? default;
    public Matrix View => new(Zoom, 0, 0, Zoom, Pan.X, Pan.Y);

    /// <summary>
    /// Inverse of ToScreen: at zoom 2 and pan (10, 20), image point (5, 5) maps to screen (20, 30)
    /// and back.
    /// </summary>
    public Point ToDoc(Point s) => new((s.X - Pan.X) / Zoom, (s.Y - Pan.Y) / Zoom);
    public Point ToScreen(Point d) => new(d.X * Zoom + Pan.X, d.Y * Zoom + Pan.Y);
    public Point? MouseScreen => _mouse;

    public void Fit()
    {
        if (_doc == null || ActualWidth < 10 || ActualHeight < 10) return;
        double z = Math.Min((ActualWidth - 80) / _doc.Width, (ActualHeight - 80) / _doc.Height);
        // Below 1 the fitted zoom is kept. Above 1 it is floored to a whole number and capped at
        // 4, so a fit of 2.7 shows at 2 and 7.5 at 4. The 80 subtracted above leaves a 40-pixel
        // margin on each side.
        z = Math.Clamp(z, 0.01, Math.Max(1, Math.Floor(z))); if (z > 1) z = Math.Min(z, 4);
        SetView(z, new Vector((ActualWidth - _doc.Width * z) / 2, (ActualHeight - _doc.Height * z) / 2));
        // After this, resizes shift the view instead of refitting.
        _doc.ViewInitialized = true;
    }
    public void ActualPixels()
    {
        if (_doc == null) return;
        // Rounding the offset puts image pixels on whole device pixels at 100%.
        SetView(1, new Vector(Math.Round((ActualWidth - _doc.Width) / 2), Math.Round((ActualHeight - _doc.Height) / 2)));
    }
    void SetView(double z, Vector pan)
    {
        if (_doc == null) return;
        _doc.Zoom = z; _doc.Pan = pan;
        InvalidateVisual(); ViewChanged?.Invoke();
    }
    public void ZoomAt(Point s, double nz)
    {
        if (_doc == null) return;
        nz = Math.Clamp(nz, 0.01, 64);
        var dp = ToDoc(s);
        // Chooses the pan that keeps image point dp under screen point s. With s = (100, 100), dp
        // = (40, 40) and nz = 2, the pan becomes (20, 20).
        SetView(nz, new Vector(s.X - dp.X * nz, s.Y - dp.Y * nz));
    }
    public void ZoomStep(bool zoomIn, Point? at = null)
    {
        var p = at ?? new Point(ActualWidth / 2, ActualHeight / 2);
        // The 1.001 tolerance stops a zoom already on a step from picking that same step, so
        // zooming in from 1 gives 1.5. Past either end of the list, the defaults 64 and 0.01
        // apply.
        double z = Zoom; double next = zoomIn ? Steps.FirstOrDefault(s => s > z * 1.001, 64) : Steps.LastOrDefault(s => s < z / 1.001, 0.01);
        if (next == 0) next = zoomIn ? 64 : 0.01;
        ZoomAt(p, next);
    }
    public void PanBy(Vector v) { if (_doc != null) SetView(Zoom, Pan + v); }
    public void CenterOn(Point d) { if (_doc != null) SetView(Zoom, new Vector(ActualWidth / 2 - d.X * Zoom, ActualHeight / 2 - d.Y * Zoom)); }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (_doc != null && !_doc.ViewInitialized) Fit();
        else if (_doc != null && sizeInfo.PreviousSize.Width > 0)
        {
            // Half the change in size is added to the pan, so the image keeps its place relative
            // to the center.
            var d = new Vector((sizeInfo.NewSize.Width - sizeInfo.PreviousSize.Width) / 2, (sizeInfo.NewSize.Height - sizeInfo.PreviousSize.Height) / 2);
            SetView(Zoom, Pan + d);
        }
        ViewChanged?.Invoke();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Filling the whole area, even transparently, lets empty parts of the control receive
        // mouse input.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (_doc == null) return;
        double z = Zoom;
        // Nearest neighbor from 200% shows hard pixel edges; high quality smooths downscaling.
        RenderOptions.SetBitmapScalingMode(this, z >= 2 ? BitmapScalingMode.NearestNeighbor : z < 1 ? BitmapScalingMode.HighQuality : BitmapScalingMode.Linear);
        var doc = new Rect(Pan.X, Pan.Y, _doc.Width * z, _doc.Height * z);
        for (int k = 1; k <= 4; k++)
        {
            // Four rings grow by 3 pixels and drop by 1.5 per step, with alpha falling 21, 16, 11,
            // 6, to form a soft shadow.
            var r = doc; r.Inflate(k * 3, k * 3); r.Offset(0, k * 1.5);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb((byte)(26 - k * 5), 0, 0, 0)), null, r, k * 3, k * 3);
        }
        dc.DrawRectangle(CheckerBrush, null, doc);
        var xf = Ctl?.Xf;
        if (xf != null)
        {
            dc.DrawImage(xf.Below, doc);
            // The floating pixels are in image coordinates, so their own matrix is applied before
            // the view. The two pops undo opacity, then the transform.
            var m = xf.M; m.Append(View);
            dc.PushTransform(new MatrixTransform(m));
            dc.PushOpacity(xf.Layer.Opacity);
            dc.DrawImage(xf.Float, new Rect(0, 0, _doc.Width, _doc.Height));
            dc.Pop(); dc.Pop();
            if (xf.Above != null) dc.DrawImage(xf.Above, doc);
        }
        else dc.DrawImage(_doc.Display, doc);
        // Snap centers the 1-pixel border on device pixels so it draws crisp.
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)), 1), Snap(doc));
        if (_doc.SelectionOutline != null)
        {
            var xfm = View;
            if (xf != null && xf.HadSelection) { xfm = xf.M; xfm.Append(View); }
            // The pen is divided by the average scale so the line stays about one screen pixel
            // wide. At zoom 4 the determinant is 16, so the pen is 0.25 image units.
            double adet = Math.Sqrt(Math.Abs(xfm.Determinant));
            dc.PushTransform(new MatrixTransform(xfm));
            DrawAnts(dc, _doc.SelectionOutline, 1 / adet);
            dc.Pop();
        }
        Ctl?.DrawOverlay(dc, this);
        if (_mouse is { } mp && Ctl != null && ToolInfo.IsBrushLike(Ctl.Tool) && !Ctl.SpaceHeld && xf == null)
        {
            // The ring radius is half the brush size in screen pixels, at least 1.5. A crosshair
            // marks the center when the ring is small or the tool is Heal or Clone.
            double r = Math.Max(1.5, Ctl.CurrentBrush.Size / 2 * z);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), 2.5), mp, r, r);
            dc.DrawEllipse(null, new Pen(Brushes.White, 1.2), mp, r, r);
            if (r < 6 || Ctl.Tool is Tool.Heal or Tool.Clone)
            {
                var pen = new Pen(Brushes.White, 1);
                dc.DrawLine(pen, new Point(mp.X - 5, mp.Y), new Point(mp.X + 5, mp.Y));
                dc.DrawLine(pen, new Point(mp.X, mp.Y - 5), new Point(mp.X, mp.Y + 5));
            }
        }
    }
    static Rect Snap(Rect r) => new(Math.Round(r.X) + .5, Math.Round(r.Y) + .5, Math.Max(0, Math.Round(r.Width) - 1), Math.Max(0, Math.Round(r.Height) - 1));

    public void DrawAnts(DrawingContext dc, Geometry g, double thickness)
    {
        var penB = new Pen(Brushes.Black, thickness);
        // White dashes are drawn over a solid black stroke; shifting the dash offset by AntOffset
        // makes them march.
        var penW = new Pen(Brushes.White, thickness) { DashStyle = new DashStyle(new[] { 4.0, 4.0 }, AntOffset), DashCap = PenLineCap.Flat };
        dc.DrawGeometry(null, penB, g); dc.DrawGeometry(null, penW, g);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (_doc == null) return;
        var p = e.GetPosition(this);
        // The middle button always pans. The left button pans while space is held, or with the
        // Hand tool when no transform is active. The start point and origin are stored so each
        // move sets the pan directly.
        if (e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && (Ctl.SpaceHeld || (Ctl.Tool == Tool.Hand && Ctl.Xf == null))))
        {
            _panning = true; _panStart = p; _panOrigin = Pan; CaptureMouse(); UpdateCursor(); e.Handled = true; return;
        }
        if (e.ChangedButton == MouseButton.Left && Ctl.Tool == Tool.Zoom && Ctl.Xf == null)
        {
            // Alt zooms out, otherwise zooms in, around the click.
            ZoomStep(!Keyboard.Modifiers.HasFlag(ModifierKeys.Alt), p); e.Handled = true; return;
        }
        if (e.ChangedButton == MouseButton.Left)
        {
            CaptureMouse();
            Ctl.MouseDown(p, ToDoc(p), Keyboard.Modifiers, e.ClickCount);
            e.Handled = true;
        }
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        _mouse = p;
        if (_doc == null) return;
        // The pan is origin plus total offset since the press, so small errors don't build up.
        if (_panning) { SetView(Zoom, _panOrigin + (p - _panStart)); return; }
        // The last argument tells the tool whether this move is a drag that began with a press on
        // this control.
        Ctl.MouseMove(p, ToDoc(p), Keyboard.Modifiers, e.LeftButton == MouseButtonState.Pressed && IsMouseCaptured);
        CursorMoved?.Invoke(ToDoc(p));
        UpdateCursor();
        InvalidateVisual();
    }
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_doc == null) return;
        var p = e.GetPosition(this);
        // Releasing a pan returns early, so the tool never receives that mouse-up.
        if (_panning) { if (e.ChangedButton is MouseButton.Middle or MouseButton.Left) { _panning = false; ReleaseMouseCapture(); UpdateCursor(); } return; }
        if (e.ChangedButton == MouseButton.Left)
        {
            Ctl.MouseUp(p, ToDoc(p), Keyboard.Modifiers);
            // Releasing capture raises LostMouseCapture, so CaptureLost also follows every tool
            // mouse-up.
            ReleaseMouseCapture();
            InvalidateVisual();
        }
    }
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_panning) { _panning = false; UpdateCursor(); }
        // Any loss of capture ends a pan and notifies the controller.
        Ctl?.CaptureLost();
    }
    /// <summary>
    /// Clearing the pointer hides the brush ring.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); _mouse = null; CursorMoved?.Invoke(null); InvalidateVisual(); }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_doc == null) return;
        var p = e.GetPosition(this);
        var mods = Keyboard.Modifiers;
        // Shift scrolls sideways by 0.6 pixels per wheel unit. Otherwise each unit multiplies the
        // zoom by 1.0018, about 1.24 per 120-unit notch, around the pointer.
        if (mods.HasFlag(ModifierKeys.Shift)) { PanBy(new Vector(e.Delta * .6, 0)); }
        else { double f = Math.Pow(1.0018, e.Delta); ZoomAt(p, Zoom * f); }
        e.Handled = true;
    }

    bool _panning; Point _panStart; Vector _panOrigin;
    public void UpdateCursor()
    {
        if (Ctl == null) return;
        // Panning takes priority over the hand cursor, which takes priority over the tool's own
        // cursor.
        if (_panning) { Cursor = Cursors.SizeAll; return; }
        if (Ctl.SpaceHeld || (Ctl.Tool == Tool.Hand && Ctl.Xf == null)) { Cursor = Cursors.Hand; return; }
        Cursor = Ctl.CursorFor(_mouse);
    }
}
