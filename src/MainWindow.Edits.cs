/*
 * Implements the main window's editing commands on the active document `_active`: clipboard copy,
 * cut and paste, placing image files, trimming, layer masks, clipping, adjustment layers, groups,
 * selection fill, a compatibility report, and building the tool strip. Most edits first call
 * `Ctl.FinishPending` so that any unfinished tool operation is committed before the document
 * changes. Undoable edits follow one order: `Capture` a snapshot, change pixels, masks or layer
 * flags, call `Finish` or `RenderAll` to refresh, then `Record` the snapshot under a history name
 * and icon. `Copy` and `ReadClipboard` share the `_clip*` fields, so a later `Paste` can put the
 * app's own copy back at its original position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxtaTor.Core;
using IxtaTor.Core.Psd;
using IxtaTor.Tools;
using IxtaTor.UI;

namespace IxtaTor;

public partial class MainWindow : Window, IEditorHost
{
    private void Trim()
    {
        if (!RequireDoc())
        {
            return;
        }

        // Bounds of the non-transparent pixels in the flattened image. For example, in a 500×400
        // image whose content spans x 10..489, the bounds are 480 wide, so the image is cropped.
        var b = Transforms.OpaqueBounds(_active!.Flat, _active.Width, _active.Height);
        // An empty rectangle means no pixel has alpha. Bounds equal to the full canvas mean there
        // is no transparent border to remove.
        if (RectUtil.IsEmptyRect(b))
        {
            Toast("The image is fully transparent");
        }
        else if (b.Width == _active.Width && b.Height == _active.Height)
        {
            Toast("Nothing to trim");
        }
        else
        {
            CropToRect("Trim", b);
        }
    }

    // ---- EDIT: cut / copy / paste ----------------------------------------
    private void Copy(bool merged)
    {
        // A merged copy reads the flattened image and needs no active layer. A layer copy needs an
        // active layer.
        if (!RequireDoc() || (!merged && _active!.ActiveLayer is null))
        {
            return;
        }

        Ctl.FinishPending();
        var doc = _active!;
        // `SelectedPixels` returns the pixels inside the selection, or the whole buffer, together
        // with the source rectangle `r`, which places them on the canvas.
        var px = SelectedPixels(merged ? doc.Flat : doc.ActiveLayer!.Pixels, out var r);
        // These fields are set before the clipboard write, so they hold the last copy even if the
        // write below fails. `ReadClipboard` only uses them while the clipboard also carries
        // `ClipMarker`.
        _clipPx = px; _clipW = r.Width; _clipH = r.Height; _clipX = r.X; _clipY = r.Y;           // original area, reusable by Paste
        try
        {
            var d = new DataObject();
            var ms = new MemoryStream(ImageIO.EncodePng(px, r.Width, r.Height));
            d.SetData("PNG", ms);                                                  // real PNG for other apps
            d.SetImage(ImageIO.ToBitmapSource(px, r.Width, r.Height));             // bitmap as fallback
            // A marker format that lets `ReadClipboard` recognise data put there by this window,
            // as opposed to an image from another app.
            d.SetData(ClipMarker, "1");
            Clipboard.SetDataObject(d, true);                                      // keep the image after the app quits
            Toast(merged ? "Copied merged" : "Copied");
        }
        catch (Exception ex)
        {
            Toast("Clipboard busy: " + ex.Message);
        }
    }

    private void Cut()
    {
        if (!EditableLayer())
        {
            return;
        }

        // The removed pixels are copied first, so the clipboard holds what the layer looked like
        // before it is cleared.
        Copy(false);
        if (_active!.HasSelection)
        {
            // The affected pixels become fully transparent, or hidden when the mask is the edit
            // target.
            FillTarget("Cut", _active.ActiveLayer!.EditMask ? Masks.Gray(0) : 0, "✂");   // just the masked area
            return;
        }

        var doc = _active!;
        var before = doc.Capture();
        // With no selection, the whole layer is replaced by a zeroed buffer. The `long` multiply
        // keeps the width-by-height product from overflowing `int` before it sizes the array.
        doc.ActiveLayer!.SetPixels(new uint[(long)doc.Width * doc.Height], doc.Width, doc.Height);
        Finish(doc, doc.ActiveLayer);
        doc.Record("Cut", before, "✂");
    }

    /// <summary>The best image on the clipboard: our own Copy (with its original bounds), another app's PNG image, a copied file, or a plain bitmap.</summary>
    private (uint[] px, int w, int h, int bx, int by, bool atOrigin)?
        ReadClipboard()
    {
        // Sources are tried in a fixed order of preference, and the first one that yields pixels
        // wins. Any exception while reading is swallowed and treated as "no image".
        try
        {
            // The app's own copy is only trusted while the marker is still on the clipboard. Once
            // another app replaces the clipboard contents, the stored pixels are ignored.
            if (Clipboard.ContainsData(ClipMarker) && _clipPx is { } mine)
            {
                return (mine, _clipW, _clipH, _clipX, _clipY, true);                // back at its original coordinates
            }

            if (Clipboard.ContainsData("PNG") && Clipboard.GetData("PNG") is MemoryStream png)
            {
                // The stream may already have been read, so it is rewound before decoding.
                png.Position = 0;
                var (ppx, pw, ph) = ImageIO.LoadPixels(png);
                return (ppx, pw, ph, 0, 0, false);
            }

            if (Clipboard.ContainsFileDropList())
            {
                // Only the first listed path that exists on disk is tried. If it fails to decode,
                // the exception ends the whole read with null.
                var file = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(File.Exists);
                if (file is not null)
                {
                    var (fpx, w, h) = ImageIO.LoadPixels(file);
                    return (fpx, w, h, 0, 0, false);
                }
            }

            if (Clipboard.ContainsImage())
            {
                var bmp = Clipboard.GetImage();
                if (bmp is not null)
                {
                    var (px, w, h) = ImageIO.FromBitmapSource(bmp);
                    // DIBv5 images (e.g. Excel's) may come through as 0x00RRGGBB with the alpha byte genuinely zero — which is invisible.
                    var opaque = true; for (var i = 0; i < px.Length && opaque; i += 97) { if (px[i] >> 24 != 0) { opaque = false; } }
                    if (opaque)
                    {
                        // Only when every sampled pixel had zero alpha is the alpha byte forced to
                        // 255 on all pixels. Images that carry real transparency keep it.
                        for (var i = 0; i < px.Length; i++) { px[i] |= 0xFF000000u; }
                    }
                    return (px, w, h, 0, 0, false);
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private void Paste()
    {
        var c = ReadClipboard();
        if (c is null)
        {
            Toast("Clipboard doesn't contain an image");
            return;
        }

        var (px, w, h, bx, by, atOrigin) = c.Value;

        // With no open document, or while the home screen is showing, the pasted image becomes a
        // new document instead of a layer.
        if (_active is null || HomeHost.Visibility == Visibility.Visible)
        {
            var doc = new Document(w, h, "Pasted", "Paste");          // no document open → the pasted image becomes a new one
            var bg = new Layer("Background", w, h, px);
            doc.Layers.Add(bg);
            doc.ActiveLayer = bg;
            doc.RenderAll();
            AddDocument(doc);
            return;
        }

        Ctl.FinishPending();
        var into = _active!;
        // The original position is kept only when the copy came from this app and fits inside the
        // target canvas. Otherwise the image is centred. For example, a 200×100 image copied at
        // (700,500) into an 800×600 canvas would overflow, so it is placed at (300,250). Both x
        // and y use the same fit test, so they fall back to centring together.
        var x = atOrigin && bx + w <= into.Width && by + h <= into.Height ? bx : (into.Width - w) / 2;
        var y = atOrigin && bx + w <= into.Width && by + h <= into.Height ? by : (into.Height - h) / 2;
        var before = into.Capture();
        // Expands the pasted pixels into a full-canvas buffer with the image at `(x, y)`, so the
        // new layer matches the document size.
        var src = Transforms.Canvas(px, w, h, into.Width, into.Height, x, y);
        var layer = new Layer("Pasted", into.Width, into.Height, src);
        // Inserting at the active index puts the new layer directly before the active one in the
        // list. `Math.Max` guards against a negative index when nothing is active.
        into.Layers.Insert(Math.Max(0, into.ActiveIndex), layer);
        into.ActiveLayer = layer;
        // The selection is cleared so that the following edits apply to the whole pasted layer.
        into.SetSelection(null);
        Finish(into, layer);
        into.Record("Paste", before, "⎘");
    }

    private void PlaceImage()
    {
        if (!RequireDoc())
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.psd;*.psb;*.png;*.jpg;*.jpeg;*.jfif;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.ico|All files|*.*", Title = "Place image" };
        // Starts the file dialog in the last-used folder, but only if that setting is non-empty
        // and the folder still exists.
        if (!string.IsNullOrEmpty(AppStore.Settings.LastFolder) && Directory.Exists(AppStore.Settings.LastFolder))
        {
            dialog.InitialDirectory = AppStore.Settings.LastFolder;
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // A dialog-placed image goes straight into free transform so it can be positioned.
        PlaceFile(dialog.FileName, true);
    }

    private void PlaceFile(string path, bool transform)
    {
        // With no document open, the file is opened as a document instead of being placed.
        if (_active is null)
        {
            OpenPath(path);
            return;
        }

        try
        {
            Ctl.FinishPending();
            var doc = _active;
            var (px, w, h) = ImageIO.LoadPixels(path);
            // The scale factor makes the image fit within 90% of the canvas, and `Math.Min(1, …)`
            // prevents enlarging. Example: a 2000×1000 image on a 1000×800 canvas gives min(0.45,
            // 0.72) = 0.45, so it becomes 900×450 and is centred at (50,175).
            var fit = Math.Min(1, Math.Min(doc.Width * 0.9 / w, doc.Height * 0.9 / h));
            if (fit < 1)                                                  // never placed bigger than the artboard
            {
                // `Math.Max(1, …)` keeps a very small scale from producing a zero-sized dimension.
                var tw = Math.Max(1, (int)(w * fit));
                var th = Math.Max(1, (int)(h * fit));
                px = Transforms.Resize(px, w, h, tw, th);
                w = tw;
                h = th;
            }

            var before = doc.Capture();
            var placed = Transforms.Canvas(px, w, h, doc.Width, doc.Height, (doc.Width - w) / 2, (doc.Height - h) / 2);
            var layer = new Layer(Path.GetFileNameWithoutExtension(path), doc.Width, doc.Height, placed);
            doc.Layers.Insert(Math.Max(0, doc.ActiveIndex), layer);
            doc.ActiveLayer = layer;
            doc.SetSelection(null);
            Finish(doc, layer);
            doc.Record("Place Image", before, "⎘");

            if (transform)
            {
                Ctl.BeginFreeTransform();
            }
        }
        catch (Exception ex)
        {
            // Any failure, whether loading, resizing or layer creation, is reported in an alert,
            // and the document history is not recorded.
            SkyDialog.Alert(this, "Couldn't place image", ex.Message);
        }
    }

    // ---- layer masks -----------------------------------------------------
    /// <summary>Transform both buffers when the canvas is resized.</summary>
    private static void MapLayer(Layer l, Func<uint[], uint[]> f, int nw, int nh)
    {
        // The same mapping is applied to the pixels and to the mask, so both stay aligned at the
        // new size `nw`×`nh`.
        l.SetPixels(f(l.Pixels), nw, nh);
        if (l.Mask is not null)
        {
            l.SetMask(f(l.Mask));
        }
    }

    private Layer? ActiveLayerOrToast()
    {
        if (!RequireDoc())
        {
            return null;
        }

        // Returns the layer even when it is null. Callers must check for null; the toast has
        // already explained why.
        var l = _active!.ActiveLayer;
        if (l is null)
        {
            Toast("Select a layer first");
        }

        return l;
    }

    private void AddMask(int mode)                        // 0 reveal all, 1 hide all, 2 from selection
    {
        var l = ActiveLayerOrToast();
        if (l is null)
        {
            return;
        }

        Ctl.FinishPending();
        var doc = _active!;
        // A layer holds at most one mask, so a second `AddMask` is refused rather than overwriting
        // the first.
        if (l.HasMask)
        {
            Toast("This layer already has a mask");
            return;
        }

        if (mode == 2 && !doc.HasSelection)
        {
            // "From selection" without a selection falls back to reveal-all.
            mode = 0;
        }

        var before = doc.Capture();
        // A mask value of 255 shows the layer and 0 hides it. Mode 1 starts with everything
        // hidden; mode 2 converts the selection's coverage into mask values.
        uint[] mask = mode switch
        {
            1 => Layer.NewMask(doc.Width, doc.Height, 0),
            2 => Masks.FromSelection(doc.Selection, doc.Width, doc.Height),
            _ => Layer.NewMask(doc.Width, doc.Height, 255),
        };
        l.SetMask(mask);
        l.MaskEnabled = true;
        l.EditMask = true;                                 // start editing the mask — the common case
        if (mode == 2)
        {
            doc.SetSelection(null);                        // the selection now lives in the mask
        }

        Finish(doc, l);
        doc.Record("Add Layer Mask", before, "◐");
        Toast("Mask added — paint black to hide, white to reveal");
    }

    private void DeleteMask(bool apply)
    {
        var l = ActiveLayerOrToast();
        if (l is null || !l.HasMask)
        {
            Toast("This layer has no mask");
            return;
        }

        Ctl.FinishPending();
        var doc = _active!;
        var before = doc.Capture();
        // Applying bakes the mask into alpha by multiplying: alpha × mask / 255 with integer
        // division. For example, alpha 200 under mask value 128 gives 25600 / 255 = 100.
        // Adjustment layers have no pixels to bake, so their mask is simply removed.
        if (apply && !l.IsAdjustment)
        {
            var px = l.Pixels;
            var m = l.Mask!;
            var dst = new uint[px.Length];
            Parallel.For(0, px.Length, i => dst[i] = Px.WithAlpha(px[i], Px.A(px[i]) * Masks.Value(m[i]) / 255));
            l.SetPixels(dst, doc.Width, doc.Height);       // bake the mask into the layer
        }

        l.SetMask(null);
        Finish(doc, l);
        doc.Record(apply ? "Apply Layer Mask" : "Delete Layer Mask", before, "◐");
    }

    private void ToggleMaskEnabled()
    {
        var l = ActiveLayerOrToast();
        if (l is null || !l.HasMask)
        {
            Toast("This layer has no mask");
            return;
        }

        // Only the mask's enabled flag changes and the mask data stays intact, so a full re-render
        // is enough to show the result.
        var before = _active!.Capture();
        l.MaskEnabled = !l.MaskEnabled;
        _active.RenderAll();
        _active.Record(l.MaskEnabled ? "Enable Layer Mask" : "Disable Layer Mask", before, "◐");
    }

    private void InvertMask()
    {
        var l = ActiveLayerOrToast();
        if (l is null || !l.HasMask)
        {
            Toast("This layer has no mask");
            return;
        }

        var doc = _active!;
        var before = doc.Capture();
        var m = l.Mask!;
        var dst = new uint[m.Length];
        // Each mask value `v` becomes `255 - v`, so 200 becomes 55, and the value is repacked as a
        // grey mask pixel.
        Parallel.For(0, m.Length, i => dst[i] = Masks.Gray((byte)(255 - Masks.Value(m[i]))));
        l.SetMask(dst);
        Finish(doc, l);
        doc.Record("Invert Mask", before, "◐");
    }

    private void MaskToSelection()
    {
        var l = ActiveLayerOrToast();
        if (l is null || !l.HasMask)
        {
            return;
        }

        // The selection is one byte per pixel taken from the mask value, so partial mask values
        // become partial selection. A missing mask returns silently, with no toast.
        var sel = new byte[l.Mask!.Length];
        for (var i = 0; i < sel.Length; i++)
        {
            sel[i] = Masks.Value(l.Mask[i]);
        }

        var before = _active!.Capture();
        _active.SetSelection(sel);
        _active.Record("Load Mask Selection", before, "⬚");
    }

    /// <summary>Switch which buffer the paint tools edit on this layer (the two thumbnails in the panel).</summary>
    private void SetEditTarget(Layer l, bool mask)
    {
        if (_active is null || l is null)
        {
            return;
        }

        if (mask && !l.HasMask)
        {
            return;
        }

        // Pixel editing is refused on adjustment layers, and on imported layers marked as
        // unrendered adjustments. The target switches to the mask when one exists; otherwise it
        // stays on pixels.
        if (!mask && (l.IsAdjustment || (l.Psd?.UnrenderedAdjustment ?? false)))
        {
            Toast("Adjustment layers are edited through their mask");
            mask = l.HasMask;
        }

        _active.ActiveLayer = l;
        l.EditMask = mask;
        // The tool options are rebuilt so that they reflect the new edit target.
        BuildOptions();
        Toast(mask ? "Editing the mask — black hides, white reveals" : "Editing pixels");
    }

    // ---- clipping + adjustment layers ------------------------------------
    private void ToggleClipping()
    {
        var l = ActiveLayerOrToast();
        if (l is null)
        {
            return;
        }

        var doc = _active!;
        var i = doc.ActiveIndex;
        // Index 0 is the top of the list, so the last index is the bottom layer. Only that layer
        // cannot start clipping, because nothing lies below it. Releasing a clip is always
        // allowed.
        if (!l.Clipped && i >= doc.Layers.Count - 1)
        {
            Toast("A clipping mask needs a layer below");
            return;
        }

        var before = doc.Capture();
        l.Clipped = !l.Clipped;
        doc.RenderAll();
        doc.Record(l.Clipped ? "Create Clipping Mask" : "Release Clipping Mask", before, "↳");
    }

    private void NewAdjustmentLayer(string kind)
    {
        if (!RequireDoc())
        {
            return;
        }

        Ctl.FinishPending();
        var doc = _active!;
        var spec = AdjustmentSpec.Default(kind);
        if (kind == "gradientmap")
        {
            // A gradient map starts from the current foreground and background colours instead of
            // the kind's defaults.
            spec = new AdjustmentSpec { Kind = kind, C1 = _fg, C2 = _bg };         // shadows → FG, lights → BG
        }

        // Numbers the new layer after the existing layers of the same kind. With two of that kind
        // already present, the new one is titled with the number 3.
        var index = doc.Layers.Count(l => l.Adjustment?.Kind == kind) + 1;
        var layer = new Layer($"{spec.Title} {index}", doc.Width, doc.Height, null)
        {
            Adjustment = spec,
            Group = doc.ActiveLayer?.Group ?? "",       // join the current group, like Photoshop
        };
        // The new layer gets a mask straight away, and paint tools are pointed at it, because an
        // adjustment layer has no pixels of its own to paint.
        layer.SetMask(doc.HasSelection
            ? Masks.FromSelection(doc.Selection, doc.Width, doc.Height)   // a selection becomes the mask, as in Photoshop
            : Layer.NewMask(doc.Width, doc.Height, 255));
        layer.EditMask = true;
        // The snapshot is taken before the layer is inserted, so undo removes it.
        var before = doc.Capture();
        doc.Layers.Insert(Math.Max(0, doc.ActiveIndex), layer);
        doc.ActiveLayer = layer;
        if (doc.HasSelection)
        {
            doc.SetSelection(null);
        }

        Finish(doc, layer);
        // Invert has no parameters, so it is recorded without opening the settings dialog.
        if (kind == "invert")
        {
            doc.Record("New Invert Layer", before, "◑");
        }
        else
        {
            doc.Record("New " + spec.Title + " Layer", before, "◑");
            EditAdjustmentLayer(layer, true);              // Photoshop opens the dialog for the new layer
        }
    }

    private void EditAdjustmentLayer(Layer? l, bool isNew = false)
    {
        if (l?.Adjustment is null || _active is null)
        {
            return;
        }

        if (l.Adjustment.Kind == "invert")
        {
            Toast("Invert has no settings — toggle visibility or paint its mask");
            return;
        }

        Ctl.FinishPending();
        var spec = l.Adjustment;
        // The dialog receives the parameter list and a builder that turns control values `c` back
        // into a spec using the current colours. The curve points are passed as a copied list, and
        // isNew tells the dialog whether it creates the layer or edits it.
        AdjustDialog.ShowLayer(this, _active, l, null,
            AdjustCatalog.Params(spec), c => AdjustCatalog.Build(spec, c, _fg, _bg), spec.Curve?.ToList(), isNew);
        // Refreshes the layer selection after the dialog closes, since the dialog may have changed
        // the layer.
        SyncLayerSelection();
    }

    private ContextMenu AdjustmentLayerMenu()
    {
        var m = new ContextMenu();
        foreach (var k in AdjustmentSpec.Kinds)
        {
            var spec = AdjustmentSpec.Default(k);
            var kind = k;
            // Each menu item creates an adjustment layer of its own kind using that kind's default
            // title and icon.
            m.Items.Add(UIx.Item(spec.Title + "…", () => NewAdjustmentLayer(kind), null, spec.Icon));
        }

        return m;
    }

    private void RasterizeLayer()
    {
        var l = ActiveLayerOrToast();
        if (l is null)
        {
            return;
        }

        var doc = _active!;
        if (l.IsAdjustment)
        {
            Toast("Use Merge Down to bake an adjustment into the layer below");
            return;
        }

        // Only text layers and imported layers with a special kind label need rasterizing. Any
        // other layer already consists only of pixels.
        if (l.Text is null && l.Psd?.KindLabel is null)
        {
            Toast("Layer is already pixels");
            return;
        }

        var before = doc.Capture();
        l.Text = null;                                     // pixels are already correct
        if (l.Psd is { } layer)
        {
            layer.KindLabel = null;
            // Removes the imported content blocks so the layer is no longer described as anything
            // but pixels. `NotifyInfo` refreshes its displayed details.
            layer.Blocks.RemoveAll(b => PsdFormat.ContentBlocks.Contains(b.Key));
            l.NotifyInfo();
        }

        doc.Record("Rasterize Layer", before, "▦");
    }

    // ---- groups -----------------------------------------------------------
    private void GroupActiveLayer()
    {
        var l = ActiveLayerOrToast();
        if (l is null)
        {
            return;
        }

        var doc = _active!;
        int n = 1;
        // Group keys are paths joined with '/', and a new group nests under the layer's current
        // group. Example: for a layer in "Group 1" with "Group 1/Group 1" taken, the loop reaches
        // n = 2 and the key "Group 1/Group 2".
        string Name(int k) => string.IsNullOrEmpty(l.Group) ? $"Group {k}" : $"{l.Group}/Group {k}";
        while (doc.Groups.ContainsKey(Name(n)))
        {
            n++;
        }

        var before = doc.Capture();
        var name = Name(n);
        // The dictionary key is the full path, while the stored display name is only the last
        // part.
        doc.Groups[name] = new GroupInfo($"Group {n}");
        l.Group = name;                                    // if the layer was in a group, this nests it
        doc.Record("Group Layer", before, "▣");
    }

    private void UngroupActiveLayer()
    {
        var l = ActiveLayerOrToast();
        if (l is null || string.IsNullOrEmpty(l.Group))
        {
            Toast("Layer is not in a group");
            return;
        }

        var doc = _active!;
        var before = doc.Capture();
        var slash = l.Group.LastIndexOf('/');
        // Moves up one level: "A/B" becomes "A", and "A" becomes no group.
        l.Group = slash < 0 ? "" : l.Group[..slash];      // nested → parent group, top level → none
        doc.RenderAll();
        doc.Record("Remove From Group", before, "▣");
    }

    private void ToggleGroupVisibility()
    {
        var l = ActiveLayerOrToast();
        if (l is null || string.IsNullOrEmpty(l.Group) || !_active!.Groups.TryGetValue(l.Group, out var g))
        {
            Toast("Layer is not in a group");
            return;
        }

        var before = _active.Capture();
        // `GroupInfo` is replaced using `with` rather than changed in place. The history name
        // below reads the old `g`, so a visible group is recorded as "Hide Group".
        _active.Groups[l.Group] = g with { Visible = !g.Visible };
        _active.RenderAll();
        // Every layer is notified because group visibility changes how each member is displayed.
        foreach (var layer in _active.Layers)
        {
            layer.NotifyInfo();
        }

        _active.Record(g.Visible ? "Hide Group" : "Show Group", before, "◉");
    }

    // ---- content-aware fill + Photoshop compatibility ---------------------
    private void ContentAwareFill()
    {
        if (!EditableLayer())
        {
            return;
        }

        var doc = _active!;
        if (!doc.HasSelection)
        {
            Toast("Select the area to remove first (e.g. with the Lasso)");
            return;
        }

        var layer = doc.ActiveLayer!;
        if (layer.IsAdjustment)
        {
            Toast("Select a pixel layer");
            return;
        }

        // If the layer cannot be prepared for pixel edits, the fill is abandoned without a message
        // here.
        if (!Ctl.PrepareForPixelEdit(layer))
        {
            return;
        }

        Ctl.FinishPending();
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var before = doc.Capture();
            // The selection is grown by 2 before filling, so that the edge pixels around the hole
            // are also recomputed.
            var region = SelectionOps.Grow(doc.Selection, doc.Width, doc.Height, 2);       // a little context so the fill blends
            layer.SetPixels(Inpaint.Fill(layer.Pixels, doc.Width, doc.Height, region), doc.Width, doc.Height);
            Finish(doc, layer);
            doc.Record("Content-Aware Fill", before, "✦");
            Toast("Content-aware fill ✦");
        }
        finally
        {
            // Always restores the cursor, even when the fill throws.
            Mouse.OverrideCursor = null;
        }
    }

    private void ShowPsdInfo()
    {
        if (!RequireDoc())
        {
            return;
        }

        var doc = _active!;
        // Import notes are stored per document. A document without notes, for example a new one,
        // shows the "fully editable" message.
        var notes = _importNotes.TryGetValue(doc, out var cached) ? cached : new List<string>();
        var b = new System.Text.StringBuilder();
        if (doc.PsdData?.SourceInfo is { } src)
        {
            b.AppendLine("Source: " + src).AppendLine();
        }

        var adjustments = doc.Layers.Count(l => l.IsAdjustment);
        var masks = doc.Layers.Count(l => l.HasMask);
        var text = doc.Layers.Count(l => l.IsText);
        var clipped = doc.Layers.Count(l => l.Clipped);
        b.AppendLine($"{doc.Layers.Count} layers · {doc.Groups.Count} groups · {masks} masks · {adjustments} adjustment layers · {text} editable text · {clipped} clipped");
        b.AppendLine();
        if (notes.Count == 0)
        {
            b.AppendLine("Everything in this document is fully editable in IxtaTor.");
        }
        else
        {
            b.AppendLine("Notes:");
            // Repeated notes are shown once, and the list is capped at 40 entries to keep the
            // alert short.
            foreach (var n in notes.Distinct().Take(40))
            {
                b.AppendLine("•  " + n);
            }
        }

        SkyDialog.Alert(this, "Photoshop compatibility", b.ToString());
    }

    // ---- toolbar + tool options + colours --------------------------------
    private void BuildToolbar()
    {
        // The strip is cleared first, so calling this again rebuilds it instead of adding
        // duplicates.
        ToolStack.Children.Clear();
        var dividerAfter = new[] { "wand", "eyedropper", "fill", "dodge", "shape" };   // group boundaries
        foreach (var group in ToolInfo.Groups)
        {
            var icon = new Ico(ToolInfo.Icon(group.Current), 19);
            // A `Tag` of "more" marks groups that hold several tools and open a flyout.
            var btn = new System.Windows.Controls.Primitives.ToggleButton { Style = UIx.R<Style>("ToolBtn"), Content = icon, Tag = group.Tools.Length > 1 ? "more" : null };
            UpdateToolTip(btn, group);
            btn.Click += (_, _) =>
            {
                Ctl.Tool = group.Current;
                // Checks the button only if the controller actually took the group's current tool.
                btn.IsChecked = Ctl.Tool == group.Current;
            };
            if (group.Tools.Length > 1)
            {
                // A press starts the timer, and releasing or leaving the button stops it. Only a
                // hold of 380 ms reaches the tick and opens the flyout. A right-click opens the
                // flyout immediately.
                var hold = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(380) };   // press & hold, like Photoshop
                hold.Tick += (_, _) => { hold.Stop(); ShowToolFlyout(group, btn); };
                btn.PreviewMouseLeftButtonDown += (_, _) => hold.Start();
                btn.PreviewMouseLeftButtonUp += (_, _) => hold.Stop();
                btn.MouseLeave += (_, _) => hold.Stop();
                btn.PreviewMouseRightButtonUp += (_, e) => { ShowToolFlyout(group, btn); e.Handled = true; };
            }

            // The button is keyed by its group so that later tool changes can update its icon and
            // checked state.
            _toolButtons[group] = btn;
            ToolStack.Children.Add(btn);
            // A thin divider follows each listed group id to separate the tool families.
            if (dividerAfter.Contains(group.Id))
            {
                ToolStack.Children.Add(new Border { Height = 1, Width = 26, Background = UIx.R<Brush>("Line2"), Margin = new Thickness(0, 6, 0, 6) });
            }
        }
    }
}
