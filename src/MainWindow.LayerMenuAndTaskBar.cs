using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxtaTor.Core;
using IxtaTor.Tools;
using IxtaTor.UI;

namespace IxtaTor;

public partial class MainWindow : Window, IEditorHost
{
    /// <summary>Layer menu (Layer ribbon & right-click): every verb appears only
    /// when it applies, with its icon, accelerator, and live context label — no dead rows.</summary>
    ContextMenu BuildLayerMenu(Layer l)
    {
        // A new menu is built on every call from the layer's state at that moment, so toggle
        // labels such as Lock or Unlock and the conditional rows always match the layer when the
        // menu opens.
        var m = new ContextMenu();
        m.Items.Add(UIx.Item("Rename…", () => RenameLayer(l), "Double-click", "text"));
        m.Items.Add(UIx.Item("Duplicate layer", DuplicateLayer, "Ctrl+J", "duplicate"));
        m.Items.Add(UIx.Item("Delete layer", DeleteLayer, null, "trash"));
        m.Items.Add(new Separator());
        m.Items.Add(UIx.Item("Select layer pixels", () => SelectLayerPixels(l), "Ctrl+click thumb", "selectall"));
        if (l.IsAdjustment) m.Items.Add(UIx.Item("Edit adjustment…", () => EditAdjustmentLayer(l), "Double-click", l.AdjustIcon));
        if (l.IsText) m.Items.Add(UIx.Item("Edit text", () => Ctl.EditTextLayer(l), "Double-click", "text"));
        // Rasterize is offered for text layers and for layers whose `Psd` has a `KindLabel`; a
        // layer with no `Psd` counts as having none.
        if (l.IsText || l.Psd?.KindLabel != null) m.Items.Add(UIx.Item("Rasterize layer", RasterizeLayer, null, "image"));
        m.Items.Add(new Separator());
        if (!l.HasMask)
        {
            m.Items.Add(UIx.Item("Add mask", () => AddMask(0), null, "mask"));
            // Only shown when the active document has a selection; it calls the same `AddMask` as
            // the plain row, with 2 instead of 0.
            if (_active?.HasSelection == true) m.Items.Add(UIx.Item("Add mask from selection", () => AddMask(2)));
        }
        else
        {
            m.Items.Add(UIx.Item(l.MaskEnabled ? "Disable mask" : "Enable mask", ToggleMaskEnabled, "Shift+click mask", "mask"));
            m.Items.Add(UIx.Item("Invert mask", InvertMask, null, "invert"));
            // Apply and delete share `DeleteMask`, with true for apply and false for delete;
            // adjustment layers get only delete.
            if (!l.IsAdjustment) m.Items.Add(UIx.Item("Apply mask", () => DeleteMask(true), null, "check"));
            m.Items.Add(UIx.Item("Delete mask", () => DeleteMask(false), null, "trash"));
        }
        m.Items.Add(UIx.Item(l.Clipped ? "Release clipping mask" : "Create clipping mask", ToggleClipping, "Ctrl+Alt+G", "clip"));
        // A null or empty `Group` counts as ungrouped, so the menu offers grouping instead.
        if (!string.IsNullOrEmpty(l.Group)) m.Items.Add(UIx.Item("Remove from group", UngroupActiveLayer, "Ctrl+Shift+G", "folder-group"));
        else m.Items.Add(UIx.Item("Put in new group", GroupActiveLayer, "Ctrl+G", "folder-group"));
        m.Items.Add(UIx.Item(l.Locked ? "Unlock layer" : "Lock layer", () => ToggleLock(l), null, l.Locked ? "unlock" : "lock"));
        m.Items.Add(UIx.Item(l.Visible ? "Hide layer" : "Show layer", () => ToggleVisible(l), null, l.Visible ? "eyeoff" : "eye"));
        m.Items.Add(new Separator());
        m.Items.Add(UIx.Item("Merge down", MergeDown, "Ctrl+E", "merge"));
        m.Items.Add(UIx.Item("Merge visible", MergeVisible, "Ctrl+Shift+E", "layers"));
        m.Items.Add(UIx.Item("Flatten image", FlattenImage, null, "image"));
        m.Items.Add(new Separator());
        m.Items.Add(UIx.Item("Flip horizontal", () => LayerTransform("Flip Layer Horizontal", Transforms.FlipH), null, "fliph"));
        m.Items.Add(UIx.Item("Flip vertical", () => LayerTransform("Flip Layer Vertical", Transforms.FlipV), null, "flipv"));
        m.Items.Add(UIx.Item("Free transform", Ctl.BeginFreeTransform, "Ctrl+T", "transform"));
        return m;
    }
    void OnLayerThumbDown(object sender, MouseButtonEventArgs e)
    {
        // Returns on the second and later presses of a multi-click, so only the first press of a
        // double-click does anything here.
        if ((sender as FrameworkElement)?.Tag is not Layer l || e.ClickCount > 1) return;
        // Ctrl+click turns the layer's pixels into a selection. Otherwise the click makes the
        // layer active if it is not already active, or if it is in mask-edit. A non-adjustment
        // layer that was editing its mask is switched back to pixel editing by `SetEditTarget(l,
        // false)`.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { SelectLayerPixels(l); e.Handled = true; }
        else if (l.EditMask || _active?.ActiveLayer != l) { _active!.ActiveLayer = l; if (l.EditMask && !l.IsAdjustment) SetEditTarget(l, false); }
    }
    void OnLayerMaskDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Layer l) return;
        // Shift is tested before Control, so Shift+Ctrl toggles the mask. Both branches make the
        // layer active first, because the calls that follow take no layer argument.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { _active!.ActiveLayer = l; ToggleMaskEnabled(); e.Handled = true; }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { _active!.ActiveLayer = l; MaskToSelection(); e.Handled = true; }
        else if (!l.EditMask || _active?.ActiveLayer != l) { SetEditTarget(l, true); e.Handled = true; }
        else e.Handled = true; // stay in mask-edit, no mouseleave bounce
    }

    /// <summary>Inline visibility/lock toggles: the eye and padlock
    /// columns at the row's left — one click toggles, no menu trip.</summary>
    void OnLayerEyeClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Layer l) ToggleVisible(l);
        // The event is marked handled even when `Tag` holds no layer, so the click never bubbles
        // up to the row.
        e.Handled = true;
    }
    void OnLayerLockClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Layer l) ToggleLock(l);
        e.Handled = true;
    }
    void ToggleVisible(Layer l)
    {
        if (_active == null) return;
        // The snapshot is taken before the change so that `Record` stores the state to return to.
        // Visibility re-renders because the composite changes; the lock toggle below changes no
        // pixels and skips the render.
        var before = _active.Capture();
        l.Visible = !l.Visible; _active.RenderAll();
        _active.Record(l.Visible ? "Show Layer" : "Hide Layer", before, l.Visible ? "◉" : "◉");
    }
    void ToggleLock(Layer l)
    {
        if (_active == null) return;
        var before = _active.Capture();
        l.Locked = !l.Locked;
        _active.Record(l.Locked ? "Lock Layer" : "Unlock Layer", before, "🔒");
    }

    // ── Navigator rect: viewport within the image. ──
    Rect NavImageRect()
    {
        var doc = _active;
        // 12 is the 6px inset on both sides. Example: a 212×162 box with a 400×200 document gives
        // bw 200 and bh 150. Then z = min(0.5, 0.75) = 0.5, the image is 200×100, and the rect is
        // (6, 31, 200, 100).
        double bw = NavBox.ActualWidth - 12, bh = NavBox.ActualHeight - 12; // 6px inset
        if (doc == null || bw <= 0 || bh <= 0) return Rect.Empty;
        double z = Math.Min(bw / doc.Width, bh / doc.Height);
        double iw = doc.Width * z, ih = doc.Height * z;
        return new Rect(6 + (bw - iw) / 2, 6 + (bh - ih) / 2, iw, ih);
    }
    void UpdateNavRect()
    {
        var doc = _active; var r = NavImageRect();
        if (doc == null || r.IsEmpty || Canvas.ActualWidth <= 0) { NavRect.Visibility = Visibility.Collapsed; return; }
        double z = r.Width / doc.Width;
        var tl = Canvas.ToDoc(new Point(0, 0));
        var br = Canvas.ToDoc(new Point(Canvas.ActualWidth, Canvas.ActualHeight));
        // Canvas corners in document space are scaled by z and offset by r. With the example rect,
        // a top-left corner at document (100, 50) lands at (56, 56).
        var vr = new Rect(new Point(r.X + tl.X * z, r.Y + tl.Y * z), new Point(r.X + br.X * z, r.Y + br.Y * z));
        // The image rect is padded by 1px so a viewport flush with the image edge is kept. A view
        // wholly outside the image becomes empty and hides the rectangle.
        vr.Intersect(new Rect(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2));
        if (vr.IsEmpty) { NavRect.Visibility = Visibility.Collapsed; return; }
        NavRect.Visibility = Visibility.Visible;
        System.Windows.Controls.Canvas.SetLeft(NavRect, vr.X); System.Windows.Controls.Canvas.SetTop(NavRect, vr.Y);
        // Keeps at least 4px per side so the rectangle stays visible at deep zoom.
        NavRect.Width = Math.Max(4, vr.Width); NavRect.Height = Math.Max(4, vr.Height);
    }
    /// <summary>Jump: a point in navigator space → the matching image point, centred in the canvas.</summary>
    void NavJump(Point p)
    {
        var doc = _active; var r = NavImageRect();
        if (doc == null || r.IsEmpty) return;
        double z = r.Width / doc.Width;
        // This is the inverse of the navigator mapping. With the example rect, p = (106, 81) gives
        // ((106−6)/0.5, (81−31)/0.5) = (200, 100), the image centre.
        Canvas.CenterOn(new Point((p.X - r.X) / z, (p.Y - r.Y) / z));
    }

    // ── Task bar: contextual verbs for the active document — selection actions while a
    //    selection lives, whole-image actions otherwise. ──
    void BuildTaskBar() { RebuildTaskBar(); }

    void RebuildTaskBar()
    {
        // Local helper that adds a 1px vertical divider using the `Line2` brush resource.
        void Sep() => TaskBarStack.Children.Add(new Border { Width = 1, Height = 18, Background = UIx.R<Brush>("Line2"),
            Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
        // Clearing first means repeated rebuilds replace the buttons instead of adding more.
        TaskBarStack.Children.Clear();
        // The View menu's task-bar toggle hides it as well.
        if (_active == null || _taskBarHidden) { TaskBar.Visibility = Visibility.Collapsed; return; }
        TaskBar.Visibility = Visibility.Visible;
        if (_active.HasSelection)
        {   // selection actions while a selection lives (crops affect the whole image with none)
            AddTaskButton("crop", "Crop to selection", CropToSelection);
            AddTaskButton("invert", "Invert", InvertSelection);
            AddTaskButton("bucket", "Fill", () => FillSelection(true));
            AddTaskButton("duplicate", "Layer via copy", LayerViaCopy);
            Sep();
            AddTaskButton("deselect", "Deselect", Ctl.Deselect);
        }
        else
        {
            // These two calls pass `intent: true`, so `AddTaskButton` gives them the `IntentBtn` style.
            AddTaskButton("sparkle", "Auto enhance", AutoEnhance, intent: true);
            AddTaskButton("cutout", "Remove background", RemoveBackground, intent: true);
            Sep();
            AddTaskButton("image", "Add image", () => PlaceImage());
            AddTaskButton("transform", "Transform", Ctl.BeginFreeTransform);
            AddTaskButton("export", "Export", ExportDoc);
        }
        void AddTaskButton(string key, string label, Action? act, bool disabled = false, bool intent = false)
        {
            // `AddTaskButton` never receives a `disabled` argument from these calls, so every task button is
            // built with `disabled` false.
            var btn = TaskBtn(key, label, act!);
            btn.IsEnabled = !disabled;
            // Intent verbs take the intent button style.
            if (intent) btn.Style = UIx.R<Style>("IntentBtn");
            TaskBarStack.Children.Add(btn);
        }
    }
}
