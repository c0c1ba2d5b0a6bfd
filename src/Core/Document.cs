/*
 * Holds one open image: its layers, named groups, selection, view and file state, a cached
 * flattened image with its display bitmap, and undo history. After an edit, Render or RenderAll
 * composites into Flat, copies that rectangle into the display bitmap and raises Rendered. Undo
 * and redo reapply whole-document snapshots from Capture through Restore, onto the same Layer
 * objects. Paint strokes add a pixel patch instead, which is written into the snapshot's layer
 * array before Restore. Value changes go out through PropertyChanged, and selection or structure
 * changes through StructureChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxtaTor.Core;

public sealed class Document : INotifyPropertyChanged
{
    private Layer? _active;
    private byte[]? _selection;
    /// One-deep "Reselect": set whenever a selection is replaced by a different one
    /// (including a deselect), so the last selection can be brought back.
    private byte[]? _previousSelection;
    private string? _filePath;
    private string _title;
    private bool _dirty;
    private BitmapSource? _thumb;

    /// <summary>
    /// EnsureDisplay allocates Flat and Display here, which rendering depends on; the new document
    /// has no layers yet.
    /// </summary>
    public Document(int w, int h, string title, string baseHistory = "New Document")
    {
        Width = w; Height = h; _title = title;
        History = new History(baseHistory);
        EnsureDisplay();
    }

    public static Document CreateBlank(int w, int h, string title, Color bg)
    {
        var doc = new Document(w, h, title, "New Document");
        var px = new uint[w * h];
        // A colour with alpha 0 leaves the array zeroed, fully transparent, and the layer is named
        // Layer 1 rather than Background.
        if (bg.A > 0) System.Array.Fill(px, Px.FromColor(bg));
        var layer = new Layer(bg.A > 0 ? "Background" : "Layer 1", w, h, px);
        doc.Layers.Add(layer); doc.ActiveLayer = layer;
        // A full render makes Flat and Display match the new layer before the document is handed
        // out.
        doc.RenderAll(); layer.RefreshThumbnail(56);
        return doc;
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public History History { get; }
    public ObservableCollection<Layer> Layers { get; } = new();
    /// Named layer groups, keyed by each layer's Group path (nested via '/'),
    /// holding the groups' visibility and opacity.
    public Dictionary<string, GroupInfo> Groups { get; set; } = new();
    /// Preserved layered-PSD source when this document came from a PSD/PSB.
    public PsdDocData? PsdData { get; set; }

    public Layer? ActiveLayer
    {
        get => _active;
        set
        {
            // Setting the same layer again does nothing and raises no event; otherwise the
            // IsActive flag moves from the old layer to the new one.
            if (ReferenceEquals(_active, value)) return;
            if (_active != null) _active.IsActive = false;
            _active = value;
            if (_active != null) _active.IsActive = true;
            OnChanged(nameof(ActiveLayer));
        }
    }

    /// <summary>
    /// -1 when no layer is active or the active layer is not in Layers.
    /// </summary>
    public int ActiveIndex => _active != null ? Layers.IndexOf(_active) : -1;

    /// Cached flattened image, one packed pixel per document pixel, kept current
    /// by every full or partial composite.
    public uint[] Flat { get; private set; }
    public WriteableBitmap? Display { get; private set; }

    public byte[]? Selection => _selection;
    public bool HasSelection => _selection != null;
    /// Outline of the current selection mask, built once per selection change.
    /// Null when there's no selection.
    public Geometry? SelectionOutline { get; private set; }
    /// Tight rectangle around the selection mask's nonzero pixels, computed once
    /// per selection change. Empty when there's no selection.
    public Int32Rect SelectionBounds { get; private set; }

    public string? FilePath { get => _filePath; set { _filePath = value; OnChanged(nameof(FilePath)); } }
    public string Title { get => _title; set { _title = value; OnChanged(nameof(Title)); OnChanged(nameof(TabTitle)); } }
    public bool IsDirty
    {
        get => _dirty;
        // Events fire only when the value actually changes, and they include TabTitle.
        set { if (_dirty != value) { _dirty = value; OnChanged(nameof(IsDirty)); OnChanged(nameof(TabTitle)); } }
    }
    /// <summary>
    /// Appends a bullet while there are unsaved changes, e.g. "Untitled •".
    /// </summary>
    public string TabTitle => _dirty ? _title + " •" : _title;
    public BitmapSource? Thumbnail
    {
        get => _thumb;
        private set { _thumb = value; OnChanged(nameof(Thumbnail)); }
    }

    // ----- View state (per document) -----
    public double Zoom { get => _zoom; set { _zoom = value; OnChanged(nameof(Zoom)); OnChanged(nameof(ZoomText)); } }
    public Vector Pan;
    public bool ViewInitialized;   // fit-to-window on first layout
    /// <summary>
    /// A zoom of 0.5 shows "50%".
    /// </summary>
    public string ZoomText => $"{Math.Round(_zoom * 100)}%";
    private double _zoom = 1;

    // ---------- Composite cache management ----------
    public void EnsureDisplay()
    {
        // Reallocates only when the size changed; the new Flat is all zeros, so a full render is
        // needed afterwards to fill it.
        if (Display == null || Display.PixelWidth != Width || Display.PixelHeight != Height)
        {
            // Pbgra32 matches the premultiplied layout that WritePremul writes.
            Display = new WriteableBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32, null);
            Flat = new uint[Width * Height];
            OnChanged(nameof(Display));
        }
    }

    public void Render(Int32Rect r)
    {
        r = RectUtil.Clip(r, Width, Height);
        if (RectUtil.IsEmptyRect(r)) return;
        EnsureDisplay();
        Compositor.Composite(Layers, Width, Height, r, Flat, groups: Groups);
        // The bitmap is locked for the back-buffer write and unlocked after r is marked dirty, so
        // only the changed area is updated; Rendered then receives the clipped rectangle.
        Display!.Lock();
        Compositor.WritePremul(Flat, Width, r, Display.BackBuffer, Display.BackBufferStride);
        Display.AddDirtyRect(r);
        Display.Unlock();
        Rendered?.Invoke(r);
    }
    public void RenderAll() => Render(new Int32Rect(0, 0, Width, Height));
    public void RefreshThumbnail() => Thumbnail = ThumbnailMaker.Make(Flat, Width, Height, 64, true);

    public void RefreshAllLayerThumbs()
    {
        foreach (var l in Layers) l.RefreshThumbnail(56);
        RefreshThumbnail();
    }

    /// Apply a new selection (null = none). Mask is document-sized, 255 = selected.
    public void SetSelection(byte[]? mask)
    {
        if (mask != null && mask.Length != Width * Height)
            throw new System.ArgumentException("Selection dimensions must match the document.", nameof(mask));
        // A new selection displaces the old one — remember it for Reselect.
        if (mask != null && SelectionOps.IsEmpty(mask)) mask = null;   // keep "no selection" canonical (null)
        // Only a selection of the current size is remembered, and setting the very same array
        // again does not displace it. A deselect (null) does displace the old selection.
        if (_selection != null && _selection.Length == Width * Height
            && !ReferenceEquals(mask, _selection))
            _previousSelection = _selection;
        _selection = mask;
        // Outline and bounds are computed once here, so drawing code reuses them until the next
        // change.
        SelectionOutline = mask == null ? null : SelectionOps.Outline(mask, Width, Height);
        SelectionBounds = mask == null ? Int32Rect.Empty : SelectionOps.Bounds(mask, Width, Height);
        OnChanged(nameof(HasSelection));
        StructureChanged?.Invoke();
    }

    /// Swap back to the last-displaced selection ("Reselect").
    /// False when there's no prior selection to restore (fresh doc, a doc resized
    /// since, or nothing's been changed yet).
    public bool Reselect()
    {
        if (_previousSelection == null || _previousSelection.Length != Width * Height) return false;
        // After a successful Reselect the two swap: with A current and B previous, B becomes
        // current and A previous, so calling again toggles back.
        SetSelection(_previousSelection);
        return true;
    }

    public void NotifyStructure()
    {
        StructureChanged?.Invoke();
        OnChanged(nameof(Width)); OnChanged(nameof(Height));
    }

    // ---------- History ----------
    public DocState Capture() => new()
    {
        W = Width, H = Height, Active = ActiveIndex, Sel = _selection,
        Groups = new Dictionary<string, GroupInfo>(Groups),
        Layers = Layers.Select(l => new LayerState
        {
            L = l, Pixels = l.Pixels, Mask = l.Mask, W = l.Width, H = l.Height,
            Name = l.Name, Visible = l.Visible, Locked = l.Locked, Opacity = l.Opacity,
            Fill = l.Fill, Blend = l.Blend, MaskEnabled = l.MaskEnabled,
            Clipped = l.Clipped, Group = l.Group, Adjustment = l.Adjustment, Text = l.Text, Psd = l.Psd, Style = l.Style
        }).ToArray()
    };

    /// <summary>
    /// Reapplies a snapshot to the very Layer objects it recorded, so layer identity survives undo
    /// and redo. Capture keeps pixel, mask and selection arrays by reference and copies only the
    /// Groups dictionary, so writing into those arrays in place also shows in older snapshots.
    /// Pixel patches are what restore such in-place changes.
    /// </summary>
    public void Restore(DocState s)
    {
        // Size is set first, so the selection size check and EnsureDisplay below use the restored
        // size.
        Width = s.W; Height = s.H;
        Layers.Clear();
        foreach (var ls in s.Layers)
        {
            var l = ls.L;
            l.SetPixels(ls.Pixels, ls.W, ls.H);
            l.SetMask(ls.Mask);
            l.Name = ls.Name; l.Visible = ls.Visible; l.Locked = ls.Locked;
            l.Opacity = ls.Opacity; l.Fill = ls.Fill; l.Blend = ls.Blend;
            l.MaskEnabled = ls.MaskEnabled; l.Clipped = ls.Clipped; l.Group = ls.Group;
            // IsActive is cleared on every layer; the ActiveLayer setter below sets it on one.
            l.Adjustment = ls.Adjustment; l.Text = ls.Text; l.Style = ls.Style; l.Psd = ls.Psd; l.IsActive = false;
            Layers.Add(l);
        }
        Groups = s.Groups != null ? new Dictionary<string, GroupInfo>(s.Groups) : new();
        // Clearing _active first makes the setter run fully even when the restored active layer is
        // the same object, so its IsActive flag is set again.
        _active = null;
        // An out-of-range index falls back to the first layer, or null when there are no layers.
        ActiveLayer = s.Active >= 0 && s.Active < Layers.Count ? Layers[s.Active] : Layers.FirstOrDefault();
        EnsureDisplay();
        // This goes through SetSelection, so restoring a snapshot also updates the Reselect slot.
        SetSelection(s.Sel);
        RenderAll();
        RefreshAllLayerThumbs();
        NotifyStructure();
    }

    public void Record(string name, DocState before, string icon = "•")
    {
        // before is the caller's snapshot taken ahead of the edit; the After snapshot is taken
        // now.
        History.Push(new HistoryEntry { Name = name, Icon = icon, Before = before, After = Capture() });
        IsDirty = true;
    }

    /// Paint-stroke / local-edit fast path: instead of a second full snapshot, record
    /// the touched pixels' before/after against the one layer. Before/After both hold
    /// the current state; the patch is applied to it on Undo/Redo.
    public void RecordPatch(string name, Layer l, Int32Rect r, uint[] before, uint[] after, string icon = "•", bool isMask = false)
    {
        // One snapshot serves as both Before and After, so restoring it alone changes nothing; the
        // patch's Before or After pixels make the difference.
        var now = Capture();
        History.Push(new HistoryEntry
        {
            Name = name, Icon = icon, Before = now, After = now,
            Patch = new PixelPatch { L = l, IsMask = isMask, R = r, Before = before, After = after }
        });
        IsDirty = true;
    }

    /// The pixel (or mask) array a patch targets, looked up by layer identity in a snapshot.
    private static uint[]? PatchTarget(DocState st, PixelPatch p)
    {
        // Matching is by reference, which works because Restore keeps the same Layer objects; when
        // the layer is absent, null is returned and the patch is skipped.
        var ls = st.Layers.FirstOrDefault(x => ReferenceEquals(x.L, p.L));
        if (ls == null) return null;
        return p.IsMask ? ls.Mask : ls.Pixels;
    }

    public bool Undo()
    {
        var e = History.TakeUndo();
        if (e == null) return false;
        if (e.Patch != null)
        {
            // For a patch entry Before and After are the same snapshot, so looking in After finds
            // the array Restore will reapply. The patch is written first so that Restore's render
            // shows it.
            var t = PatchTarget(e.After, e.Patch);
            if (t != null) PixelPatch.Put(t, e.Patch.L.Width, e.Patch.R, e.Patch.Before);
        }
        Restore(e.Before);
        IsDirty = true;
        return true;
    }

    public bool Redo()
    {
        var e = History.TakeRedo();
        if (e == null) return false;
        if (e.Patch != null)
        {
            // Mirrors Undo, but with the patch's After pixels.
            var t = PatchTarget(e.After, e.Patch);
            if (t != null) PixelPatch.Put(t, e.Patch.L.Width, e.Patch.R, e.Patch.After);
        }
        Restore(e.After);
        IsDirty = true;
        return true;
    }

    /// Jump the stack cursor to an entry (clicked in the History panel).
    public void JumpTo(int entryIndex)
    {
        // Clicking entry 2 steps until History.Index equals 3; a false from Undo or Redo ends
        // either loop.
        int target = entryIndex + 1;
        while (History.Index > target && Undo()) { }
        while (History.Index < target && Redo()) { }
    }

    /// <summary>
    /// Forgets Reselect and reallocates Flat and Display. Layers and the selection keep their old
    /// size, and Composite skips layers whose size differs.
    /// </summary>
    public void SetSize(int w, int h) { _previousSelection = null; Width = w; Height = h; EnsureDisplay(); }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised after each render with the clipped rectangle that changed.
    /// </summary>
    public event System.Action<Int32Rect>? Rendered;
    /// <summary>
    /// Raised on every selection change and by NotifyStructure.
    /// </summary>
    public event System.Action? StructureChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
