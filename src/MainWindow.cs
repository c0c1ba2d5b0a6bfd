/*
 * Builds the editor window's whole menu bar as tables of menu items bound to window actions, and
 * routes pixel edits on the active layer through one shared path. The field _active is the
 * document every action works on. Direct edits pass the EditableLayer guard, settle pending tool
 * work through Ctl, capture the document state, transform the layer's target pixels, blend the
 * result with the selection, re-render through Finish and then record one history step. Parameter
 * dialogs pass the same guards and hand their slider definitions and pixel function to
 * AdjustDialog.Show. Undo and redo first cancel any active transform or text session and then
 * resync the panels through AfterHistoryMove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IxtaTor.Core;
using IxtaTor.Tools;
using IxtaTor.UI;

namespace IxtaTor;

public partial class MainWindow : Window, IEditorHost
{
    [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int nIndex, uint dpi);

    // internal clipboard
    private const string ClipMarker = "IxtaTor.Clip";
    private uint[] _clipPx;
    private int _clipW, _clipH, _clipX, _clipY;

    // color swatches
    private Border _fgSwatch, _bgSwatch;

    // menu / panel references
    private Button _blendButton;
    private bool _layerSync, _historySync, _opSync, _navSync;
    private DocState _opBefore;
    private Point _layerDragStart;
    private Layer _layerDragItem;

    /// <summary>
    /// Document that every menu action reads; null means no document is open, and Close all sets it
    /// to null before showing the home screen.
    /// </summary>
    private Document _active;
    private bool _editingBg;
    private readonly DispatcherTimer _thumbTimer;
    private readonly DispatcherTimer _toastTimer;
    private bool _panelsHidden;

    /// <summary>
    /// Shorthand that keeps each menu table entry to one call; the gesture and icon arguments are
    /// optional and are forwarded to UIx.Item unchanged.
    /// </summary>
    private static MenuItem M(string header, Action a, string gesture = null, string icon = null) => UIx.Item(header, a, gesture, icon);
    /// <summary>
    /// Takes params object[] so that both MenuItem and Separator entries can be mixed in one call;
    /// a null icon leaves the header without an icon.
    /// </summary>
    private static MenuItem Sub(string header, string icon, params object[] items)
    {
        var m = new MenuItem { Header = header };
        if (icon != null) m.Icon = new Ico(icon, 15);
        foreach (var o in items) m.Items.Add(o);
        return m;
    }
    /// <summary>
    /// A fresh Separator is created on every call because a WPF element can belong to only one
    /// parent menu.
    /// </summary>
    private static Separator S() => new();

    /// <summary>
    /// Adds one entry for each kind in AdjustmentSpec.Kinds, taking its title and icon from that
    /// kind's default spec; each click creates an adjustment layer of the captured kind.
    /// </summary>
    private MenuItem AdjMenu()
    {
        var m = new MenuItem { Header = "New adjustment layer", Icon = new Ico("adjlayer", 15) };
        foreach (var kind in AdjustmentSpec.Kinds)
        {
            var spec = AdjustmentSpec.Default(kind);
            var k = kind;
            m.Items.Add(M(spec.Title + "…", () => NewAdjustmentLayer(k), icon: spec.Icon));
        }
        return m;
    }

    // ==================================================================
    // MENUS
    // ==================================================================
    private void BuildMenu()
    {
        // Clearing first lets BuildMenu run again, for example after Clear list, without
        // duplicating the top-level menus.
        MainMenu.Items.Clear();
        var recent = new MenuItem { Header = "Open recent", Icon = new Ico("history", 15) };
        // Placeholder so WPF treats the item as a submenu and raises SubmenuOpened; without any
        // child the item would act as a leaf.
        recent.Items.Add(new MenuItem { Header = "(empty)", IsEnabled = false });
        // Rebuilt on every opening, so the list always reflects AppStore.RecentFiles at that
        // moment rather than when the menu was built.
        recent.SubmenuOpened += (_, _) =>
        {
            recent.Items.Clear();
            var list = AppStore.RecentFiles;
            // An empty list shows a disabled placeholder, but the separator and Clear list are
            // still appended below it.
            if (list.Count == 0) recent.Items.Add(new MenuItem { Header = "(empty)", IsEnabled = false });
            foreach (var p in list)
            {
                var path = p;
                // The header shows only the file name, while the click loads the full stored path
                // as a one-element array.
                recent.Items.Add(M(System.IO.Path.GetFileName(p), () => LoadFilesRaw(new[] { path })));
            }
            recent.Items.Add(S());
            // After the store is cleared, the entire menu bar is rebuilt so the Open recent item
            // is recreated from scratch.
            recent.Items.Add(M("Clear list", () => { AppStore.ClearRecent(); BuildMenu(); }));
        };

        // Save and Save as share SaveDoc; the true argument selects the Save as behaviour.
        MainMenu.Items.Add(Sub("File", null,
            M("New…", NewDocument, "Ctrl+N", "new"),
            M("Open…", OpenFiles, "Ctrl+O", "folder"),
            recent,
            M("Place image…", PlaceImage, icon: "image"),
            S(),
            M("Save", () => SaveDoc(), "Ctrl+S", "save"),
            M("Save as…", () => SaveDoc(true), "Ctrl+Shift+S"),
            M("Export…", ExportDoc, "Ctrl+Alt+E", "export"),
            S(),
            M("Close", CloseDoc, "Ctrl+W", "close"),
            M("Close all", () => { _active = null; ShowHome(); }),
            S(),
            M("Photoshop compatibility…", ShowPsdInfo, icon: "info"),
            S(),
            M("Home", ShowHome, icon: "home"),
            M("Exit", Close)));

        // Cut, copy and paste go through the window's own handlers, while the transform and flip
        // entries call Ctl directly.
        MainMenu.Items.Add(Sub("Edit", null,
            M("Undo", Undo, "Ctrl+Z", "undo"),
            M("Redo", Redo, "Ctrl+Shift+Z", "redo"),
            S(),
            M("Cut", Cut, "Ctrl+X"),
            M("Copy", Copy, "Ctrl+C", "duplicate"),
            M("Copy merged", () => CopyMergedToClipboard(), "Ctrl+Shift+C"),
            M("Paste", Paste, "Ctrl+V", "paste"),
            M("Clear", ClearSelection, "Delete", "eraser"),
            S(),
            M("Fill with foreground", () => FillSelection(false), "Alt+Backspace", "bucket"),
            M("Fill with background", () => FillSelection(true), "Ctrl+Backspace"),
            M("Stroke selection", StrokeSelection, icon: "marquee"),
            M("Content-Aware Fill", ContentAwareFill, "Shift+F5", "contentaware"),
            S(),
            M("Free transform", () => Ctl.BeginTransform(), "Ctrl+T", "transform"),
            M("Flip layer horizontal", () => Ctl.FlipTransform(true), icon: "fliph"),
            M("Flip layer vertical", () => Ctl.FlipTransform(false), icon: "flipv")));

        // Entries ending in an ellipsis open a parameter dialog through Dlg; Invert, Desaturate
        // and the Auto entries run QuickAdjust immediately on the active layer, limited to the
        // selection. RotateImage takes clockwise quarter turns: 1 is 90° clockwise, 2 is 180° and
        // 3 is 90° counter-clockwise. FlipImage's flag is true for vertical, which is the opposite
        // of FlipTransform in the Edit menu, where true is horizontal.
        MainMenu.Items.Add(Sub("Image", null,
            Sub("Adjustments", "sliders",
                M("Brightness / Contrast…", AdjBrightness, icon: "brightness"),
                M("Levels…", AdjLevels, "Ctrl+L", "levels"),
                M("Curves…", AdjCurves, "Ctrl+M", "curves"),
                M("Exposure…", AdjExposure, icon: "exposure"),
                S(),
                M("Vibrance…", AdjVibrance, icon: "vibrance"),
                M("Hue / Saturation…", AdjHueSat, "Ctrl+U", "huesat"),
                M("Color balance…", AdjColorBalance, "Ctrl+B", "colorbalance"),
                M("Black & white…", AdjBlackWhite, icon: "bw"),
                M("Photo filter…", AdjPhotoFilter, icon: "photofilter"),
                M("Temperature & tint…", AdjTemperature, icon: "temp"),
                M("Shadows / Highlights…", AdjShadows, icon: "shadows"),
                S(),
                M("Invert", () => QuickAdjust("Invert", Adjustments.Invert), "Ctrl+I", "invert"),
                M("Posterize…", AdjPosterize, icon: "posterize"),
                M("Threshold…", AdjThreshold, icon: "threshold"),
                M("Gradient map", AdjGradientMap, icon: "gradientmap"),
                M("Desaturate", () => QuickAdjust("Desaturate", Adjustments.Desaturate), "Ctrl+Shift+U"),
                M("Sepia…", AdjSepia, icon: "sepia")),
            S(),
            M("Auto enhance", AutoEnhance, icon: "sparkle"),
            M("Auto tone", () => QuickAdjust("Auto tone", Adjustments.AutoTone)),
            M("Auto contrast", () => QuickAdjust("Auto contrast", Adjustments.AutoContrast)),
            M("Auto color", () => QuickAdjust("Auto color", Adjustments.AutoColor)),
            M("Remove background…", RemoveBackground, icon: "cutout"),
            S(),
            M("Image size…", ImageSize, "Ctrl+Alt+I", "fit"),
            M("Canvas size…", CanvasSize, "Ctrl+Alt+C", "selectall"),
            Sub("Rotate & flip", "rotate",
                M("Rotate 90° clockwise", () => RotateImage(1), icon: "rotate"),
                M("Rotate 90° counter-clockwise", () => RotateImage(3), icon: "rotate-left"),
                M("Rotate 180°", () => RotateImage(2)),
                S(),
                M("Flip canvas horizontal", () => FlipImage(false), icon: "fliph"),
                M("Flip canvas vertical", () => FlipImage(true), icon: "flipv")),
            S(),
            M("Crop to selection", CropToSelection, icon: "crop"),
            M("Trim transparent pixels", Trim),
            M("Flatten image", FlattenImage, icon: "layers")));

        // Layer commands that change the stack record history themselves, through Commit or
        // Record, before UpdateTitle refreshes the window.
        MainMenu.Items.Add(Sub("Layer", null,
            M("New layer", NewLayer, "Ctrl+Shift+N", "plus"),
            AdjMenu(),
            M("Duplicate layer", DuplicateLayer, icon: "duplicate"),
            M("Layer style…", EditLayerStyle),
            M("Delete layer", DeleteLayer, icon: "trash"),
            M("Rename layer…", RenameLayer, icon: "text"),
            S(),
            M("New layer via copy", LayerViaCopy, "Ctrl+J"),
            M("New layer via cut", LayerViaCut, "Ctrl+Shift+J"),
            S(),
            M("Merge down", MergeDown, "Ctrl+E", "merge"),
            M("Merge visible", MergeVisible, "Ctrl+Shift+E"),
            M("Flatten image", FlattenImage),
            S(),
            M("Bring forward", () => _ = _active?.MoveLayer(1), icon: "up"),
            M("Send backward", () => _ = _active?.MoveLayer(-1), icon: "down"),
            M("Bring to front", () => { if (_active?.MoveLayerToEnd(true) == true) { _active.Commit("Bring to front"); UpdateTitle(); } }),
            M("Send to back", () => { if (_active?.MoveLayerToEnd(false) == true) { _active.Commit("Send to back"); UpdateTitle(); } }),
            S(),
            M("Lock / unlock", () =>
            {
                // The state is captured before Locked is flipped, so undo restores the earlier
                // value. The history label comes from the current state, so a locked layer records
                // "Unlock".
                if (_active is { } d && ActiveLayer() is { } l)
                { d.Record(l.Locked ? "Unlock" : "Lock", d.Capture(), "lock"); l.Locked = !l.Locked; UpdateTitle(); }
            }, icon: "lock"),
            M("Show / hide", () =>
            {
                // Same capture-then-toggle order as lock; a visible layer records "Hide layer"
                // before Visible becomes false.
                if (_active is { } d && ActiveLayer() is { } l)
                { d.Record(l.Visible ? "Hide layer" : "Show layer", d.Capture(), "eye"); l.Visible = !l.Visible; UpdateTitle(); }
            }, icon: "eye"),
            S(),
            Sub("Layer mask", "mask",
                M("Reveal all", () => LayerMask(false), icon: "mask"),
                M("Hide all", () => LayerMask(true)),
                M("From selection", MaskFromSelection, icon: "selectall"),
                S(),
                M("Disable / enable", ToggleMaskEnabled, "Shift+click mask"),
                M("Invert mask", InvertMask, icon: "invert"),
                M("Load as selection", MaskToSelection),
                S(),
                M("Apply mask", ApplyLayerMask, icon: "check"),
                M("Delete mask", DeleteLayerMask, icon: "trash")),
            M("Create / release clipping mask", ToggleClipping, "Ctrl+Alt+G", "clip"),
            Sub("Group", "folder-group",
                M("Put in new group", GroupActiveLayer, "Ctrl+G", "folder-group"),
                M("Remove from group", UngroupActiveLayer, "Ctrl+Shift+G"),
                M("Show / hide group", ToggleGroupVisibility, icon: "eye")),
            M("Rasterize layer", RasterizeLayer, icon: "image")));

        // Each modifier passes SelectionMod a function of the amount t that reads _active's
        // selection and size only when it runs, so the current document is used.
        MainMenu.Items.Add(Sub("Select", null,
            M("All", SelectAll, "Ctrl+A", "selectall"),
            M("Deselect", Deselect, "Ctrl+D", "deselect"),
            M("Inverse", InvertSelection, "Ctrl+Shift+I", "invert"),
            M("Reselect", Reselect, "Ctrl+Shift+D"),
            S(),
            M("Select layer pixels", () => LoadSelectionFrom(l => true)),
            M("Select by foreground color", SelectByColor, icon: "wand"),
            S(),
            M("Smooth…", () => SelectionMod("Smooth", t => SelectionOps.Smooth(_active.Selection, _active.Width, _active.Height, t))),
            M("Border…", () => SelectionMod("Border", t => SelectionOps.Border(_active.Selection, _active.Width, _active.Height, t))),
            M("Feather…", () => SelectionMod("Feather", t => SelectionOps.Feather(_active.Selection, _active.Width, _active.Height, t))),
            M("Expand…", () => SelectionMod("Expand", t => SelectionOps.Expand(_active.Selection, _active.Width, _active.Height, t))),
            M("Contract…", () => SelectionMod("Contract", t => SelectionOps.Contract(_active.Selection, _active.Width, _active.Height, t)))));

        // Emboss and Find edges do not go through LayerOp. They take the full document snapshot
        // and pass the result with its history name to Publish. The null-conditional skips both
        // when no document is open.
        MainMenu.Items.Add(Sub("Filter", null,
            Sub("Blur", "blur",
                M("Gaussian blur…", FGaussian),
                M("Box blur…", FBox),
                M("Motion blur…", FMotion),
                M("Radial blur…", FRadial),
                M("Zoom blur…", FZoom),
                M("Tilt-shift…", FTilt)),
            Sub("Sharpen", "sharpen",
                M("Sharpen", FSharpen),
                M("Unsharp mask…", FUnsharp)),
            Sub("Noise", "noise",
                M("Add noise…", FAddNoise),
                M("Reduce noise (median)…", FMedian)),
            Sub("Stylize", "sparkle",
                M("Oil paint…", FOil),
                M("Glow…", FGlow),
                M("Vignette…", FVignette),
                M("Pixelate…", FPixelate),
                M("Emboss…", () => _active?.Publish(Distortions.Emboss(_active.SnapshotFull(), _active.Width, _active.Height), "Emboss")),
                M("Find edges", () => _active?.Publish(Distortions.FindEdges(_active.SnapshotFull(), _active.Width, _active.Height), "Find edges"))),
            Sub("Distort", "rotate",
                M("Twirl…", FTwirl),
                M("Pinch / Bulge…", FPinch),
                M("Wave…", FWave)),
            Sub("Render", "drop",
                M("Clouds", FClouds)),
            S(),
            M("Auto enhance", AutoEnhance, icon: "sparkle"),
            M("Remove background…", RemoveBackground, icon: "cutout")));

        // Zoom in multiplies by 1.25 and Zoom out by its reciprocal, so one step each way returns
        // to the same scale, for example 100% to 125% and back to 100%.
        MainMenu.Items.Add(Sub("View", null,
            M("Zoom in", () => Canvas.ZoomBy(1.25), "Ctrl++", "plus"),
            M("Zoom out", () => Canvas.ZoomBy(1 / 1.25), "Ctrl+-", "minus"),
            M("Fit on screen", Canvas.Fit, "Ctrl+0", "fit"),
            M("Actual pixels (100%)", Canvas.ActualPixels, "Ctrl+1"),
            S(),
            M("Show / hide panels", TogglePanels, "Tab", "layers"),
            M("Show / hide task bar", () => { _ = Settings.Toggle("TaskBar"); RebuildTaskBar(); }, icon: "more")));

        // Help holds the shortcut list, a link to the data folder and the About box, which appends
        // a version only when CurrentVersion is non-empty.
        MainMenu.Items.Add(Sub("Help", null,
            M("Keyboard shortcuts", ShowHelp, icon: "keyboard"),
            M("Open app data folder", () =>
            {
                // Any failure to create or open the folder is swallowed, so this menu item never
                // raises an error.
                try
                {
                    // The folder is created first so Explorer always has a folder to open;
                    // CreateDirectory does nothing if it already exists.
                    _ = Directory.CreateDirectory(AppStore.Dir);
                    _ = System.Diagnostics.Process.Start("explorer.exe", AppStore.Dir);
                }
                catch { }
            }, icon: "folder"),
            S(),
            M("About IxtaTor", () => MessageBox.Show(
                "IxtaTor" + (Updater.CurrentVersion.Length > 0 ? " " + Updater.CurrentVersion : "") + "\n\n" +
                "A layered raster image editor with full editing, filters, smart select-and-mask tools, open .psd files and free online updates.\n\n" +
                "MIT-licensed.\n\n" +
                "Version " + Updater.CurrentVersion + ".", "About IxtaTor", MessageBoxButton.OK, MessageBoxImage.Information), icon: "info")));
    }

    // ==================================================================
    // edit dispatch
    // ==================================================================
    private bool EditableLayer()
    {
        // RequireDoc is checked first because the next line dereferences _active. Each failed
        // check shows a toast and returns false, so callers simply stop.
        if (!RequireDoc()) return false;
        var l = _active.ActiveLayer;
        if (l == null) { Toast("Select a layer first"); return false; }
        if (l.Locked) { Toast("“" + l.Name + "” is locked"); return false; }
        return true;
    }

    /// <summary>Re-renders the stack and refreshes the active layer's and composite's thumbnails.</summary>
    private void Finish(Document d, Layer l = null)
    {
        // Rendering comes first so that the thumbnails and the structure notification reflect the
        // new pixels.
        d.RenderAll();
        // When a layer is given, only that layer's 56-pixel thumbnail is refreshed; otherwise
        // every layer thumbnail is refreshed.
        if (l != null) l.RefreshThumbnail(56); else d.RefreshAllLayerThumbs();
        d.RefreshThumbnail();
        d.NotifyStructure();
    }

    /// <summary>Runs a pixel transform either over the whole layer or only inside the selection.</summary>
    private void LayerOp(string name, Func<uint[], int, int, uint[]> f, string icon = "◑")
    {
        if (!EditableLayer()) return;
        // Pending tool work is finished before anything is captured, so it is not mixed into this
        // operation's undo step.
        Ctl.FinishPending();
        var d = _active;
        var l = d.ActiveLayer;
        try
        {
            // The wait cursor is cleared in finally, so it is restored after an early return, a
            // success or an exception.
            Mouse.OverrideCursor = Cursors.Wait;
            // If the layer cannot be prepared for a pixel edit, the method returns before
            // capturing anything, and no history entry is made.
            if (!Ctl.PrepareForPixelEdit(l)) return;
            // The before-state is captured ahead of the transform so that Record can undo back to
            // it.
            var before = d.Capture();
            // Target is the buffer that is edited; when EditMask is set, the history name gets a
            // mask suffix, so this buffer can be the mask.
            var orig = l.Target;
            var res = f(orig, d.Width, d.Height);
            // Masked combines the original and transformed buffers by the document selection, so
            // the function always sees the whole layer while only the selected area changes.
            l.SetTarget(IxtaTor.Core.Filters.Masked(orig, res, d.Selection), true);
            Finish(d, l);
            // Recorded after Finish; with EditMask set, "Invert" is recorded as "Invert (mask)".
            // If f throws, nothing is recorded.
            d.Record(l.EditMask ? name + " (mask)" : name, before, icon);
        }
        finally { Mouse.OverrideCursor = null; }
    }
    /// <summary>Pixel-only op on the active layer, no dialog.</summary>
    private void QuickAdjust(string name, Func<uint[], uint[]> f) =>
        LayerOp(name, (p, w, h) => f(p));

    /// <summary>Opens a parameter dialog and applies on OK.</summary>
    private void Dlg(string title, string sub, IList<AdjustParam> ps,
        Func<AdjustContext, uint[], int, int, uint[]> fn)
    {
        // Uses the same guard, pending-finish and prepare order as LayerOp. Applying the pixels
        // and recording them are left to AdjustDialog.Show.
        if (!EditableLayer()) return;
        Ctl.FinishPending();
        if (!Ctl.PrepareForPixelEdit(_active.ActiveLayer)) return;
        // Show returns true only when the dialog is confirmed; only then are the panels notified
        // and a toast shown.
        if (AdjustDialog.Show(this, _active, title, sub, ps, fn))
        {
            _active.NotifyStructure();
            Toast(title + " applied");
        }
    }

    private void Undo()
    {
        // Undo first cancels an active free transform, then an active text session, and only
        // otherwise steps back through history, unless a tool is busy.
        if (_active == null) { return; }
        if (Ctl.Xf != null) { Ctl.CancelTransform(); return; }
        if (Ctl.TextActive) { Ctl.CancelText(); return; }
        if (Ctl.Busy) { return; }
        if (_active.Undo()) { AfterHistoryMove(); }
    }
    private void Redo()
    {
        // Redo is blocked while a tool is busy or a transform is active, but not during text
        // editing.
        if (_active == null || Ctl.Busy || Ctl.Xf != null) { return; }
        if (_active.Redo()) { AfterHistoryMove(); }
    }
    private void AfterHistoryMove()
    {
        // After any history move, the layer and history panels are resynced, the title and task
        // bar are refreshed, a crop in progress is cancelled and the canvas is repainted.
        SyncLayerSelection(); SyncHistorySelection();
        UpdateTitle();
        RebuildTaskBar();
        if (Ctl.Tool == Tool.Crop) Ctl.CancelCrop();
        Canvas.InvalidateVisual();
    }

    // ==================================================================
    // ADJUSTMENTS
    // ==================================================================
    private void AdjBrightness() => Dlg("Brightness / Contrast", null,
        new[] { AdjustParam.S("b", "Brightness", -150, 150, 0), AdjustParam.S("c", "Contrast", -100, 100, 0) },
        (c, p, w, h) => Adjustments.BrightnessContrast(p, c["b"], c["c"]));

    /// <summary>
    /// The keys given to AdjustParam.S are read back by c["…"], so each key must match between the
    /// parameter list and the lambda. Levels takes input white before gamma, which is not the order
    /// the sliders appear in.
    /// </summary>
    private void AdjLevels() => Dlg("Levels", "Input and output tonal range",
        new[]
        {
            AdjustParam.S("ib", "Input black", 0, 253, 0, 0), AdjustParam.S("g", "Midtones (gamma)", 0.10, 9.99, 1.0, 2),
            AdjustParam.S("iw", "Input white", 2, 255, 255, 0),
            AdjustParam.S("ob", "Output black", 0, 255, 0, 0), AdjustParam.S("ow", "Output white", 0, 255, 255, 0)
        },
        (c, p, w, h) => Adjustments.Levels(p, c["ib"], c["iw"], c["g"], c["ob"], c["ow"]));

    /// <summary>
    /// The curve's points are turned into a lookup table by CurveLut, and ApplyLut then maps each
    /// pixel through it.
    /// </summary>
    private void AdjCurves() => Dlg("Curves", null, new[] { AdjustParam.Curve("curve") },
        (c, p, w, h) => Adjustments.ApplyLut(p, Adjustments.CurveLut(c.Curves.Points.ToList())));

    /// <summary>
    /// The defaults of 0 EV, offset 0 and gamma 1.0 start the dialog at the neutral setting.
    /// </summary>
    private void AdjExposure() => Dlg("Exposure", null,
        new[] { AdjustParam.S("e", "Exposure", -5, 5, 0, 2, " EV"), AdjustParam.S("o", "Offset", -0.5, 0.5, 0, 3), AdjustParam.S("g", "Gamma", 0.10, 3.00, 1.0, 2) },
        (c, p, w, h) => Adjustments.Exposure(p, c["e"], c["o"], c["g"]));

    /// <summary>
    /// Vibrance opens at 25 rather than 0, while saturation opens at 0.
    /// </summary>
    private void AdjVibrance() => Dlg("Vibrance", "Boost muted colors without oversaturating skin",
        new[] { AdjustParam.S("v", "Vibrance", -100, 100, 25), AdjustParam.S("s", "Saturation", -100, 100, 0) },
        (c, p, w, h) => Adjustments.Vibrance(p, c["v"], c["s"]));

    /// <summary>
    /// The Colorize checkbox comes from AdjustParam.C and is read with c.B rather than the numeric
    /// indexer.
    /// </summary>
    private void AdjHueSat() => Dlg("Hue / Saturation", null,
        new[] { AdjustParam.S("h", "Hue", -180, 180, 0, 0, "°"), AdjustParam.S("s", "Saturation", -100, 100, 0), AdjustParam.S("l", "Lightness", -100, 100, 0), AdjustParam.C("c", "Colorize", false) },
        (c, p, w, h) => Adjustments.HueSaturation(p, c["h"], c["s"], c["l"], c.B("c")));

    /// <summary>
    /// Preserve luminosity is a checkbox that starts checked and is passed through as a bool.
    /// </summary>
    private void AdjColorBalance() => Dlg("Color Balance", "Shift the midtones",
        new[] { AdjustParam.S("r", "Cyan ↔ Red", -100, 100, 0), AdjustParam.S("g", "Magenta ↔ Green", -100, 100, 0), AdjustParam.S("b", "Yellow ↔ Blue", -100, 100, 0), AdjustParam.C("p", "Preserve luminosity", true) },
        (c, p, w, h) => Adjustments.ColorBalance(p, c["r"], c["g"], c["b"], c.B("p")));

    /// <summary>
    /// Six weights, each from -200 to 300 percent, are passed in the same red, yellow, green, cyan,
    /// blue, magenta order as the sliders; the defaults are 40, 60, 40, 60, 20 and 80.
    /// </summary>
    private void AdjBlackWhite() => Dlg("Black & White", "Control how each color converts to gray",
        new[] { AdjustParam.S("r", "Reds", -200, 300, 40, 0, "%"), AdjustParam.S("y", "Yellows", -200, 300, 60, 0, "%"),
                 AdjustParam.S("g", "Greens", -200, 300, 40, 0, "%"), AdjustParam.S("c", "Cyans", -200, 300, 60, 0, "%"),
                 AdjustParam.S("b", "Blues", -200, 300, 20, 0, "%"), AdjustParam.S("m", "Magentas", -200, 300, 80, 0, "%") },
        (c, p, w, h) => Adjustments.BlackWhite(p, c["r"], c["y"], c["g"], c["c"], c["b"], c["m"]));

    /// <summary>
    /// The filter choice is stored as a number and cast to an index into PhotoFilters. The choice
    /// starts at index 0 and density at 25 percent.
    /// </summary>
    private void AdjPhotoFilter() => Dlg("Photo Filter", "Simulate a colored lens filter",
        new[] { AdjustParam.Ch("f", "Filter", 0, PhotoFilters.Select(x => x.Name).ToArray()), AdjustParam.S("d", "Density", 1, 100, 25, 0, "%"), AdjustParam.C("l", "Preserve luminosity", true) },
        (c, p, w, h) =>
        {
            var f = PhotoFilters[(int)c["f"]].C;
            // A preset whose color has alpha 0 filters with the current foreground color _fg
            // instead of its own color.
            var color = f.A == 0 ? _fg : f;
            return Adjustments.PhotoFilter(p, color, c["d"], c.B("l"));
        });

    /// <summary>
    /// Temperature and tint each run from -100 to 100 and start at 0.
    /// </summary>
    private void AdjTemperature() => Dlg("Temperature & Tint", "Warm up or cool down the image",
        new[] { AdjustParam.S("t", "Temperature", -100, 100, 0), AdjustParam.S("i", "Tint", -100, 100, 0) },
        (c, p, w, h) => Adjustments.TemperatureTint(p, c["t"], c["i"]));

    /// <summary>
    /// The only adjustment here that also receives the image width and height; shadows start at 35
    /// percent and highlights at 0.
    /// </summary>
    private void AdjShadows() => Dlg("Shadows / Highlights", "Recover detail in dark and bright areas",
        new[] { AdjustParam.S("s", "Shadows", 0, 100, 35, 0, "%"), AdjustParam.S("h", "Highlights", 0, 100, 0, 0, "%") },
        (c, p, w, h) => Adjustments.ShadowsHighlights(p, w, h, c["s"], c["h"]));
}
