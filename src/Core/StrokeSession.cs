/*
 * Runs one brush stroke against a layer's pixels or its mask. The constructor snapshots the
 * target, and MoveTo turns pointer motion into evenly spaced dabs. Each dab either adds to a
 * per-pixel coverage buffer that ApplyCoverage re-applies over the snapshot, or edits the live
 * buffer directly through ApplyEffect. Every dab widens Total, the union of the touched
 * rectangles. A stroke ends with one of two calls: Cancel copies the snapshot back, while Commit,
 * for spot heal, first inpaints the covered area and then records the before and after pixels of
 * Total as one undo patch.
 */
using System;
using System.Windows;

namespace IxtaTor.Core;

// Brush settings. Hardness: the fraction of the radius that stays fully opaque; beyond it
// the stamp's edge ramps off to the radius. Opacity: the ceiling of the paint, erase and
// clone brushes. Flow: the coverage each dab adds (repeated dabs build up toward the
// ceiling). Spacing: how often a dab is stamped along a drag, as a fraction of the
// diameter. Strength: the effect brushes' intensity. SpongeSaturate: sponge adds vs
// removes saturation.
public sealed class BrushSettings
{
    public double Size = 40;
    public double Hardness = 0.75;
    public double Opacity = 1;
    public double Flow = 1;
    public double Spacing = 0.12;
    public double Strength = 0.5;
    public bool SpongeSaturate;
}

// Live brush stroke: dabs are laid down as the mouse moves, editing the target buffer
// (the selected layer or its mask) in place; Commit records the change as an undo patch.
public sealed class StrokeSession
{
    private readonly Document _doc;
    public readonly Layer Layer;                      // the target: a layer, or its mask
    /// <summary>
    /// Taken in the constructor before any dab and never written afterwards. Coverage blending, the
    /// clone and heal sources, Cancel and the undo patch's before-pixels all read it.
    /// </summary>
    private readonly uint[] _backup;                  // pre-stroke buffer of that target
    private readonly uint[] _px;                      // the live target buffer we paint into
    private readonly bool _isMask;
    // coverage brushes accumulate a per-pixel coverage (0–65535) and apply it over the
    // pre-stroke backup, so overlapping stamps never compound beyond BrushSettings.Opacity.
    private readonly ushort[] _cov;
    private readonly int _w, _h;
    private readonly StrokeKind _kind;
    private readonly BrushSettings _b;
    private readonly uint _color;
    /// <summary>
    /// Per-pixel selection weight from 0 to 255, taken from the document. When it is null, every
    /// pixel is edited at full weight.
    /// </summary>
    private readonly byte[] _sel;
    private readonly Vector _cloneOffset;   // clone / heal: source = backup[here + offset]
    private uint[] _smudge;                 // smudge tool carried-color accumulator
    private int _smudgeR;                   // radius the carry cache was built for
    public Int32Rect Total { get; private set; } = Int32Rect.Empty;

    private Point _last;
    /// <summary>
    /// The distance walked past the last stamped dab, handed on to the next MoveTo.
    /// </summary>
    private double _carry;
    /// <summary>
    /// Stays false until the first MoveTo, which stamps a single dab at the press point.
    /// </summary>
    private bool _started;

    public StrokeSession(Document doc, Layer layer, StrokeKind kind,
                         BrushSettings b, uint color, Vector cloneOffset)
    {
        _doc = doc; Layer = layer;
        _isMask = layer.EditMask; _px = layer.Target;
        // Mask mode rewrites the tool before it is stored. Erase becomes a black paint, and any
        // colour is reduced to the gray of its luma, so a mid-luma colour hides the layer only
        // partly.
        if (_isMask)
        {
            // On a mask, erasing means painting black (hide), everything else paints in gray.
            if (kind == StrokeKind.Erase) { kind = StrokeKind.Paint; color = 0xFF000000; }
            color = Masks.Gray((byte)Px.Clamp(Px.Luma(color)));
        }
        _kind = kind; _b = b; _color = color;
        _w = layer.Width; _h = layer.Height; _sel = doc.Selection;
        _cloneOffset = cloneOffset;
        // Cloned before the first dab, so the snapshot holds the pre-stroke pixels.
        _backup = (uint[])_px.Clone();
        // The coverage buffer exists only for coverage kinds; the effect brushes never read it.
        if (IsCoverage) _cov = new ushort[_w * _h];
    }

