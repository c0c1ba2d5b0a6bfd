/*
 * Runs one interactive move, scale and rotate of the active layer or its selected region. Begin
 * splits the pixels into a raw float and, for a selection, a remainder, and builds three preview
 * bitmaps: everything beneath, the masked float, and everything on top. While the session is open,
 * callers change Sx, Sy, Angle and T, and M and Corners read them back. Commit pushes FloatPx, the
 * mask and the selection through that same matrix, writes them into the layer and document, and
 * records an undo step against the state captured in Begin. Cancel only re-renders, because Begin
 * never alters the document.
 */
using IxtaTor.Core;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxtaTor.Tools;

// A captured, interactive geometry-transform session: the active layer (or just the selected
// region) is lifted into a floating buffer, moved/scaled/rotated, and only baked into the
// layer's own pixels on Commit. Until then the layer keeps its original pixels, so a mask
// still lines up with them and Cancel restores everything.
//
// Model: the layer's visible output = Below (everything underneath) + the float's current
// transform + Above (everything on top). The live preview maps those three bitmaps through the
// canvas; Commit puts the transformed float back in place of the pixels it was lifted from.
public sealed class TransformSession
{
    public Layer Layer;
    public DocState Before;
    public uint[] FloatPx;          // transparent where the selection didn't cover the source
    public uint[] Remainder;        // selected-region session only: the area left behind
    public WriteableBitmap Below;   // group-clipped composite of all layers beneath
    public WriteableBitmap Float;   // the float, pre-masked, as it'll be when transformed
    public WriteableBitmap Above;   // group-clipped composite of all layers above (null if none)
    public Rect Bounds;             // float's own content bounds — source of every handle
    /// <summary>
    /// Scale and rotate act about Center. T is added after both, so it moves the result in canvas
    /// axes, not in the rotated frame.
    /// </summary>
    public double Sx = 1, Sy = 1, Angle;
    public Vector T;                // extra translation on top of the recentred scale/rotate
    public bool Handles;            // free transform with handles (true) vs a move or flip (false)
    public bool HadSelection;
    /// <summary>
    /// Canvas size at Begin; every buffer in Commit is sized from these.
    /// </summary>
    int _w, _h;

    public Point Center => new(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2);

    // The forward matrix for this transform — used both as the live preview and, on Commit,
    // as the matrix handed to the real pixel transform so preview and outcome never disagree.
    public Matrix M
    {
        // WPF Matrix operations append, so a point is moved to the origin, scaled, rotated, then
        // moved back and shifted by T. Example: Bounds (10,20,100,40) gives centre (60,40); with
        // Sx=2 the point (110,40) becomes (50,0), then (100,0), then (160,40).
        get
        {
            Point c = Center;
            var m = Matrix.Identity;
            m.Translate(-c.X, -c.Y);
            m.Scale(Sx, Sy);
            m.Rotate(Angle);
            m.Translate(c.X + T.X, c.Y + T.Y);
            return m;
        }
    }

    /// <summary>
    /// Exact comparisons, so any nonzero drift counts as a change and leads to a real Commit.
    /// </summary>
    public bool IsIdentity => Sx == 1 && Sy == 1 && Angle == 0 && T.X == 0 && T.Y == 0;

    public static TransformSession Begin(Document doc, bool handles)
    {
        Layer layer = doc.ActiveLayer;
        if (layer is null) return null;
        int w = doc.Width, h = doc.Height;
        var s = new TransformSession
        {
            Layer = layer, Before = doc.Capture(), Handles = handles, _w = w, _h = h
        };
        uint[] px = layer.Pixels;
        byte[] sel = doc.Selection;
        s.HadSelection = sel != null;
        if (sel != null)
        {
            s.FloatPx = new uint[px.Length];
            s.Remainder = new uint[px.Length];
            Parallel.For(0, px.Length, i =>
            {
                uint v = px[i];
                // Per pixel, selection value m splits alpha between float and remainder. Example:
                // a=200 and m=128 give 200*128/255=100 to the float and 200*127/255=99 to the
                // remainder, using integer division.
                int a = Px.A(v), m = sel[i];
                if (m == 0) { s.Remainder[i] = v; return; }
                s.FloatPx[i] = Px.WithAlpha(v, a * m / 255);
                s.Remainder[i] = Px.WithAlpha(v, a * (255 - m) / 255);
            });
            Int32Rect sb = doc.SelectionBounds;
            s.Bounds = new Rect(sb.X, sb.Y, sb.Width, sb.Height);
        }
        else
        {
            // Whole-layer session: the float shares the layer's own array, so Commit must build a
            // new array rather than write into it.
            s.FloatPx = px;
            Int32Rect tb = Transforms.OpaqueBounds(px, w, h);
            // Gives handles a nonzero box even when no pixel is opaque.
            if (RectUtil.IsEmptyRect(tb)) tb = new Int32Rect(0, 0, w, h); // fully transparent layer
            s.Bounds = new Rect(tb.X, tb.Y, tb.Width, tb.Height);
        }
        // Below and Above leave the active layer out; for a selection session the part left
        // behind is composited onto Below with the layer's opacity.
        int li = doc.ActiveIndex;
        var full = new Int32Rect(0, 0, w, h);
        var below = new uint[w * h];
        // Layers from li+1 onward go into below, and 0..li-1 into above, so the active layer is in
        // neither.
        Compositor.Composite(doc.Layers, w, h, full, below, null, li + 1, int.MaxValue, doc.Groups);
        // The enabled mask, applied to both preview parts below.
        uint[]? mask = layer.Mask != null && layer.MaskEnabled ? layer.Mask : null;
        if (s.Remainder != null)
        {
            float op = (float)layer.Opacity;
            uint[] rem = s.Remainder;
            Parallel.For(0, below.Length, i =>
            {
                // Only remainder pixels with a nonzero top byte are blended. The layer opacity and
                // an enabled mask are applied here because these pixels are baked into Below for
                // preview.
                uint v = mask == null ? rem[i] : Px.WithAlpha(rem[i], Px.A(rem[i]) * Masks.Value(mask[i]) / 255);
                if (v >> 24 != 0) below[i] = Px.Over(below[i], v, op);
            });
        }
        var above = new uint[w * h];
        if (li > 0) Compositor.Composite(doc.Layers, w, h, full, above, null, 0, li - 1, doc.Groups);
        s.Below = ToBitmap(below, w, h);
        s.Above = li > 0 ? ToBitmap(above, w, h) : null;
        // The float itself stays raw; only the preview bitmap has the layer mask applied.
        uint[] previewPx = s.FloatPx;
        // The mask is applied to the preview copy only. FloatPx stays unmasked, so Commit writes
        // raw pixels and the mask stays a separate layer property.
        if (mask != null)
        {
            previewPx = new uint[s.FloatPx.Length];
            var fp = s.FloatPx;
            Parallel.For(0, fp.Length, i => previewPx[i] =
                Px.WithAlpha(fp[i], Px.A(fp[i]) * Masks.Value(mask[i]) / 255));
        }
        s.Float = ToBitmap(previewPx, w, h);
        return s;
    }

