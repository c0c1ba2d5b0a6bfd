/*
 * Builds the editor's side panels once and wires their controls to the active document in
 * `_active`. `BuildPanels` creates swatches, tab strips, adjustment and layer buttons, and
 * attaches handlers that turn clicks, slider moves, list selections and drags into changes on that
 * document. Each change takes a snapshot with `Capture`, mutates, calls `RenderAll` and then
 * `Record`s a history entry with that snapshot. The `_layerSync`, `_historySync` and `_opSync`
 * flags are raised while code sets controls itself, so their handlers ignore those echoes.
 * `BindPanels` rebinds the lists to a document and must run before the `Sync*Selection` methods
 * can match rows.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using IxtaTor.Core;
using IxtaTor.Tools;
using IxtaTor.UI;

namespace IxtaTor;

public partial class MainWindow : IEditorHost
{
    /// <summary>
    /// Turns an adjustment layer's icon key into the icon its row in the layers panel shows. The
    /// row template binds Layer.AdjustIcon through it, because Ico.Kind is a plain property that a
    /// binding cannot set.
    /// </summary>
    public static readonly FuncConverter IconOf = new(k => k is string s ? new Ico(s, 18) : null);

    // ---- panel build & wiring ---------------------------------------------
    private void BuildPanels()
    {
        // Colour swatches — click = foreground, right-click = background
        foreach (string hex in SwatchHex)
        {
            // Each loop pass has its own `color24`, so every dot's two handlers capture that dot's
            // colour and not the last one parsed.
            Px.TryParseHex(hex, out var color24);
            var dot = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(color24),
                Margin = new Thickness(3, 0, 0, 0), Cursor = Cursors.Hand,
                BorderBrush = UIx.R<Brush>("Line2"), BorderThickness = new Thickness(1),
                ToolTip = "#" + hex + " — click: foreground · right-click: background"
            };
            // Both buttons set a colour, but the picker is only updated by a left-click when
            // `_editingBg` is false and by a right-click when it is true.
            dot.MouseLeftButtonDown += (_, _) => { SetFg(color24); if (!_editingBg) Picker.SetColor(color24); };
            dot.MouseRightButtonDown += (_, _) => { SetBg(color24); if (_editingBg) Picker.SetColor(color24); };
            SwatchRow.Children.Add(dot);
        }

        // Only one pane stays visible per tab index; the histogram is recomputed only when its tab
        // is shown, and gets null when there is no document.
        BuildTabStrip(TopTabs, new[] { ("navigator", "Navigator"), ("sliders", "Adjust"), ("levels", "Histogram") },
            i =>
            {
                NavigatorPane.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
                AdjustPane.Visibility = i == 1 ? Visibility.Visible : Visibility.Collapsed;
                HistoPane.Visibility = i == 2 ? Visibility.Visible : Visibility.Collapsed;
                if (i == 2) Histo.Update(_active?.Flat);
            });
        BuildTabStrip(BottomTabs, new[] { ("layers", "Layers"), ("history", "History") },
            i =>
            {
                // Re-syncing after the switch matters because `SyncHistorySelection` only scrolls
                // while the history list is visible.
                LayersPane.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
                HistoryList.Visibility = i == 1 ? Visibility.Visible : Visibility.Collapsed;
                SyncHistorySelection();
            });

        // Adjust choices
        foreach (var (icon, label, action) in new[]
        {
            ("brightness", "Brightness", (Action)(() => NewAdjustmentLayer("brightness"))),
            ("levels", "Levels", (Action)(() => NewAdjustmentLayer("levels"))),
            ("curves", "Curves", (Action)(() => NewAdjustmentLayer("curves"))),
            ("exposure", "Exposure", (Action)(() => NewAdjustmentLayer("exposure"))),
            ("vibrance", "Vibrance", (Action)(() => NewAdjustmentLayer("vibrance"))),
            ("huesat", "Hue / Sat", (Action)(() => NewAdjustmentLayer("huesat"))),
            ("colorbalance", "Color Bal.", (Action)(() => NewAdjustmentLayer("colorbalance"))),
            ("bw", "B & W", (Action)(() => NewAdjustmentLayer("bw"))),
            ("photofilter", "Photo Filter", (Action)(() => NewAdjustmentLayer("photofilter"))),
            ("invert", "Invert", (Action)(() => NewAdjustmentLayer("invert"))),
            ("posterize", "Posterize", (Action)(() => NewAdjustmentLayer("posterize"))),
            ("threshold", "Threshold", (Action)(() => NewAdjustmentLayer("threshold"))),
            ("gradientmap", "Gradient Map", (Action)(() => NewAdjustmentLayer("gradientmap"))),
            ("temp", "Temp / Tint", (Action)AdjTemperature),
            ("shadows", "Shadows", (Action)AdjShadows),
            ("sepia", "Sepia", (Action)AdjSepia),
            ("sparkle", "Auto", (Action)AutoEnhance),
            ("cutout", "Remove BG", (Action)RemoveBackground)
        })
        {
            var inner = new StackPanel();
            inner.Children.Add(new Ico(icon, 20) { HorizontalAlignment = HorizontalAlignment.Center });
            inner.Children.Add(new TextBlock { Text = label, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            // Icons outside the five-name list are adjustment-layer entries; this flag only
            // changes the tooltip text.
            bool isAdjustment = Array.IndexOf(new[] { "temp", "shadows", "sepia", "sparkle", "cutout" }, icon) < 0;
            var b = new Button { Content = inner, Style = UIx.R<Style>("Ghost"), Padding = new Thickness(2, 8, 2, 6), Margin = new Thickness(1),
                ToolTip = isAdjustment ? "New " + label + " adjustment layer (non-destructive)" : label + " — applies to the current layer" };
            b.Click += (_, _) => action();
            AdjustWrap.Children.Add(b);
        }

        // Navigator minimap — click/drag sets the pan
        NavBox.MouseLeftButtonDown += (_, e) => { NavBox.CaptureMouse(); NavJump(e.GetPosition(NavBox)); };
        // Capturing the mouse on press keeps `MouseMove` events coming while the drag leaves the
        // box, and the capture test ignores plain hovering.
        NavBox.MouseMove += (_, e) => { if (NavBox.IsMouseCaptured) NavJump(e.GetPosition(NavBox)); };
        NavBox.MouseLeftButtonUp += (_, _) => NavBox.ReleaseMouseCapture();
        NavBox.SizeChanged += (_, _) => UpdateNavRect();
        NavSlider.ValueChanged += (_, e) =>
        {
            // `_navSync` lets code move the slider without zooming.
            if (_navSync || _active == null) return;
            // The slider value v maps exponentially to a zoom of 0.01·6400^v about the canvas
            // centre: v=0 gives 0.01, v=0.5 gives 0.8, and v=1 gives 64.
            Canvas.ZoomAt(new Point(Canvas.ActualWidth / 2, Canvas.ActualHeight / 2), 0.01 * Math.Pow(6400, e.NewValue));
        };
        _blendButton = UIx.DropButton("Normal", BuildBlendMenu, 130);
        _blendButton.Height = 30;
        BlendHost.Content = _blendButton;
        // Fires once the opacity slider has been still for the timer's interval, so a whole drag
        // becomes one "Layer Opacity" entry built from the snapshot taken before its first change.
        // Clearing `_opBefore` makes the next drag take a fresh snapshot.
        _opCommit.Tick += (_, _) =>
        {
            _opCommit.Stop();
            if (_opBefore != null && _active != null) { _active.Record("Layer Opacity", _opBefore, "◔"); _opBefore = null; }
        };
        OpacitySlider.ValueChanged += (_, e) =>
        {
            // The label is updated even during sync, so programmatic values show too.
            OpacityText.Text = (int)e.NewValue + "%";
            if (_opSync || _active?.ActiveLayer == null) return;
            // Only the first change of a burst captures the before-state.
            if (_opBefore == null) _opBefore = _active.Capture();
            // Slider percent becomes a 0–1 factor, e.g. 45 → 0.45.
            _active.ActiveLayer.Opacity = e.NewValue / 100.0;
            _active.RenderAll();
            // Stop then Start restarts the countdown, so recording waits until changes pause.
            _opCommit.Stop(); _opCommit.Start();
        };
        LayerList.SelectionChanged += (_, _) =>
        {
            if (_layerSync || _active == null) return;
            // Rows are compared by reference, so reselecting the already active layer doesn't
            // assign it again.
            if (LayerList.SelectedItem is Layer l && !ReferenceEquals(l, _active.ActiveLayer)) _active.ActiveLayer = l;
        };
        LayerList.MouseDoubleClick += (_, e) =>
        {
            var li = ItemUnder(e.OriginalSource as DependencyObject);
            if (li == null) return;
            // Adjustment layers are checked before text layers; anything else is renamed, and a
            // double-click outside any row does nothing.
            if (li.IsAdjustment) EditAdjustmentLayer(li);
            else if (li.IsText) Ctl.EditTextLayer(li);
            else RenameLayer(li);
        };
        // layer drag-reorder
        LayerList.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // The press point and row are kept so `PreviewMouseMove` can decide whether a drag has
            // begun.
            _layerDragStart = e.GetPosition(LayerList);
            _layerDragItem = ItemUnder(e.OriginalSource as DependencyObject);
            // Ctrl+click on a row's thumbnail image selects that layer's pixels and is marked
            // handled, so the list doesn't react to that press.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                && _layerDragItem != null && IsInThumb(e.OriginalSource as DependencyObject))
            {
                SelectLayerPixels(_layerDragItem);   // Ctrl+click a thumbnail = select its pixels
                e.Handled = true;
            }
        };
        LayerList.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed || _layerDragItem == null) return;
            // A drag starts only after more than 6 px of vertical travel: 5 px does nothing, 7 px
            // starts it. Moves over a Button are ignored so the row buttons still click.
            if (Math.Abs(e.GetPosition(LayerList).Y - _layerDragStart.Y) <= 6 || e.OriginalSource is Button) return;
            // The pending item is cleared before `DoDragDrop`, so the same press can't start a
            // second drag.
            var item = _layerDragItem; _layerDragItem = null;
            DragDrop.DoDragDrop(LayerList, new DataObject(typeof(Layer), item), DragDropEffects.Move);
        };
        LayerList.AllowDrop = true;
        // Only a `Layer` payload is accepted, and only as a move.
        LayerList.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(typeof(Layer)) ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
        LayerList.Drop += (_, e) =>
        {
            e.Handled = true;
            if (_active is not { } doc || e.Data.GetData(typeof(Layer)) is not Layer dragged) return;
            var target = ItemUnder(e.OriginalSource as DependencyObject);
            int from = doc.Layers.IndexOf(dragged);
            // Dropping below the rows (no target) moves to the last index. With 4 layers, dragging
            // index 1 there gives to=3. Unknown layers or from==to add no history entry.
            int to = target == null ? doc.Layers.Count - 1 : doc.Layers.IndexOf(target);
            if (from < 0 || to < 0 || from == to) return;
            // The snapshot is taken before the move so the recorded entry can restore the old
            // order.
            var before = doc.Capture();
            doc.Layers.Move(from, to);
            doc.RenderAll();
            doc.Record("Reorder Layers", before, "⇅");
            // Re-selects the active layer's row and refreshes opacity, blend and options after the
            // collection change.
            SyncLayerSelection();
        };
        LayerList.ContextMenuOpening += (_, e) =>
        {
            var li = ItemUnder(e.OriginalSource as DependencyObject);
            // Right-clicking outside a row, or with no document, suppresses the menu; otherwise
            // the row becomes active first and the menu is rebuilt for it.
            if (li == null || _active == null) { e.Handled = true; return; }
            _active.ActiveLayer = li;
            LayerList.ContextMenu = BuildLayerMenu(li);
        };
        // A placeholder menu is set so WPF raises `ContextMenuOpening`, which it doesn't do while
        // `ContextMenu` is null.
        LayerList.ContextMenu = new ContextMenu();   // replaced on open
        // Local helper that appends one icon button, in call order, to the layer button row.
        void AddLayerButton(string icon, string tip, Action act)
        {
            var b = new Button { Style = UIx.R<Style>("IconBtn"), Width = 30, Height = 28,
                Content = new Ico(icon, 15), ToolTip = tip, Margin = new Thickness(2, 0, 0, 0) };
            b.Click += (_, _) => act();
            LayerButtons.Children.Add(b);
        }
        {   // dropdown for new adjustment layers
            var b = new Button { Style = UIx.R<Style>("IconBtn"), Width = 30, Height = 28,
                Content = new Ico("adjlayer", 15), ToolTip = "New adjustment layer", Margin = new Thickness(2, 0, 0, 0) };
            // The menu is rebuilt on each click and opened above the button.
            b.Click += (_, _) => { var m = AdjustmentLayerMenu(); m.PlacementTarget = b; m.Placement = PlacementMode.Top; m.IsOpen = true; };
            LayerButtons.Children.Add(b);
        }
        // Passes 2 when the document has a selection and 0 otherwise, including when there is no
        // document.
        AddLayerButton("mask", "Add layer mask (from selection if there is one)", () => AddMask(_active?.HasSelection == true ? 2 : 0));
        AddLayerButton("up", "Move layer up", () => MoveLayer(-1));
        AddLayerButton("down", "Move layer down", () => MoveLayer(1));
        AddLayerButton("merge", "Merge down (Ctrl+E)", MergeDown);
        AddLayerButton("duplicate", "Duplicate layer (Ctrl+J)", DuplicateLayer);
        AddLayerButton("plus", "New layer (Ctrl+Shift+N)", NewLayer);
        AddLayerButton("trash", "Delete layer", DeleteLayer);

        HistoryList.SelectionChanged += (_, _) =>
        {
            // A -1 index, seen while the list is rebound or cleared, is ignored along with the
            // programmatic changes.
            if (_historySync || _active == null || HistoryList.SelectedIndex < 0) return;
            if (Ctl.Busy) return; // can't time-jump mid-progress-job
            // Pending work is completed before the jump, so it lands on a settled history.
            Ctl.FinishPending();
            _active.JumpTo(HistoryList.SelectedIndex);
            AfterHistoryMove();
        };
    }

    /// <summary>
    /// Builds toggle buttons that act as one radio group; the first starts checked, but `onSelect`
    /// isn't called at build time, so panes keep their initial visibility until a click.
    /// </summary>
    private void BuildTabStrip(StackPanel host, (string icon, string label)[] tabs, Action<int> onSelect)
    {
        var toggles = new List<ToggleButton>();
        for (int i = 0; i < tabs.Length; i++)
        {
            // `idx` copies the shared `for` variable so each click handler keeps its own index.
            int idx = i;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Ico(tabs[i].icon, 14) { Margin = new Thickness(0, 0, 6, 0) });
            content.Children.Add(new TextBlock { Text = tabs[i].label, FontSize = 12, FontWeight = FontWeights.SemiBold });
            var tb = new ToggleButton { Content = content, Style = UIx.R<Style>("Segment"), IsChecked = i == 0, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(9, 4, 10, 4) };
            // Sets every toggle from scratch, so a click on the already checked tab, which would
            // untoggle it, leaves it checked.
            tb.Click += (_, _) => { foreach (var t in toggles) t.IsChecked = ReferenceEquals(t, tb); onSelect(idx); };
            toggles.Add(tb);
            host.Children.Add(tb);
        }
    }

    /// <summary>
    /// Walks up from the hit element to its `ListBoxItem` and returns the row's `Layer`, or null
    /// when outside a row. Visual and Visual3D nodes go through `VisualTreeHelper`, and other nodes
    /// such as text runs go through `LogicalTreeHelper`, which they need.
    /// </summary>
    private static Layer? ItemUnder(DependencyObject? src)
    {
        while (src != null && src is not ListBoxItem)
            src = src is Visual || src is Visual3D ? VisualTreeHelper.GetParent(src) : LogicalTreeHelper.GetParent(src);
        return (src as ListBoxItem)?.DataContext as Layer;
    }

    /// <summary>Is the hit inside the layer row's thumbnail (as opposed to the name/buttons)?</summary>
    private static bool IsInThumb(DependencyObject? src)
    {
        // The walk stops at the row, so only an `Image` inside this row counts.
        while (src != null && src is not ListBoxItem)
        {
            if (src is Image) return true;
            src = src is Visual ? VisualTreeHelper.GetParent(src) : LogicalTreeHelper.GetParent(src);
        }
        return false;
    }

    private void BindPanels()
    {
        var doc = _active;
        // Swapping `ItemsSource` can fire `SelectionChanged`, so the flags stay up during the
        // swap; with no document both lists become empty.
        _layerSync = true; LayerList.ItemsSource = doc?.Layers; _layerSync = false;
        _historySync = true; HistoryList.ItemsSource = doc?.History.Entries; _historySync = false;
        SyncLayerSelection();
        SyncHistorySelection();
    }

    private void SyncLayerSelection()
    {
        var doc = _active;
        _layerSync = true;
        LayerList.SelectedItem = doc?.ActiveLayer;
        if (doc?.ActiveLayer != null) LayerList.ScrollIntoView(doc.ActiveLayer);
        _layerSync = false;
        // Opacity 0.45 shows as 45; with no active layer the slider reads 100. `_opSync` keeps
        // this from starting an opacity history entry.
        _opSync = true; OpacitySlider.Value = doc?.ActiveLayer?.Opacity * 100 ?? 100; _opSync = false;
        UIx.SetDropText(_blendButton, doc?.ActiveLayer?.BlendName ?? "Normal");
        UpdateStatus();
        BuildOptions();
    }

    private void SyncHistorySelection()
    {
        if (_active == null) return;
        _historySync = true;
        // List rows sit one below `History.Index`: Index 3 selects row 2, and Index 0 gives -1,
        // which means no selection.
        HistoryList.SelectedIndex = _active.History.Index - 1;
        if (HistoryList.SelectedItem != null && HistoryList.IsVisible) HistoryList.ScrollIntoView(HistoryList.SelectedItem);
        _historySync = false;
    }

    // ---- context menus & history -----------------------------------------
    private ContextMenu BuildBlendMenu()
    {
        var menu = new ContextMenu();
        // Without an active layer the default mode is marked as current.
        var cur = _active?.ActiveLayer?.Blend ?? default;
        bool firstGroup = true;
        foreach (var group in BlendModeInfo.Groups)
        {
            // Separators go between groups, never before the first.
            if (!firstGroup) menu.Items.Add(new Separator());
            firstGroup = false;
            foreach (var mode in group)
            {
                var m = mode;
                menu.Items.Add(UIx.Item(BlendModeInfo.Name(mode), () => SetBlend(m), null, null, mode == cur));
            }
        }
        return menu;
    }

    private void SetBlend(BlendMode m)
    {
        var l = _active?.ActiveLayer;
        // Choosing the current mode adds no render and no history entry.
        if (l == null || l.Blend == m) return;
        // `_active` is non-null here because `l` was read from it.
        var before = _active!.Capture();
        l.Blend = m;
        _active.RenderAll();
        _active.Record("Blend: " + BlendModeInfo.Name(m), before, "◑");
        UIx.SetDropText(_blendButton, l.BlendName);
    }
}