    // Brushes that accumulate a coverage buffer instead of applying an effect per dab.
    private bool IsCoverage => _kind is StrokeKind.Paint or StrokeKind.Erase
        or StrokeKind.Pencil or StrokeKind.Clone or StrokeKind.SpotHeal;

    /// <summary>
    /// Half the brush size, floored at 0.5 so that a zero size still stamps a pixel.
    /// </summary>
    private double Radius => Math.Max(0.5, _b.Size / 2);

    // Move the brush to pos: stamp dabs at `spacing` intervals along the drag.
    public Int32Rect MoveTo(Point p)
    {
        if (!_started)
        {
            _started = true;
            _last = p;
            // The smudge picks up the colours under its first dab and carries them along.
            if (_kind == StrokeKind.Smudge) InitSmudge(p);
            // The first call stamps at the press point with no carry, so the spacing of later dabs
            // is measured from this point.
            return Dab(p);
        }
        // Smudge stamps more densely than the brush spacing so the smear stays continuous.
        double spacing = Math.Max(1, _b.Size * _b.Spacing);
        if (_kind == StrokeKind.Smudge) spacing = Math.Max(1, _b.Size * 0.08);
        var delta = p - _last;
        double dist = delta.Length;
        var rect = Int32Rect.Empty;
        // A repeated position stamps nothing and leaves _last and _carry unchanged.
        if (dist < 1e-6) return rect;
        var dir = delta / dist;
        // Example: with size 40 and spacing 0.12, dabs fall every 4.8 px. From carry 0, a 10 px
        // move stamps at t = 4.8 and 9.6, and the loop exits at t = 14.4. That leaves a carry of
        // 10 − 9.6 = 0.4, so the next move starts at t = 4.4.
        double t = spacing - _carry;
        for (; t <= dist; t += spacing)
            rect = RectUtil.Union(rect, Dab(_last + dir * t));
        // Hand the leftover distance to the next move so the spacing stays even.
        _carry = dist - (t - spacing);
        _last = p;
        return rect;
    }

    // Alpha of one dab sample at `dist` from the dab centre — the stamp: fully opaque
    // out to hardness × radius, smoothstep to transparent at the radius. Pencil is the
    // exception: a hard disc, no soft ramp.
    private float DabAlpha(double dist)
    {
        double r = Radius;
        if (_kind == StrokeKind.Pencil)
            return dist <= r ? 1 : 0;
        double n = dist / r;
        if (n >= 1) return 0;
        // Hardness is capped at 0.99 so that the (1 − h) divisor below never reaches zero.
        double h = Math.Clamp(_b.Hardness, 0, 0.99);
        if (n <= h) return 1;
        // Example: with radius 20, hardness 0.75 and dist 17.5, n = 0.875 and t = 0.5, so the
        // smoothstep gives 0.5.
        double t = (n - h) / (1 - h);
        return (float)(1 - t * t * (3 - 2 * t));
    }