    static WriteableBitmap ToBitmap(uint[] px, int w, int h)
    {
        // Pbgra32 holds premultiplied colour, so the pixels are written through WritePremul.
        var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
        // Locking the back buffer is needed before writing to it and marking a dirty rect; Unlock
        // then lets WPF present the new content.
        wb.Lock();
        Compositor.WritePremul(px, w, new Int32Rect(0, 0, w, h), wb.BackBuffer, wb.BackBufferStride);
        wb.AddDirtyRect(new Int32Rect(0, 0, w, h));
        wb.Unlock();
        return wb;
    }

    // Bounds corners through the current forward matrix — drawn as the handle overlay.
    public Point[] Corners()
    {
        // Each corner of the untransformed Bounds is mapped, in clockwise order starting top-left.
        Matrix m = M;
        return
        [
            m.Transform(Bounds.TopLeft), m.Transform(Bounds.TopRight),
            m.Transform(Bounds.BottomRight), m.Transform(Bounds.BottomLeft)
        ];
    }

    // Bake the transformed float back into the layer. A whole-layer session must get the
    // original mask transform too — otherwise (e.g. a 90° rotate, which doesn't map the layer
    // back onto itself) a layer-mask edit would silently stay behind. A selection-scoped session
    // keeps the layer's own mask exactly as it was.
    public void Commit(Document doc, string name)
    {
        // With nothing changed, no pixels are resampled and no undo step is recorded.
        if (IsIdentity) { Cancel(doc); return; }
        Matrix outM = M;
        // The output is the same canvas size, so content moved past the edges is lost.
        uint[] moved = Transforms.Affine(FloatPx, _w, _h, outM, _w, _h);
        uint[] result;
        if (Remainder != null)
        {
            // A clone keeps Remainder intact. The moved float is then drawn over it at full
            // strength, because layer opacity is applied when rendering, not baked into the
            // pixels.
            result = (uint[])Remainder.Clone();
            Parallel.For(0, result.Length, i =>
            {
                if (moved[i] >> 24 != 0) result[i] = Px.Over(result[i], moved[i], 1f);
            });
        }
        else result = moved;
        Layer.SetPixels(result, _w, _h);
        // Only a whole-layer session moves the mask.
        if (Layer.Mask != null && !HadSelection)
        {
            // Where the transformed mask has no coverage, it falls back to the mask's edge value.
            byte fill = Masks.EdgeValue(Layer.Mask, _w, _h);
            uint[] movedMask = Transforms.Affine(Layer.Mask, _w, _h, outM, _w, _h);
            var newMask = new uint[movedMask.Length];
            Parallel.For(0, movedMask.Length, i =>
            {
                int a = Px.A(movedMask[i]);
                // Uncovered areas blend toward fill. Example: fill 255, a=128 and mask value 0
                // give (0+255*127)/255=127.
                int v = (Masks.Value(movedMask[i]) * a + fill * (255 - a)) / 255;
                newMask[i] = Masks.Gray((byte)v);
            });
            Layer.SetMask(newMask);
        }
        if (HadSelection && doc.Selection != null)
        {
            // The selection is carried as white (RGB 0x00FFFFFF) with alpha = selection value,
            // transformed with the same matrix and read back from the alpha.
            byte[] sel = doc.Selection;
            var field = new uint[sel.Length];
            // The selection value rides in the top byte, so the same resampling that moves pixels
            // also moves the selection.
            for (int i = 0; i < field.Length; i++) field[i] = (uint)sel[i] << 24 | 0x00FFFFFF;
            uint[] movedSel = Transforms.Affine(field, _w, _h, outM, _w, _h);
            var newSel = new byte[sel.Length];
            for (int i = 0; i < newSel.Length; i++) newSel[i] = (byte)(movedSel[i] >> 24);
            doc.SetSelection(newSel);
        }
        // Rendering and thumbnails are refreshed before the undo step, which pairs the Begin-time
        // snapshot with the new state.
        doc.RenderAll();
        Layer.RefreshThumbnail(56);
        doc.RefreshThumbnail();
        doc.Record(name, Before, "⤧");
    }

    /// <summary>
    /// Begin never changed layer pixels, mask or selection, so dropping the preview and
    /// re-rendering restores the view.
    /// </summary>
    public void Cancel(Document doc) => doc.RenderAll();
}
