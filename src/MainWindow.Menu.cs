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
    /// Document that every menu action reads; null means no document is open. Close all closes each
    /// document through CloseDoc, which asks to save and shows the home screen after the last.
    /// </summary>
    private Document _active;
    private bool _editingBg;
    private readonly DispatcherTimer _thumbTimer;
    private readonly DispatcherTimer _toastTimer;
    private bool _panelsHidden, _taskBarHidden;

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
        // Rebuilt on every opening, so the list always reflects AppStore.GetRecent() at that
        // moment rather than when the menu was built.
        recent.SubmenuOpened += (_, _) =>
        {
            recent.Items.Clear();
            var list = AppStore.GetRecent().Select(r => r.Path!).ToList();
            // An empty list shows a disabled placeholder, but the separator and Clear list are
            // still appended below it.
            if (list.Count == 0) recent.Items.Add(new MenuItem { Header = "(empty)", IsEnabled = false });
            foreach (var p in list)
            {
                var path = p;
                // The header shows only the file name, while the click opens the full stored path.
                recent.Items.Add(M(Path.GetFileName(p), () => OpenPath(path)));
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
            M("Save", () => SaveDoc(_active), "Ctrl+S", "save"),
            M("Save as…", () => SaveDoc(_active, true), "Ctrl+Shift+S"),
            M("Export…", ExportDoc, "Ctrl+Alt+E", "export"),
            S(),
            M("Close", () => CloseDoc(_active), "Ctrl+W", "close"),
            M("Close all", () => { foreach (var d in Docs.ToList()) if (!CloseDoc(d)) return; }),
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
            M("Copy", () => Copy(false), "Ctrl+C", "duplicate"),
            M("Copy merged", () => Copy(true), "Ctrl+Shift+C"),
            M("Paste", Paste, "Ctrl+V", "paste"),
            M("Clear", ClearSelection, "Delete", "eraser"),
            S(),
            M("Fill with foreground", () => FillSelection(true), "Alt+Backspace", "bucket"),
            M("Fill with background", () => FillSelection(false), "Ctrl+Backspace"),
            M("Stroke selection", StrokeSelection, icon: "marquee"),
            M("Content-Aware Fill", ContentAwareFill, "Shift+F5", "contentaware"),
            S(),
            M("Free transform", () => Ctl.BeginFreeTransform(), "Ctrl+T", "transform"),
            M("Flip layer horizontal", () => Ctl.FlipTransform(true), icon: "fliph"),
            M("Flip layer vertical", () => Ctl.FlipTransform(false), icon: "flipv")));

        // Entries ending in an ellipsis open a parameter dialog through Dlg; Invert, Desaturate
        // and the Auto entries run QuickAdjust immediately on the active layer, limited to the
        // selection. RotateCanvas takes 1 for 90° clockwise, 2 for 180° and -1 for 90°
        // counter-clockwise. FlipCanvas's flag is true for horizontal, as with FlipTransform in the
        // Edit menu.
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
                M("Rotate 90° clockwise", () => RotateCanvas(1), icon: "rotate"),
                M("Rotate 90° counter-clockwise", () => RotateCanvas(-1), icon: "rotate-left"),
                M("Rotate 180°", () => RotateCanvas(2)),
                S(),
                M("Flip canvas horizontal", () => FlipCanvas(true), icon: "fliph"),
                M("Flip canvas vertical", () => FlipCanvas(false), icon: "flipv")),
            S(),
            M("Crop to selection", CropToSelection, icon: "crop"),
            M("Trim transparent pixels", Trim),
            M("Flatten image", FlattenImage, icon: "layers")));

        // Layer commands that change the stack record history themselves through Record; the
        // history change then refreshes the title.
        MainMenu.Items.Add(Sub("Layer", null,
            M("New layer", NewLayer, "Ctrl+Shift+N", "plus"),
            AdjMenu(),
            M("Duplicate layer", DuplicateLayer, icon: "duplicate"),
            M("Layer style…", EditLayerStyle),
            M("Delete layer", DeleteLayer, icon: "trash"),
            M("Rename layer…", () => { if (ActiveLayerOrToast() is { } l) RenameLayer(l); }, icon: "text"),
            S(),
            M("New layer via copy", LayerViaCopy, "Ctrl+J"),
            M("New layer via cut", LayerViaCut, "Ctrl+Shift+J"),
            S(),
            M("Merge down", MergeDown, "Ctrl+E", "merge"),
            M("Merge visible", MergeVisible, "Ctrl+Shift+E"),
            M("Flatten image", FlattenImage),
            S(),
            // A negative MoveLayer direction moves toward the front of the stack.
            M("Bring forward", () => MoveLayer(-1), icon: "up"),
            M("Send backward", () => MoveLayer(1), icon: "down"),
            M("Bring to front", () => MoveLayerTo(true)),
            M("Send to back", () => MoveLayerTo(false)),
            S(),
            // The same toggles as the layer row's padlock and eye, on the active layer.
            M("Lock / unlock", () => { if (ActiveLayerOrToast() is { } l) ToggleLock(l); }, icon: "lock"),
            M("Show / hide", () => { if (ActiveLayerOrToast() is { } l) ToggleVisible(l); }, icon: "eye"),
            S(),
            Sub("Layer mask", "mask",
                M("Reveal all", () => AddMask(0), icon: "mask"),
                M("Hide all", () => AddMask(1)),
                M("From selection", () => AddMask(2), icon: "selectall"),
                S(),
                M("Disable / enable", ToggleMaskEnabled, "Shift+click mask"),
                M("Invert mask", InvertMask, icon: "invert"),
                M("Load as selection", MaskToSelection),
                S(),
                M("Apply mask", () => DeleteMask(true), icon: "check"),
                M("Delete mask", () => DeleteMask(false), icon: "trash")),
            M("Create / release clipping mask", ToggleClipping, "Ctrl+Alt+G", "clip"),
            Sub("Group", "folder-group",
                M("Put in new group", GroupActiveLayer, "Ctrl+G", "folder-group"),
                M("Remove from group", UngroupActiveLayer, "Ctrl+Shift+G"),
                M("Show / hide group", ToggleGroupVisibility, icon: "eye")),
            M("Rasterize layer", RasterizeLayer, icon: "image")));

        // Each modifier hands ModifySelection a function of the selection, its size and the amount
        // t the user enters; ModifySelection reads them from the current document when it runs.
        MainMenu.Items.Add(Sub("Select", null,
            M("All", SelectAll, "Ctrl+A", "selectall"),
            M("Deselect", Ctl.Deselect, "Ctrl+D", "deselect"),
            M("Inverse", InvertSelection, "Ctrl+Shift+I", "invert"),
            M("Reselect", Reselect, "Ctrl+Shift+D"),
            S(),
            M("Select layer pixels", () => { if (ActiveLayerOrToast() is { } l) SelectLayerPixels(l); }),
            M("Select by foreground color", SelectByColor, icon: "wand"),
            S(),
            M("Smooth…", () => ModifySelection("Smooth", "Radius (px)", 2, (sel, w, h, t) => SelectionOps.Smooth(sel, w, h, t))),
            M("Border…", () => ModifySelection("Border", "Width (px)", 4, SelectionBand)),
            M("Feather…", () => ModifySelection("Feather", "Radius (px)", 4, (sel, w, h, t) => SelectionOps.Feather(sel, w, h, t))),
            M("Expand…", () => ModifySelection("Expand", "By (px)", 4, (sel, w, h, t) => SelectionOps.Grow(sel, w, h, t))),
            M("Contract…", () => ModifySelection("Contract", "By (px)", 4, (sel, w, h, t) => SelectionOps.Grow(sel, w, h, -t)))));

        // Entries without an ellipsis (Sharpen, Emboss, Find edges, Clouds) run at once through
        // LayerOp on the active layer; the others open their parameter dialog.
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
                M("Emboss", () => LayerOp("Emboss", (p, w, h) => Filters.Emboss(p, w, h, 135, 150))),
                M("Find edges", () => LayerOp("Find Edges", (p, w, h) => Filters.FindEdges(p, w, h, true)))),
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
            M("Zoom in", () => Canvas.ZoomAt(new Point(Canvas.ActualWidth / 2, Canvas.ActualHeight / 2), Canvas.Zoom * 1.25), "Ctrl++", "plus"),
            M("Zoom out", () => Canvas.ZoomAt(new Point(Canvas.ActualWidth / 2, Canvas.ActualHeight / 2), Canvas.Zoom / 1.25), "Ctrl+-", "minus"),
            M("Fit on screen", Canvas.Fit, "Ctrl+0", "fit"),
            M("Actual pixels (100%)", Canvas.ActualPixels, "Ctrl+1"),
            S(),
            M("Show / hide panels", TogglePanels, "Tab", "layers"),
            M("Show / hide task bar", () => { _taskBarHidden = !_taskBarHidden; RebuildTaskBar(); }, icon: "more")));

        // Help holds the shortcut list, a link to the data folder and the About box, which appends
        // a version only when CurrentVersion is non-empty.
        MainMenu.Items.Add(Sub("Help", null,
            M("Keyboard shortcuts", () => InfoDialogs.Shortcuts(this), icon: "keyboard"),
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
            l.SetTarget(Filters.Masked(orig, res, d.Selection), true);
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
        new[] { AdjustParam.Ch("f", "Filter", 0, PhotoFilters.Select(x => x.name).ToArray()), AdjustParam.S("d", "Density", 1, 100, 25, 0, "%"), AdjustParam.C("l", "Preserve luminosity", true) },
        (c, p, w, h) =>
        {
            var f = PhotoFilters[(int)c["f"]].c;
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