    // Stamp one dab; returns the dirty rect (empty if fully outside the canvas).
    private Int32Rect Dab(Point c)
    {
        // One extra pixel of margin keeps pixels whose centres lie just inside the radius within
        // the scanned rect.
        double r = Radius + 1;
        var rect = RectUtil.Clip(RectUtil.FromPoints(
            c.X - r, c.Y - r, c.X + r, c.Y + r), _w, _h);
        if (RectUtil.IsEmptyRect(rect)) return Int32Rect.Empty;
        // Total grows before any pixel test, so a dab whose pixels all end up at zero still marks
        // its rect for the undo patch.
        Total = RectUtil.Union(Total, rect);

        if (IsCoverage)
        {
            float amt = (float)(_kind == StrokeKind.Pencil ? 1 : _b.Flow);   // pencil: one hard pass per dab
            for (int y = rect.Y; y < rect.Y + rect.Height; y++)
                for (int x = rect.X; x < rect.X + rect.Width; x++)
                {
                    // Distances are measured to pixel centres, at x + 0.5 and y + 0.5.
                    double dist = Math.Sqrt(Math.Pow(x + 0.5 - c.X, 2) + Math.Pow(y + 0.5 - c.Y, 2));
                    float a = DabAlpha(dist) * amt;   // this dab's coverage here
                    if (a <= 0) continue;
                    // Accumulate by complementing the remaining headroom, so the coverage
                    // never exceeds full and repeated stamps converge toward it.
                    int idx = y * _w + x;
                    int cur = _cov[idx];
                    // Example: from cur = 0 with a = 0.5 the coverage becomes 32767. A second
                    // identical dab adds half of the remaining 32768, giving 49151, and further
                    // dabs approach 65535 without passing it.
                    _cov[idx] = (ushort)Math.Min(65535f, cur + (65535 - cur) * a);   // headroom-style accumulate
                }
            ApplyCoverage(rect);
        }
        else ApplyEffect(c, rect);
        return rect;
    }

    // Apply accumulated coverage into the target buffer: final amount = coverage × brush
    // opacity × selection, over the untouched backup (so nothing compounds).
    private void ApplyCoverage(Int32Rect rect)
    {
        var px = _px; float op = (float)_b.Opacity;
        for (int y = rect.Y; y < rect.Y + rect.Height; y++)
            for (int x = rect.X; x < rect.X + rect.Width; x++)
            {
                int i = y * _w + x;
                // Example: with Opacity 0.5, full coverage gives 0.5, so no amount of overlap
                // paints beyond half strength.
                float cov = _cov[i] / 65535f * op;           // op is the tool's ceiling; flow is per-dab and build-up
                if (_sel != null) cov *= _sel[i] / 255f;     // clip to the selection
                uint orig = _backup[i];
                if (cov <= 0) { px[i] = orig; continue; }    // untouched: restore the pre-stroke pixel
                switch (_kind)
                {
                    case StrokeKind.Erase: px[i] = Px.WithAlpha(orig, (int)(Px.A(orig) * (1 - cov) + 0.5f)); break;   // hide: lowers the alpha channel
                    // the repair preview: the spot darkened as a stand-in for the fill that runs on commit
                    case StrokeKind.SpotHeal: px[i] = Px.Over(orig, 0xFF1A1C22, MathF.Min(1, cov) * 0.6f); break;
                    case StrokeKind.Clone: // copy from the offset source, fixed from the stroke's start
                        // The source is always read from _backup and never from _px, so pixels
                        // cloned earlier in the same stroke are not cloned again.
                        int sx = (int)Math.Round(x + _cloneOffset.X); int sy = (int)Math.Round(y + _cloneOffset.Y);
                        if (sx < 0 || sy < 0 || sx >= _w || sy >= _h) px[i] = orig; // source off-canvas
                        else px[i] = Px.Lerp(orig, _backup[sy * _w + sx], cov);
                        break;
                    default: px[i] = Px.Over(orig, _color, cov); break;   // accumulated soft dabs of the chosen colour
                }
            }
    }

    // Seed the smudge's carried colours from the pixels under the first dab.
    private void InitSmudge(Point c)
    {
        // The carry window is a (2r+1)² square around the first dab and is sized only once. Later
        // dabs index it relative to their own centre, so the window travels with the brush.
        _smudgeR = (int)Math.Ceiling(Radius);
        int size = _smudgeR * 2 + 1;
        _smudge = new uint[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Edge samples clamp to the canvas border, so a stroke that starts near an edge
                // carries the border colours.
                int sx = Math.Clamp((int)c.X - _smudgeR + x, 0, _w - 1);
                int sy = Math.Clamp((int)c.Y - _smudgeR + y, 0, _h - 1);
                _smudge[y * size + x] = _px[sy * _w + sx];
            }
    }

