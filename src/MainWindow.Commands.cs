/*
 * Runs the editor's menu commands against the active document `_active`. These cover adjustments
 * and filters through the `Dlg` helper, edits to the layer stack, building and changing
 * selections, and whole-document transforms. Almost every command follows the same order. It
 * checks guards with `RequireDoc` or `EditableLayer`, calls `Ctl.FinishPending`, takes a `Capture`
 * snapshot, mutates layers or the selection, refreshes with `Finish`, `RenderAll` or
 * `NotifyStructure`, and then calls `Record` with a name, the snapshot and a glyph. Because the
 * snapshot is taken before any mutation, a command that returns early never records a step. The
 * `_fg` and `_bg` colors are shared inputs for fills, strokes, gradient maps and color selection.
 */
using IxtaTor.Core;
using IxtaTor.Tools;
using IxtaTor.UI;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxtaTor
{
    public partial class MainWindow : Window, IEditorHost
    {
        /// <summary>
        /// The slider value arrives as a floating-point number and is cast to `int`, so levels
        /// range from 2 to 32.
        /// </summary>
        void AdjPosterize() => Dlg("Posterize", null, new[] { AdjustParam.S("l", "Levels", 2, 32, 6, 0) }, (c, p, w, h) => Adjustments.Posterize(p, (int)c["l"]));
        void AdjThreshold() => Dlg("Threshold", null, new[] { AdjustParam.S("t", "Threshold level", 1, 255, 128, 0) }, (c, p, w, h) => Adjustments.Threshold(p, (int)c["t"]));
        /// <summary>
        /// The two colors come from the current `_fg` and `_bg` when the dialog's callback runs,
        /// not from a copy stored with the step.
        /// </summary>
        void AdjGradientMap()
        {
            Dlg("Gradient Map", "Maps shadows to the foreground and highlights to the background color",
                new[] { AdjustParam.C("r", "Reverse", false), AdjustParam.S("m", "Mix", 0, 100, 100, 0, "%") },
                (c, p, w, h) =>
                {
                    // Reverse only swaps which color goes to shadows and which to highlights; the
                    // mapping routine is the same.
                    var map = c.B("r") ? Adjustments.GradientMap(p, _bg, _fg) : Adjustments.GradientMap(p, _fg, _bg);
                    // Mix turns the percentage into a 0–1 weight. For example, 50 gives 0.5, so
                    // each output pixel lies halfway between the original and the mapped color,
                    // and 100 gives the map alone.
                    float k = (float)(c["m"] / 100);
                    var o = new uint[p.Length];
                    // Results go into a fresh array `o`, so the input `p` is never modified.
                    Parallel.For(0, p.Length, i => o[i] = Px.Lerp(p[i], map[i], k));
                    return o;
                });
        }
        void AdjSepia() => Dlg("Sepia", null, new[] { AdjustParam.S("a", "Amount", 0, 100, 80, 0, "%") }, (c, p, w, h) => Adjustments.Sepia(p, c["a"]));

        /// <summary>
        /// The radius is passed as a fractional pixel value from 0.5 to 250, not rounded.
        /// </summary>
        void FGaussian() => Dlg("Gaussian Blur", null, new[] { AdjustParam.S("r", "Radius", 0.5, 250, 6, 1, "px") }, (c, p, w, h) => Filters.GaussianBlur(p, w, h, c["r"]));
        void FBox() => Dlg("Box Blur", null, new[] { AdjustParam.S("r", "Radius", 1, 100, 4, 0, "px") }, (c, p, w, h) => Filters.BoxBlur(p, w, h, (int)c["r"]));
        void FMotion() => Dlg("Motion Blur", null, new[] { AdjustParam.S("a", "Angle", -180, 180, 30, 0, "°"), AdjustParam.S("d", "Distance", 1, 200, 10, 0, "px") },
            (c, p, w, h) => Filters.MotionBlur(p, w, h, c["a"], (int)c["d"]));
        /// <summary>
        /// Radial and zoom blur share RadialBlur: the flag picks a spin around the centre or a
        /// zoom toward it.
        /// </summary>
        void FRadial() => Dlg("Radial Blur", "Spin around the centre", new[] { AdjustParam.S("a", "Amount", 1, 100, 20, 0) }, (c, p, w, h) => Filters.RadialBlur(p, w, h, c["a"], false));
        void FZoom() => Dlg("Zoom Blur", "Zoom toward the centre", new[] { AdjustParam.S("a", "Amount", 1, 100, 20, 0) }, (c, p, w, h) => Filters.RadialBlur(p, w, h, c["a"], true));
        void FTilt() => Dlg("Tilt-Shift", "A sharp horizontal band, blurred above and below",
            new[] { AdjustParam.S("r", "Blur radius", 1, 100, 10, 0, "px"), AdjustParam.S("f", "Focus position", 0, 100, 50, 0, "%"), AdjustParam.S("b", "Focus band", 1, 100, 20, 0, "%") },
            (c, p, w, h) => Filters.TiltShift(p, w, h, c["r"], c["f"], c["b"]));
        void FSharpen() => LayerOp("Sharpen", (p, w, h) => Filters.Sharpen(p, w, h));
        void FUnsharp() => Dlg("Unsharp Mask", null,
            new[] { AdjustParam.S("a", "Amount", 1, 500, 100, 0, "%"), AdjustParam.S("r", "Radius", 0.1, 100, 2, 1, "px"), AdjustParam.S("t", "Threshold", 0, 255, 1, 0) },
            (c, p, w, h) => Filters.UnsharpMask(p, w, h, c["a"], c["r"], (int)c["t"]));
        void FAddNoise() => Dlg("Add Noise", null,
            new[] { AdjustParam.S("a", "Amount", 1, 100, 10, 0, "%"), AdjustParam.C("m", "Monochromatic", true), AdjustParam.C("g", "Gaussian", true) },
            (c, p, w, h) => Filters.AddNoise(p, w, h, c["a"], c.B("m"), c.B("g")));
        void FMedian() => Dlg("Reduce Noise", "Median of each pixel's neighbourhood", new[] { AdjustParam.S("r", "Radius", 1, 20, 2, 0, "px") }, (c, p, w, h) => Filters.Median(p, w, h, (int)c["r"]));
        void FOil() => Dlg("Oil Paint", null, new[] { AdjustParam.S("r", "Radius", 1, 12, 4, 0, "px") }, (c, p, w, h) => Filters.OilPaint(p, w, h, (int)c["r"]));
        void FGlow() => Dlg("Glow", null, new[] { AdjustParam.S("r", "Radius", 1, 100, 10, 0, "px"), AdjustParam.S("s", "Strength", 1, 100, 40, 0, "%") },
            (c, p, w, h) => Filters.Glow(p, w, h, c["r"], c["s"]));
        /// <summary>
        /// A negative amount lightens the edges toward white instead of darkening them.
        /// </summary>
        void FVignette() => Dlg("Vignette", null,
            new[] { AdjustParam.S("a", "Amount", -100, 100, 50, 0, "%"), AdjustParam.S("s", "Size", 0, 100, 40, 0, "%"), AdjustParam.S("f", "Softness", 0, 100, 60, 0, "%") },
            (c, p, w, h) => Filters.Vignette(p, w, h, c["a"], c["s"], c["f"]));
        void FPixelate() => Dlg("Pixelate", null, new[] { AdjustParam.S("c", "Cell size", 2, 200, 10, 0, "px") }, (c, p, w, h) => Filters.Pixelate(p, w, h, (int)c["c"]));
        // Twirl, Pinch / Bulge and Wave read each slider from the dictionary by the key given in
        // AdjustParam.S.
        void FTwirl() => Dlg("Twirl", null, [AdjustParam.S("a", "Angle", -720, 720, 180, 0, "°")],
            (c, p, w, h) => Filters.Twirl(p, w, h, c["a"]));
        void FPinch() => Dlg("Pinch / Bulge", "Negative pinches, positive bulges", [AdjustParam.S("a", "Amount", -100, 100, 50, 0, "%")],
            (c, p, w, h) => Filters.Bulge(p, w, h, c["a"]));
        void FWave() => Dlg("Wave", null, [AdjustParam.S("a", "Amplitude", 1, 100, 10, 0, "px"), AdjustParam.S("l", "Wavelength", 4, 600, 80, 0, "px")],
            (c, p, w, h) => Filters.Wave(p, w, h, c["a"], c["l"]));
        // The cloud scale is a sixth of the longer side, so a 1200 x 800 image passes 200; the
        // current tick count goes in as the last argument, so it differs between invocations.
        void FClouds() => LayerOp("Clouds", (p, w, h) => Filters.Clouds(w, h, _fg, _bg, Math.Max(w, h) / 6.0, Environment.TickCount), "◑");

        void AutoEnhance()
        {
            // The toast depends only on a document being open.
            LayerOp("Auto Enhance", (p, w, h) => Adjustments.AutoEnhance(p), "✦");
            if (_active != null) Toast("Auto enhanced ✦");
        }

        void RemoveBackground()
        => Dlg("Remove Background", "Removes the background touching the image edges. Best on plain or studio backgrounds.",
            new[] { AdjustParam.S("t", "Tolerance", 1, 120, 38, 0) },
            (c, p, w, h) => Adjustments.RemoveBackground(p, w, h, (int)c["t"]));

        /// <summary>
        /// Adds an empty, full-canvas layer directly above the active one. Index 0 is the front of
        /// the stack, as `MoveLayerTo` shows.
        /// </summary>
        void NewLayer()
        {
            if (!RequireDoc()) return;
            // This is called before `Capture` so the snapshot includes whatever it commits.
            Ctl.FinishPending();
            var d = _active!;
            var st = d.Capture();
            // Picks the lowest unused number. If "Layer 1" and "Layer 3" exist, the new layer is
            // "Layer 2".
            int n = 1; while (d.Layers.Any(l => l.Name == $"Layer {n}")) n++;
            var layer = new Layer($"Layer {n}", d.Width, d.Height);
            // `Math.Max` clamps a negative `ActiveIndex` to 0, which puts the layer at the front.
            d.Layers.Insert(Math.Max(0, d.ActiveIndex), layer);
            d.ActiveLayer = layer;
            layer.RefreshThumbnail();
            d.NotifyStructure();
            d.Record("New Layer", st, "+");
        }

        void DuplicateLayer()
        {
            if (!RequireDoc() || _active!.ActiveLayer == null) return;
            Ctl.FinishPending();
            var d = _active;
            var st = d.Capture();
            // Inserting at the active index places the copy above the original, which moves down
            // one slot.
            var copy = d.ActiveLayer!.CloneDeep(d.ActiveLayer!.Name + " copy");
            d.Layers.Insert(d.ActiveIndex, copy);
            d.ActiveLayer = copy;
            copy.RefreshThumbnail();
            d.RenderAll();
            d.NotifyStructure();
            d.Record("Duplicate Layer", st, "⧉");
        }

        void DeleteLayer()
        {
            if (!RequireDoc() || _active!.ActiveLayer == null) return;
            Ctl.FinishPending();
            var d = _active;
            // The last remaining layer can never be deleted.
            if (d.Layers.Count <= 1) { Toast("A document needs at least one layer"); return; }
            var st = d.Capture();
            int idx = d.ActiveIndex;
            d.Layers.RemoveAt(idx);
            // Keeps the same index, which now holds the layer that was below. If the bottom layer
            // was removed, the index clamps to the new last layer: with 3 layers, deleting index 2
            // selects index 1.
            d.ActiveLayer = d.Layers[Math.Min(idx, d.Layers.Count - 1)];
            d.RenderAll();
            d.RefreshThumbnail();
            d.NotifyStructure();
            d.Record("Delete Layer", st, "✕");
        }

        /// <summary>
        /// A negative `dir` moves toward index 0 (the front), which is why it is labeled "Bring
        /// Forward". A move past either end returns without recording.
        /// </summary>
        void MoveLayer(int dir)
        {
            if (!RequireDoc() || _active!.ActiveLayer == null) return;
            Ctl.FinishPending();
            var d = _active;
            int i = d.ActiveIndex;
            int j = i + dir;
            if (j < 0 || j >= d.Layers.Count) return;
            var st = d.Capture();
            d.Layers.Move(i, j);
            d.RenderAll();
            d.Record(dir < 0 ? "Bring Forward" : "Send Backward", st, "⇅");
            // Resyncs the layer list's selection, because the move changed the active layer's
            // position.
            SyncLayerSelection();
        }

        void MoveLayerTo(bool front)
        {
            if (!RequireDoc() || _active!.ActiveLayer == null) return;
            Ctl.FinishPending();
            var d = _active;
            // Front is index 0 and back is the last index. A layer already at its target records
            // nothing.
            int i = d.ActiveIndex, j = front ? 0 : d.Layers.Count - 1;
            if (i == j) return;
            var st = d.Capture();
            d.Layers.Move(i, j);
            d.RenderAll();
            d.Record(front ? "Bring to Front" : "Send to Back", st, "⇅");
            SyncLayerSelection();
        }

        void RenameLayer(Layer l)
        {
            if (_active == null) return;
            Ctl.FinishPending();
            string? n = SkyDialog.Prompt(this, "Rename layer", "Layer name", l.Name);
            // A cancelled, blank or unchanged name records nothing. The stored name is trimmed.
            if (string.IsNullOrWhiteSpace(n) || n.Trim() == l.Name) return;
            var st = _active.Capture();
            l.Name = n.Trim();
            _active.Record("Rename Layer", st, "T");
        }

        void MergeDown()
        {
            if (!RequireDoc() || _active!.ActiveLayer == null) return;
            Ctl.FinishPending();
            var d = _active;
            int i = d.ActiveIndex;
            // The layer below is at `i + 1`, so the bottom layer has nothing to merge into.
            if (i >= d.Layers.Count - 1) { Toast("There's no layer below to merge into"); return; }
            var top = d.Layers[i]; var bot = d.Layers[i + 1];
            if (bot.Locked) { Toast("“" + bot.Name + "” is locked"); return; }
            if (bot.IsAdjustment) { Toast("Can't merge into an adjustment layer"); return; }
            var st = d.Capture();
            var flat = new uint[d.Width * d.Height];
            // Composites only the two layers over the full canvas into `flat`.
            Compositor.Composite(new List<Layer> { top, bot }, d.Width, d.Height, new Int32Rect(0, 0, d.Width, d.Height), flat, null, 0, int.MaxValue);
            // The result is a new layer that takes only its name and group from the lower layer.
            var merged = new Layer(bot.Name, d.Width, d.Height, flat);
            merged.Group = bot.Group;
            // Removing `i` shifts the lower layer up to index `i`, which is then replaced by the
            // merged layer.
            d.Layers.RemoveAt(i);
            d.Layers[i] = merged;
            d.ActiveLayer = merged;
            Finish(d);
            d.Record("Merge Down", st, "⤓");
        }

        void MergeVisible()
        {
            if (!RequireDoc()) return;
            Ctl.FinishPending();
            var d = _active!;
            // A layer in a hidden group is not drawn, so it is not merged away either.
            var vis = d.Layers.Where(l => l.Visible && Compositor.GroupVisible(l.Group, d.Groups, out _)).ToList();
            if (vis.Count < 2) { Toast("Need at least two visible layers"); return; }
            var st = d.Capture();
            var flat = new uint[d.Width * d.Height];
            // Composites the whole stack with its groups, not just `vis`.
            Compositor.Composite(d.Layers, d.Width, d.Height, new Int32Rect(0, 0, d.Width, d.Height), flat, null, 0, int.MaxValue, d.Groups);
            // The merged layer replaces the topmost visible layer. For example, with [A hidden, B,
            // C, D hidden], `idx` is 1, and after removal [A, D] becomes [A, Merged, D].
            // `Math.Min` keeps the insert in range once removals shrink the list.
            int idx = d.Layers.IndexOf(vis[0]);
            var merged = new Layer("Merged", d.Width, d.Height, flat);
            foreach (var l in vis) d.Layers.Remove(l);
            d.Layers.Insert(Math.Min(idx, d.Layers.Count), merged);
            d.ActiveLayer = merged;
            Finish(d);
            d.Record("Merge Visible", st, "⤓");
        }

        void FlattenImage()
        {
            if (!RequireDoc()) return;
            Ctl.FinishPending();
            var d = _active!;
            if (d.Layers.Count == 1) { Toast("Already flat"); return; }
            var st = d.Capture();
            // Clones the document's composite buffer so the new layer does not share the array
            // that later renders overwrite.
            uint[] flat = (uint[])d.Flat.Clone();
            // Groups are cleared as well, since no layer remains to belong to them.
            d.Layers.Clear(); d.Groups.Clear();
            var bg = new Layer("Background", d.Width, d.Height, flat);
            d.Layers.Add(bg);
            d.ActiveLayer = bg;
            Finish(d);
            d.Record("Flatten Image", st, "▤");
        }

    private void SelectLayerPixels(Layer l)
        {
            var d = _active;
            if (d == null) return;
            Ctl.FinishPending();
            var sel = new byte[d.Width * d.Height];
            var px = l.Pixels;
            // The mask is the layer's alpha byte (bits 24–31), so partly transparent pixels become
            // partly selected.
            Parallel.For(0, sel.Length, i => sel[i] = (byte)(px[i] >> 24));
            var st = d.Capture();
            d.SetSelection(sel);
            d.Record("Select Layer Pixels", st, "⬚");
        }

        /// <summary>
        /// Returns the pixels inside the selection bounds, or the whole canvas when there is no
        /// selection. Alpha is scaled by selection coverage, and the cropped rectangle is returned
        /// through `r`.
        /// </summary>
        uint[] SelectedPixels(uint[] src, out Int32Rect r)
        {
            var d = _active!;
            r = d.HasSelection ? d.SelectionBounds : new Int32Rect(0, 0, d.Width, d.Height);
            var o = Transforms.Crop(src, d.Width, d.Height, r);
            if (d.Selection != null)
            {
                var sel = d.Selection;
                // Copies `r`, because a lambda cannot capture an `out` parameter.
                var rr = r;
                Parallel.For(0, rr.Height, y =>
                {
                    for (int x = 0; x < rr.Width; x++)
                    {
                        // `oi` indexes the cropped buffer and `si` indexes the full-size selection
                        // mask.
                        int oi = y * rr.Width + x, si = (rr.Y + y) * d.Width + rr.X + x;
                        int s = sel[si];
                        // A fully selected pixel is left as is. Otherwise alpha is scaled: alpha
                        // 200 at coverage 128 becomes 200*128/255 = 100.
                        if (s < 255) o[oi] = Px.WithAlpha(o[oi], Px.A(o[oi]) * s / 255);
                    }
                });
            }
            return o;
        }

        void LayerViaCopy()
        {
            if (!RequireDoc() || _active!.ActiveLayer == null) return;
            // With no selection, the command behaves exactly like duplicating the layer.
            if (!_active.HasSelection) { DuplicateLayer(); return; }
            Ctl.FinishPending();
            var d = _active;
            var o = SelectedPixels(d.ActiveLayer!.Pixels, out var r);
            // Pastes the cropped pixels back onto a transparent full-size canvas at the bounds
            // offset, so the new layer lines up with its source.
            var px = Transforms.Canvas(o, r.Width, r.Height, d.Width, d.Height, r.X, r.Y, 0);
            var st = d.Capture();
            var layer = new Layer("Layer via Copy", d.Width, d.Height, px);
            layer.Group = d.ActiveLayer!.Group;
            d.Layers.Insert(d.ActiveIndex, layer);
            d.ActiveLayer = layer;
            Finish(d, layer);
            d.Record("Layer via Copy", st, "⧉");
        }

        void LayerViaCut()
        {
            if (!EditableLayer()) return;
            if (!_active!.HasSelection) { Toast("Make a selection first"); return; }
            Ctl.FinishPending();
            var d = _active;
            var src = d.ActiveLayer!;
            var o = SelectedPixels(src.Pixels, out var r);
            var px = Transforms.Canvas(o, r.Width, r.Height, d.Width, d.Height, r.X, r.Y, 0);
            var st = d.Capture();
            var sel = d.Selection!;
            var rest = new uint[src.Pixels.Length];
            var sp = src.Pixels;
            // Keeps the unselected share of each pixel. Alpha 255 at selection 64 becomes
            // 255*191/255 = 191, and the cut layer holds the other 64/255. Pixels with selection 0
            // are copied unchanged.
            Parallel.For(0, rest.Length, i => rest[i] = sel[i] == 0 ? sp[i] : Px.WithAlpha(sp[i], Px.A(sp[i]) * (255 - sel[i]) / 255));
            src.SetPixels(rest, d.Width, d.Height);
            var layer = new Layer("Layer via Cut", d.Width, d.Height, px);
            layer.Group = src.Group;
            d.Layers.Insert(d.ActiveIndex, layer);
            d.ActiveLayer = layer;
            Finish(d);
            d.Record("Layer via Cut", st, "✂");
        }

        /// <summary>
        /// `f` receives the layer's pixels (then its mask, which moves with them), width and
        /// height, and must return an array of the same canvas size.
        /// </summary>
        void LayerTransform(string name, Func<uint[], int, int, uint[]> f)
        {
            if (!EditableLayer()) return;
            Ctl.FinishPending();
            var d = _active!;
            var l = d.ActiveLayer!;
            var st = d.Capture();
            l.SetPixels(f(l.Pixels, d.Width, d.Height), d.Width, d.Height);
            if (l.Mask != null) l.SetMask(f(l.Mask, d.Width, d.Height));
            Finish(d, l);
            d.Record(name, st, "⇋");
        }

        /// <summary>
        /// For `ax` and `ay`, 0 means left or top, 1 means center, and 2 means right or bottom. Any
        /// other value leaves that axis in place.
        /// </summary>
        void AlignLayer(int ax, int ay)
        {
            if (!EditableLayer()) return;
            var d = _active!;
            var l = d.ActiveLayer!;
            var b = Transforms.OpaqueBounds(l.Pixels, d.Width, d.Height);
            if (RectUtil.IsEmptyRect(b)) { Toast("Layer is empty"); return; }
            // The target is the selection bounds when there is a selection, otherwise the canvas.
            var t = d.HasSelection ? d.SelectionBounds : new Int32Rect(0, 0, d.Width, d.Height);
            // Measures from the opaque bounds, not the layer edge. With a canvas 100 wide, content
            // at X=10 and width 20, centering gives dx = (100-20)/2 - 10 = 30.
            int dx = ax switch { 0 => t.X - b.X, 1 => t.X + (t.Width - b.Width) / 2 - b.X, 2 => t.X + t.Width - b.Width - b.X, _ => 0 };
            int dy = ay switch { 0 => t.Y - b.Y, 1 => t.Y + (t.Height - b.Height) / 2 - b.Y, 2 => t.Y + t.Height - b.Height - b.Y, _ => 0 };
            // A layer that is already aligned records nothing.
            if (dx == 0 && dy == 0) return;
            var st = d.Capture();
            l.SetPixels(Transforms.Canvas(l.Pixels, d.Width, d.Height, d.Width, d.Height, dx, dy, 0), d.Width, d.Height);
            // The mask moves with the pixels; the strip it uncovers takes the mask's edge value.
            if (l.Mask != null) l.SetMask(Transforms.Canvas(l.Mask, d.Width, d.Height, d.Width, d.Height, dx, dy, Masks.Gray(Masks.EdgeValue(l.Mask, d.Width, d.Height))));
            Finish(d, l);
            d.Record("Align Layer", st, "⇤");
        }

        void SelectAll()
        {
            if (!RequireDoc()) return;
            var d = _active!;
            var st = d.Capture();
            d.SetSelection(SelectionOps.Rect(d.Width, d.Height, new Int32Rect(0, 0, d.Width, d.Height)));
            d.Record("Select All", st, "⬚");
        }

        void InvertSelection()
        {
            if (!RequireDoc()) return;
            var d = _active!;
            var st = d.Capture();
            // Inverting with no selection leaves the selection empty rather than selecting
            // everything.
            d.SetSelection(d.Selection == null ? null : SelectionOps.Invert(d.Selection, d.Width, d.Height));
            d.Record("Inverse", st, "⬚");
        }

        void Reselect()
        {
            if (!RequireDoc()) return;
            // The snapshot comes before `Reselect` because `Reselect` itself changes the
            // selection. A failed attempt records nothing.
            var st = _active!.Capture();
            if (!_active!.Reselect()) { Toast("No previous selection available"); return; }
            _active.Record("Reselect", st, "•");
        }

        void SelectByColor()
        {
            if (!RequireDoc()) return;
            var d = _active!;
            // Compares each pixel of the flattened composite, not the active layer, against the
            // foreground color.
            uint t = Px.FromColor(_fg);
            int tol = Ctl.WandTolerance;
            var sel = new byte[d.Width * d.Height];
            var src = d.Flat;
            Parallel.For(0, sel.Length, i =>
            {
                uint p = src[i];
                int dr = Px.R(p) - Px.R(t), dg = Px.G(p) - Px.G(t), db = Px.B(p) - Px.B(t);
                // Uses squared RGB distance against 3·tol², so a pixel off by exactly `tol` in
                // every channel still matches. With tol 10, an offset of 10 per channel gives 300
                // ≤ 300. Fully transparent pixels are never selected, and the mask is strictly 0
                // or 255.
                if (Px.A(p) > 0 && dr * dr + dg * dg + db * db <= tol * tol * 3) sel[i] = 255;
            });
            var st = d.Capture();
            d.SetSelection(sel);
            d.Record("Select Color", st, "⬚");
        }

        void ModifySelection(string name, string label, int def, Func<byte[], int, int, int, byte[]?> f)
        {
            if (!RequireDoc()) return;
            var d = _active!;
            if (!d.HasSelection) { Toast("Make a selection first"); return; }
            // A non-numeric, cancelled or non-positive entry aborts. Values are capped at 500
            // before being passed to `f`, which may return `null`.
            if (!int.TryParse(SkyDialog.Prompt(this, name, label, def.ToString()), out int v) || v <= 0) return;
            var st = d.Capture();
            d.SetSelection(f(d.Selection!, d.Width, d.Height, Math.Min(v, 500)));
            d.Record(name, st, "⬚");
        }

        void ClearSelection()
        {
            if (!EditableLayer()) return;
            if (!_active!.HasSelection) { Toast("Make a selection to clear, or use the Eraser"); return; }
            // Cleared pixels are transparent, or hidden when the mask is the edit target.
            FillTarget("Clear", _active.ActiveLayer!.EditMask ? Masks.Gray(0) : 0, "⌫");
        }

        void FillSelection(bool useFg)
        {
            if (!EditableLayer()) return;
            // The color is resolved once here, so the fill uses the color current when the command
            // starts; on a mask it is the grey of its luma, as the brushes paint there.
            uint col = ToolController.Tone(_active!.ActiveLayer!, Px.FromColor(useFg ? _fg : _bg));
            FillTarget(useFg ? "Fill Foreground" : "Fill Background", col, "◧");
        }

        // Sets the selected part of the active layer's edit target to one value.
        void FillTarget(string name, uint value, string icon)
            => LayerOp(name, (p, w, h) => { var n = new uint[p.Length]; Array.Fill(n, value); return n; }, icon);

        void StrokeSelection()
        {
            if (!EditableLayer()) return;
            var d = _active!;
            if (!d.HasSelection) { Toast("Make a selection first"); return; }
            if (!int.TryParse(SkyDialog.Prompt(this, "Stroke selection", "Width (px) — uses the foreground color", "4"), out int width) || width <= 0) return;
            // Strokes the edit target (the mask when it is edited, in grey) under the pixel-edit rules.
            if (!Ctl.PrepareForPixelEdit(d.ActiveLayer)) return;
            var l = d.ActiveLayer!;
            var band = SelectionBand(d.Selection!, d.Width, d.Height, width);
            uint col = ToolController.Tone(l, Px.FromColor(_fg));
            var st = d.Capture();
            var px = l.Target;
            var o = new uint[px.Length];
            Parallel.For(0, o.Length, i =>
            {
                int m = band[i];
                // Paints the foreground over the existing pixel with coverage m/255. Pixels with
                // zero coverage are copied untouched.
                o[i] = m == 0 ? px[i] : Px.Over(px[i], col, m / 255f);
            });
            l.SetTarget(o, true);
            Finish(d, l);
            d.Record("Stroke", st, "▢");
        }

        /// <summary>
        /// The band along the selection's edge that Stroke paints and Select ▸ Border selects:
        /// the selection grown by half the width minus the selection shrunk by the rest. Width 5
        /// grows by 2 and shrinks by 3. Width 1 gives 1 and 1 because of `Math.Max`, so the band
        /// is 2 pixels wide.
        /// </summary>
        static byte[] SelectionBand(byte[] sel, int w, int h, int width)
        {
            var outer = SelectionOps.Grow(sel, w, h, Math.Max(1, width / 2))!;
            var inner = SelectionOps.Grow(sel, w, h, -Math.Max(1, width - width / 2));
            // When shrinking returns `null`, the whole grown area is the band. Otherwise, coverage
            // is the outer mask minus the inner one, clamped at 0.
            if (inner == null) return outer;
            var band = new byte[outer.Length];
            for (int i = 0; i < band.Length; i++) band[i] = (byte)Math.Max(0, outer[i] - inner[i]);
            return band;
        }

        /// <summary>
        /// Runs a whole-document change under a wait cursor. The `finally` block restores the
        /// cursor even if `op` throws, in which case nothing is recorded.
        /// </summary>
        void DocOp(string name, Action<Document> op, bool fit = true)
        {
            if (!RequireDoc()) return;
            Ctl.FinishPending();
            var d = _active!;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var st = d.Capture();
                op(d);
                Finish(d);
                d.Record(name, st, "▣");
                // Clearing `ViewInitialized` before `Fit` lets the view re-fit to the new
                // dimensions.
                if (fit) { d.ViewInitialized = false; Canvas.Fit(); }
                // Cancels an active crop, whose rectangle referred to the old canvas.
                if (Ctl.Tool == Tool.Crop) Ctl.CancelCrop();
            }
            finally { Mouse.OverrideCursor = null; }
        }

        void ImageSize()
        {
            if (!RequireDoc()) return;
            var r = ImageSizeDialog.Show(this, _active!.Width, _active.Height, "Image size", "Resample every layer");
            if (r == null) return;
            int nw = r.Value.W, nh = r.Value.H;
            DocOp("Image Size", d =>
            {
                // Each layer is resampled from the current size to `nw`×`nh` before `SetSize`
                // changes the document's dimensions.
                foreach (var l in d.Layers) MapLayer(l, p => Transforms.Resize(p, d.Width, d.Height, nw, nh), nw, nh);
                d.SetSize(nw, nh);
                // The selection is dropped because its mask no longer matches the canvas size.
                d.SetSelection(null);
            }, fit: true);
        }

        void CanvasSize()
        {
            if (!RequireDoc()) return;
            var r = CanvasSizeDialog.Show(this, _active!.Width, _active.Height);
            if (r == null) return;
            int nw = r.Value.W, nh = r.Value.H, ax = r.Value.AX, ay = r.Value.AY, fill = r.Value.Fill;
            DocOp("Canvas Size", d =>
            {
                // The anchor values 0, 1 and 2 give offsets of 0, half and all of the size change.
                // Growing from 100 to 200 wide with `ax` = 1 gives `ox` = 50 (centered), and `ax`
                // = 2 gives 100. Shrinking gives negative offsets.
                int ox = (nw - d.Width) * ax / 2;
                int oy = (nh - d.Height) * ay / 2;
                // Fill option 1 uses the background color, 2 white and 3 black. Anything else is
                // transparent.
                uint fc = fill switch { 1 => Px.FromColor(_bg), 2 => 0xFFFFFFFFu, 3 => 0xFF000000u, _ => 0u };
                var bottom = d.Layers[^1];
                foreach (var l in d.Layers)
                {
                    // Only the bottom layer (`d.Layers[^1]`) receives the fill in the new area.
                    // Masks are padded with a gray taken from their edge value.
                    l.SetPixels(Transforms.Canvas(l.Pixels, d.Width, d.Height, nw, nh, ox, oy, ReferenceEquals(l, bottom) ? fc : 0), nw, nh);
                    if (l.Mask != null) l.SetMask(Transforms.Canvas(l.Mask, d.Width, d.Height, nw, nh, ox, oy, Masks.Gray(Masks.EdgeValue(l.Mask, d.Width, d.Height))));
                }
                if (fc != 0)
                {
                    var bpx = bottom.Pixels;
                    Parallel.For(0, bpx.Length, i =>
                    {
                        // Paints the bottom layer's non-opaque pixels over the fill color, so the
                        // whole bottom layer ends up backed by the fill.
                        if (bpx[i] >> 24 < 255) bpx[i] = Px.Over(fc, bpx[i], 1);
                    });
                }
                d.SetSize(nw, nh);
                d.SetSelection(null);
            }, fit: true);
        }

        void RotateCanvas(int dir)
        {
            // A `dir` of 2 rotates 180°, a positive value rotates clockwise and a negative one
            // counter-clockwise.
            DocOp(dir == 2 ? "Rotate 180°" : dir > 0 ? "Rotate 90° CW" : "Rotate 90° CCW", d =>
            {
                // The width and height are read before `SetSize`, because a 90° turn swaps them
                // and each layer is mapped to `h`×`w`.
                int w = d.Width, h = d.Height;
                foreach (var l in d.Layers)
                {
                    if (dir == 2) MapLayer(l, p => Transforms.Rotate180(p, w, h), w, h);
                    else MapLayer(l, p => dir > 0 ? Transforms.Rotate90(p, w, h) : Transforms.Rotate270(p, w, h), h, w);
                }
                if (dir != 2) d.SetSize(h, w);
                d.SetSelection(null);
            });
        }

        void FlipCanvas(bool horizontal)
        {
            DocOp(horizontal ? "Flip Canvas Horizontal" : "Flip Canvas Vertical", d =>
            {
                foreach (var l in d.Layers)
                    MapLayer(l, p => horizontal ? Transforms.FlipH(p, d.Width, d.Height) : Transforms.FlipV(p, d.Width, d.Height), d.Width, d.Height);
                if (d.Selection != null)
                {
                    // Widens each selection byte into the alpha position of a `uint` so the same
                    // pixel flip routines apply, then narrows it back.
                    var as32 = d.Selection.Select(b => (uint)b << 24).ToArray();
                    var f = horizontal ? Transforms.FlipH(as32, d.Width, d.Height) : Transforms.FlipV(as32, d.Width, d.Height);
                    d.SetSelection(f.Select(p => (byte)(p >> 24)).ToArray());
                }
            }, fit: false);
        }

        void CropToRect(string name, Int32Rect r)
        {
            DocOp(name, d =>
            {
                // Crops every layer to `r`, and the canvas takes `r`'s size.
                foreach (var l in d.Layers) MapLayer(l, p => Transforms.Crop(p, d.Width, d.Height, r), r.Width, r.Height);
                d.SetSize(r.Width, r.Height);
                d.SetSelection(null);
            });
        }

        /// <summary>The crop tool's commit.</summary>
        public void CropTo(Int32Rect r) => CropToRect("Crop", r);

        void CropToSelection()
        {
            if (!RequireDoc()) return;
            if (!_active!.HasSelection) { Toast("Make a selection first"); return; }
            // Crops to the selection's bounding rectangle, so pixels outside a non-rectangular
            // selection but inside its bounds are kept.
            CropToRect("Crop to Selection", _active.SelectionBounds);
        }
    }
}