    // Tonal / detail / smudge / healing effects for one dab, applied to the live buffer,
    // so each dab reacts to what earlier dabs of the stroke have already done.
    private void ApplyEffect(Point c, Int32Rect rect)
    {
        var px = _px; float op = (float)_b.Strength;   // the effect brushes' intensity

        // snapshot for neighbourhood reads (blur / sharpen)
        // -- restricted to the dab's own rect so each dab snapshots a small window, not the whole canvas
        uint[] snap = null;
        // Reads come from this copy rather than the live buffer. Each pixel's 3×3 average
        // therefore uses the values from before this dab changed its neighbours.
        if (_kind is StrokeKind.Blur or StrokeKind.Sharpen)
        {
            snap = new uint[rect.Width * rect.Height];
            for (int row = 0; row < rect.Height; row++) Array.Copy(px, (rect.Y + row) * _w + rect.X, snap, row * rect.Width, rect.Width);
        }

        // Healing: the per-channel mean difference between target and source over the dab,
        // added to the source so the copied texture takes on the surrounding tone.
        double kdr = 0, kdg = 0, kdb = 0;
        double hdr = 0, hdg = 0, hdb = 0;
        double hsr = 0, hsg = 0, hsb = 0;
        int hn = 0;
        // The sums cover every rect pixel whose source is on canvas, with no weighting by the dab
        // shape. The target side reads the live buffer, so tone left by earlier heal dabs counts.
        // Example: a target mean red of 150 against a source mean of 120 gives kdr = +30.
        if (_kind == StrokeKind.Heal)
        {
            for (int y = rect.Y; y < rect.Y + rect.Height; y++)
                for (int x = rect.X; x < rect.X + rect.Width; x++)
                {
                    int sx = (int)Math.Round(x + _cloneOffset.X), sy = (int)Math.Round(y + _cloneOffset.Y);
                    if (sx >= 0 && sy >= 0 && sx < _w && sy < _h)
                    {
                        uint src = _backup[sy * _w + sx];
                        uint tgt = px[y * _w + x];
                        hsr += Px.R(src); hsg += Px.G(src); hsb += Px.B(src);
                        hdr += Px.R(tgt); hdg += Px.G(tgt); hdb += Px.B(tgt);
                        hn++;
                    }
                }
            if (hn > 0)
            {
                kdr = (hdr - hsr) / hn;
                kdg = (hdg - hsg) / hn;
                kdb = (hdb - hsb) / hn;
            }
        }

        // Only meaningful for smudge; for the other tools _smudgeR is 0.
        int sr = _smudgeR * 2 + 1;
        for (int y = rect.Y; y < rect.Y + rect.Height; y++)
            for (int x = rect.X; x < rect.X + rect.Width; x++)
            {
                double dist = Math.Sqrt(Math.Pow(x + 0.5 - c.X, 2) + Math.Pow(y + 0.5 - c.Y, 2));
                float a = DabAlpha(dist);
                if (a <= 0) continue;
                int i = y * _w + x;
                if (_sel != null) a *= _sel[i] / 255f;   // clip to the selection
                if (a <= 0) continue;
                uint orig = px[i];
                switch (_kind)
                {
                    case StrokeKind.Blur:
                    case StrokeKind.Sharpen:
                        // alpha-weighted 3x3 average of the dab's snapshot; blur moves toward it,
                        // sharpen pushes away from it.
                        int sp = rect.X;               // snap stored only rect wide
                        int tp = rect.Y;
                        double wt = 0, sumR = 0, sumG = 0, sumB = 0;
                        int cnt = 0;
                        for (int ky = -1; ky <= 1; ky++)
                            for (int kx = -1; kx <= 1; kx++)
                            {
                                // Neighbours outside the dab's rect clamp to its edge, so the
                                // snapshot is never indexed out of range.
                                int nx = Math.Min(Math.Max(x - sp + kx, 0), rect.Width - 1);
                                int ny = Math.Min(Math.Max(y - tp + ky, 0), rect.Height - 1);
                                uint s = snap[ny * rect.Width + nx];
                                double sA = Px.A(s);
                                wt += sA; sumR += Px.R(s) * sA; sumG += Px.G(s) * sA; sumB += Px.B(s) * sA;
                                cnt++;
                            }
                        if (wt <= 0) continue;
                        // Colour is weighted by each neighbour's alpha, so transparent pixels
                        // don't pull the average toward their hidden colour. The alpha is the
                        // plain mean of the nine samples, and a pixel whose nine neighbours are
                        // all transparent was skipped above.
                        uint avg = Px.Pack(Px.Clamp(wt / cnt), Px.Clamp(sumR / wt), Px.Clamp(sumG / wt), Px.Clamp(sumB / wt));
                        if (_kind == StrokeKind.Blur) px[i] = Px.Lerp(orig, avg, a * op);
                        else
                        {
                            // Sharpen adds the pixel's difference from the local average, scaled
                            // by up to 1.2, and keeps the alpha.
                            double f = a * op * 1.2;
                            px[i] = Px.Pack(Px.A(orig),
                                Px.Clamp(Px.R(orig) + (Px.R(orig) - Px.R(avg)) * f),
                                Px.Clamp(Px.G(orig) + (Px.G(orig) - Px.G(avg)) * f),
                                Px.Clamp(Px.B(orig) + (Px.B(orig) - Px.B(avg)) * f));
                        }
                        break;

                    case StrokeKind.Smudge:
                        // Blend the pixel toward the carried colour, then let the carried colour
                        // pick up some of the result. _smudge is a window around the dab centre,
                        // seeded at stroke start (InitSmudge).
                        int dx = x - ((int)c.X - _smudgeR), dy = y - ((int)c.Y - _smudgeR);
                        if (dx < 0 || dy < 0 || dx >= sr || dy >= sr) continue;   // outside the sample window
                        int li = dy * sr + dx;
                        uint carried = _smudge[li];
                        uint val = Px.Lerp(orig, carried, a * op);
                        px[i] = val;
                        // Example: strength 0.5 gives a rate of 0.2 + 0.5 × 0.3 = 0.35. Lower
                        // strength makes the carried colour take up the result faster.
                        _smudge[li] = Px.Lerp(carried, val, 0.2f + (1 - op) * 0.3f);
                        break;

                    case StrokeKind.Dodge:
                        // 0.25 max lighten per dab at full strength.
                        double gain = a * op * 0.25;
                        px[i] = Px.Pack(Px.A(orig), Px.Clamp(Px.R(orig) + (255 - Px.R(orig)) * gain),
                                        Px.Clamp(Px.G(orig) + (255 - Px.G(orig)) * gain),
                                        Px.Clamp(Px.B(orig) + (255 - Px.B(orig)) * gain));
                        break;
                    case StrokeKind.Burn:
                        // Example: at a = 1 and strength 0.5, k = 0.875, so red 100 becomes about
                        // 88.
                        double k = 1 - a * op * 0.25;
                        px[i] = Px.Pack(Px.A(orig), Px.Clamp(Px.R(orig) * k),
                                        Px.Clamp(Px.G(orig) * k), Px.Clamp(Px.B(orig) * k));
                        break;
                    case StrokeKind.Sponge:
                        // 0.2 cap on the saturation change per dab.
                        double L = Px.Luma(orig); double t = (_b.SpongeSaturate ? 1 : -1) * a * op * 0.2;
                        px[i] = Px.Pack(Px.A(orig), Px.Clamp(Px.R(orig) + (Px.R(orig) - L) * t),
                                        Px.Clamp(Px.G(orig) + (Px.G(orig) - L) * t),
                                        Px.Clamp(Px.B(orig) + (Px.B(orig) - L) * t));
                        break;
                    case StrokeKind.Heal:
                        // The heal blend uses the dab shape times a fixed 0.85 and ignores the
                        // brush strength. Pixels whose source falls off canvas are left as they
                        // are.
                        int tx = (int)Math.Round(x + _cloneOffset.X), ty = (int)Math.Round(y + _cloneOffset.Y);
                        if (tx >= 0 && ty >= 0 && tx < _w && ty < _h)
                        {
                            // clone-style: sample the pre-stroke source at the offset, shifted by
                            // the tone difference measured above.
                            uint src = _backup[ty * _w + tx];
                            var hSrc = Px.Pack(Px.A(src), Px.Clamp(Px.R(src) + kdr), Px.Clamp(Px.G(src) + kdg), Px.Clamp(Px.B(src) + kdb));
                            px[i] = Px.Lerp(orig, hSrc, a * 0.85f);
                        }
                        break;
                }
            }
    }

    // Spot heal on commit: the area the stroke covered (grown a little) is inpainted from
    // its surroundings, clipped to the selection, and the stroke's box widens to the repair.
    private void HealSpot()
    {
        // The covered area: everything the stroke's coverage touched.
        var healed = new byte[_w * _h];
        for (int y = Total.Y; y < Total.Y + Total.Height; y++)
            for (int x = Total.X; x < Total.X + Total.Width; x++)
            {
                int i = y * _w + x;
                // Coverage maps to a mask byte by dividing by 128, so coverage of 32640 or more
                // becomes 255, and 12800 becomes 100.
                if (_cov[i] > 0) healed[i] = (byte)Math.Min(255, _cov[i] / 128);
            }
        healed = SelectionOps.Grow(healed, _w, _h, 2);   // the firm core plus a pass of reach
        // The inpaint works from the pre-stroke backup, so the darkened preview never feeds the
        // repair.
        var fill = Inpaint.Fill(_backup, _w, _h, healed);
        // The write box is Total padded by 3 px on each side and clipped to the canvas, so it
        // reaches past the 2 px growth.
        var box = RectUtil.Clip(new Int32Rect(
            Total.X - 3, Total.Y - 3, Total.Width + 6, Total.Height + 6), _w, _h);
        for (int y = box.Y; y < box.Y + box.Height; y++)
            for (int x = box.X; x < box.X + box.Width; x++)
            {
                int i = y * _w + x;
                // With a selection, each pixel blends from backup to fill by its selection weight.
                // Unselected pixels therefore return to their pre-stroke values, preview included.
                _px[i] = _sel == null ? fill[i] : Px.Lerp(_backup[i], fill[i], _sel[i] / 255f);
            }
        Total = box;   // record the repair's box instead of the drag's own box
        _doc.Render(box);
    }

    public void Cancel()
    {
        // Copies the whole snapshot back and re-renders the entire document, not just Total.
        Array.Copy(_backup, _px, _backup.Length);
        _doc.RenderAll();
    }

    public void Commit(string name)
    {
        // A stroke that never touched the canvas records no undo step.
        if (RectUtil.IsEmptyRect(Total)) return;
        // HealSpot must run before the extraction because it rewrites pixels and widens Total.
        // Extracting first would leave the repair out of the patch.
        if (_kind == StrokeKind.SpotHeal) HealSpot();
        var before = PixelPatch.Extract(_backup, _w, Total);   // _backup / _px: the edited buffer — a mask in mask mode
        var after = PixelPatch.Extract(_px, _w, Total);
        // Mask edits get a name suffix and the mask flag, so the undo step targets the mask
        // buffer.
        _doc.RecordPatch(_isMask ? name + " (mask)" : name, Layer, Total, before, after, "✎", _isMask);
        Layer.RefreshThumbnail(56);
        _doc.RefreshThumbnail();
    }
}
