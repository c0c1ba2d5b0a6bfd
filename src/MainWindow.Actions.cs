/*
 * Holds the window's actions: closing documents with a save prompt, rebuilding the tab strip,
 * refreshing the status bar, navigator and histogram, routing key presses, and accepting dropped
 * files. Everything works on the shared `_active` document and the `Docs` list. `CloseDoc` removes
 * a document and either switches to a neighbour or rebuilds the tabs, since the tab styling
 * depends on which document is active. Key presses pass through `OnPreviewKeyDown`, which filters
 * out focus, dialog and home-screen cases. It then gives `Ctl.KeyDown` first claim before falling
 * back to `HandleShortcut`.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxtaTor.Core;
using IxtaTor.Tools;
using IxtaTor.UI;

namespace IxtaTor;

public partial class MainWindow : Window, IEditorHost
{
    // ---------- document lifecycle ----------

    public bool CloseDoc(Document? d)
    {
        // A null document counts as closed, so Ctrl+W with nothing open still reports success.
        if (d == null) return true;
        // Runs before the `IsDirty` check, so anything `Ctl.FinishPending` changes on the active
        // document is counted when deciding whether to prompt.
        if (ReferenceEquals(d, _active)) Ctl.FinishPending();
        if (d.IsDirty)
        {
            // Brings the document on screen first, so the save prompt refers to the visible tab.
            if (!ReferenceEquals(d, _active)) SwitchTo(d);
            var ch = SkyDialog.AskSave(this, d.Title);
            // Cancelling, or a save that fails, returns false and leaves the document in `Docs`
            // untouched.
            if (ch == SaveChoice.Cancel) return false;
            if (ch == SaveChoice.Save && !SaveDoc(d, false)) return false;
        }
        // The index is taken before removal to pick a neighbour. Closing index 2 of 3 leaves 2
        // documents, and Clamp(2, 0, 1) = 1 selects the new last tab. Closing index 0 selects the
        // document that slid into index 0.
        int idx = Docs.IndexOf(d);
        Docs.Remove(d);
        _importNotes.Remove(d);
        if (ReferenceEquals(_active, d))
        {
            Document? next = Docs.Count == 0 ? null : Docs[Math.Clamp(idx, 0, Docs.Count - 1)];
            // Cleared first, so `SwitchTo` starts from no active document rather than the one just
            // removed.
            _active = null;
            SwitchTo(next);
            if (next == null) ShowHome();
        }
        else RebuildTabs();
        // Asks for a non-blocking generation-1 collection after the document's data is dropped.
        // The Optimized mode lets the runtime skip it if it judges it not worthwhile.
        GC.Collect(1, GCCollectionMode.Optimized, false);
        return true;
    }

    private bool RequireDoc()
    {
        // Guard for commands that need a document; without one it shows a toast and returns false.
        if (_active != null) return true;
        Toast("Open or create a document first");
        return false;
    }

    // ---------- tabs ----------

    private void RebuildTabs()
    {
        // The strip is rebuilt from scratch. The bindings below keep thumbnail and title live, but
        // active/inactive colours are fixed at build time, so any change of active document needs
        // a rebuild.
        TabsHost.Children.Clear();
        foreach (var d in Docs)
        {
            var cur = d;
            bool isActive = ReferenceEquals(d, _active);

            // tiny thumbnail
            var thumbBase = new Border { Width = 26, Height = 22, CornerRadius = new CornerRadius(5), Background = UIx.Checker(3, true), BorderBrush = UIx.R<Brush>("Line2"), BorderThickness = new Thickness(1) };
            var thumb = new Border { CornerRadius = new CornerRadius(5) };
            // The converter wraps a `BitmapSource` thumbnail in a filling `ImageBrush`. Any other
            // value yields null, leaving the checkerboard of `thumbBase` showing.
            thumb.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Document.Thumbnail)) { Source = d, Converter = new FuncConverter(v => v is BitmapSource bs ? (object)new ImageBrush(bs) { Stretch = Stretch.UniformToFill } : null) });
            thumbBase.Child = thumb;

            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 6, 0), FontSize = 12.5, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = UIx.R<Brush>(isActive ? "Text" : "Text2") };
            title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Document.TabTitle)) { Source = d });

            var close = new Button { Style = UIx.R<Style>("IconBtn"), Width = 22, Height = 22, Content = new Ico("close", 12), ToolTip = "Close" };
            close.Click += (_, _) => CloseDoc(cur);

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(thumbBase); row.Children.Add(title); row.Children.Add(close);

            var tab = new Border
            {
                Padding = new Thickness(8, 6, 6, 6),
                Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Background = UIx.R<Brush>(isActive ? "Bg2" : "Bg0"),
                BorderBrush = isActive ? UIx.R<Brush>("AccentGradH") : Brushes.Transparent,
                BorderThickness = new Thickness(0, 2, 0, 0),
                Cursor = Cursors.Hand,
                ToolTip = d.FilePath ?? d.Title,
                Child = row
            };
            // Left click activates the document and leaves the home screen; middle click closes
            // it.
            tab.MouseLeftButtonDown += (_, _) => { SwitchTo(cur); ShowEditor(); };
            tab.MouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) CloseDoc(cur); };
            // Hover shading applies only to inactive tabs, so the active tab keeps its `Bg2`
            // background.
            tab.MouseEnter += (_, _) => { if (!ReferenceEquals(cur, _active)) tab.Background = UIx.R<Brush>("Bg1"); };
            tab.MouseLeave += (_, _) => { if (!ReferenceEquals(cur, _active)) tab.Background = UIx.R<Brush>("Bg0"); };
            TabsHost.Children.Add(tab);
        }
        // stick an add-tab button to the end of the strip
        var addBtn = new Button { Style = UIx.R<Style>("IconBtn"), Content = new Ico("plus", 15), ToolTip = "New document (Ctrl+N)", Margin = new Thickness(4, 0, 0, 6), VerticalAlignment = VerticalAlignment.Center };
        addBtn.Click += (_, _) => NewDocument();
        TabsHost.Children.Add(addBtn);
    }

    // ---------- canvas / status / navigator ----------

    private void RefreshThumbsAndNavigator()
    {
        var d = _active;
        // With no document the navigator image and histogram are cleared.
        if (d == null) { NavImage.Source = null; Histo.Update(null); return; }
        d.RefreshThumbnail();
        d.ActiveLayer?.RefreshThumbnail(56);
        NavImage.Source = ThumbnailMaker.Make(d.Flat, d.Width, d.Height, 300, true);
        // The histogram is recomputed only while its pane is visible, which skips that work when
        // it is hidden.
        if (HistoPane.Visibility == Visibility.Visible) Histo.Update(d.Flat);
        UpdateNavRect();
    }

    private void OnViewChanged()
    {
        UpdateNavRect();
        UpdateStatus();
        UpdateTitle();
        Ctl.PositionTextBox();
        Ctl.ApplyTextStyle();
    }

    private void UpdateStatus()
    {
        var d = _active;
        if (d == null) { StatusZoom.Text = ""; StatusSize.Text = ""; return; }
        StatusZoom.Text = d.ZoomText;
        // Gives e.g. "1920 × 1080 px · 1 layer", or "layers" for any other count, plus the
        // selection size when one exists.
        StatusSize.Text = $"{d.Width} × {d.Height} px  ·  {d.Layers.Count} layer{(d.Layers.Count == 1 ? "" : "s")}" + (d.HasSelection ? $"  ·  selection {d.SelectionBounds.Width} × {d.SelectionBounds.Height}" : "");
        NavZoom.Text = d.ZoomText;
        // The flag is raised while the slider is set, so code reading `_navSync` can tell the
        // change came from the document.
        _navSync = true;
        // Log scale from zoom 0.01 (0) to 64 (1), since 0.01 × 6400 = 64. At zoom 1,
        // ln(100)/ln(6400) ≈ 0.525, just past the middle.
        NavSlider.Value = Math.Log(d.Zoom / 0.01) / Math.Log(6400);
        _navSync = false;
    }

    private void OnCursorMoved(Point? p)
    {
        var d = _active;
        if (d == null || p == null) { StatusPos.Text = ""; StatusColor.Text = ""; StatusSwatch.Visibility = Visibility.Collapsed; return; }
        // Floor rather than a cast, so x = -0.5 becomes -1 and falls outside the image instead of
        // truncating to pixel 0.
        int x = (int)Math.Floor(p.Value.X), y = (int)Math.Floor(p.Value.Y);
        StatusPos.Text = $"X {x}   Y {y}";
        if (x >= 0 && y >= 0 && x < d.Width && y < d.Height)
        {
            // `Flat` is row-major: with width 100, pixel (3, 2) is index 2 × 100 + 3 = 203.
            uint v = d.Flat[y * d.Width + x];
            // Alpha 0 reads "transparent". Partial alpha adds an integer percent, e.g. 128 × 100 /
            // 255 = 50 gives "50%". Opaque pixels show the hex code alone.
            StatusColor.Text = Px.A(v) == 0 ? "transparent" : $"#{Px.R(v):X2}{Px.G(v):X2}{Px.B(v):X2}" + (Px.A(v) < 255 ? $"  {Px.A(v) * 100 / 255}%" : "");
            StatusSwatch.Background = new SolidColorBrush(Px.ToColor(v));
            StatusSwatch.Visibility = Visibility.Visible;
        }
        else { StatusColor.Text = ""; StatusSwatch.Visibility = Visibility.Collapsed; }
    }

    // ---------- keyboard ----------

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed with Alt arrive as `Key.System` with the real key in `SystemKey`, which is
        // what lets Alt+Back and Alt+Ctrl combinations reach the shortcuts.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        if (key is Key.LeftAlt or Key.RightAlt) { e.Handled = true; return; }   // keep focus off the menu
        // Text boxes and menu items keep their own keys.
        if (Keyboard.FocusedElement is TextBox or MenuItem) return;
        if (OwnedWindows.Count > 0) return;                                      // dialog open

        if (key == Key.Space)
        {
            // The `SpaceHeld` check ignores auto-repeat; space is not taken while text editing is
            // active. It is always marked handled so it never presses a focused button.
            if (!Ctl.SpaceHeld && _active != null && !Ctl.TextActive) { Ctl.SpaceHeld = true; Canvas.UpdateCursor(); }
            e.Handled = true; return;
        }

        // On the home screen only new, open and paste work, and only with Control alone held.
        if (HomeHost.Visibility == Visibility.Visible)
        {
            if (mods == ModifierKeys.Control && key == Key.N) { NewDocument(); e.Handled = true; return; }
            if (mods == ModifierKeys.Control && key == Key.O) { OpenFiles(); e.Handled = true; return; }
            if (mods == ModifierKeys.Control && key == Key.V) { Paste(); e.Handled = true; return; }
            return;
        }

        // The controller gets first claim; when it consumes the key, no shortcut runs.
        if (Ctl.KeyDown(key, mods)) { e.Handled = true; return; }
        if (HandleShortcut(key, mods, e.IsRepeat)) e.Handled = true;
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftAlt or Key.RightAlt) { e.Handled = true; return; }     // no menu activation
        // Releases only a space that was registered as held, restoring the cursor.
        if (key == Key.Space && Ctl.SpaceHeld) { Ctl.SpaceHeld = false; Canvas.UpdateCursor(); e.Handled = true; return; }
    }

    private bool HandleShortcut(Key key, ModifierKeys mods, bool repeat)
    {
        // Modifiers are tested as bits, so Ctrl+Shift+Alt combinations set all three flags.
        bool ctrl = (mods & ModifierKeys.Control) != 0, shift = (mods & ModifierKeys.Shift) != 0, alt = (mods & ModifierKeys.Alt) != 0;

        // Every Ctrl combination returns inside this switch, so Ctrl never falls through to tool
        // keys.
        if (ctrl)
        {
            switch (key)
            {
                case Key.N: if (shift) NewLayer(); else NewDocument(); return true;
                case Key.O: OpenFiles(); return true;
                case Key.S: SaveDoc(_active, shift); return true;
                case Key.E: if (alt) ExportDoc(); else if (shift) MergeVisible(); else MergeDown(); return true;
                case Key.W: CloseDoc(_active); return true;
                case Key.Z: if (shift) Redo(); else Undo(); return true;
                case Key.Y: Redo(); return true;
                case Key.A: SelectAll(); return true;
                case Key.D: if (shift) Reselect(); else Ctl.Deselect(); return true;
                case Key.I: if (alt) ImageSize(); else if (shift) InvertSelection(); else QuickAdjust("Invert", Adjustments.Invert); return true;
                case Key.T:
                    Ctl.BeginFreeTransform();
                    return true;
                case Key.G:
                    if (alt) ToggleClipping(); else if (shift) UngroupActiveLayer(); else GroupActiveLayer();
                    return true;
                case Key.J: if (shift) LayerViaCut(); else LayerViaCopy(); return true;
                case Key.C: if (alt) CanvasSize(); else Copy(shift); return true;
                case Key.X: Cut(); return true;
                case Key.V: Paste(); return true;
                case Key.L: AdjLevels(); return true;
                case Key.M: AdjCurves(); return true;
                case Key.U: if (shift) QuickAdjust("Desaturate", Adjustments.Desaturate); else AdjHueSat(); return true;
                case Key.B: AdjColorBalance(); return true;
                case Key.Add: case Key.OemPlus: Canvas.ZoomStep(true, null); return true;
                case Key.Subtract: case Key.OemMinus: Canvas.ZoomStep(false, null); return true;
                case Key.D0: case Key.NumPad0: Canvas.Fit(); return true;
                case Key.D1: case Key.NumPad1: Canvas.ActualPixels(); return true;
                case Key.Back: FillSelection(false); return true;
                default: return false;
            }
        }
        // Tested before the `if (alt) return false` below, which would otherwise swallow Alt+Back.
        if (alt && key == Key.Back) { FillSelection(true); return true; }
        if (shift && key == Key.F5) { ContentAwareFill(); return true; }
        if (alt) return false;
        switch (key)
        {
            case Key.Tab: TogglePanels(); return true;
            case Key.Delete: case Key.Back: ClearSelection(); return true;
            // The old foreground is kept first because `SetFg` replaces `_fg` before `SetBg` needs
            // it.
            case Key.X: { var oldFg = _fg; SetFg(_bg); SetBg(oldFg); } return true;
            // Shift+D leaves the switch via break and can still match a tool group below.
            case Key.D: if (!shift) { SetFg(Colors.Black); SetBg(Colors.White); return true; } break;
            case Key.OemOpenBrackets:
                // Shrink step depends on size: under 10 by 1, under 50 by 5, else 15% less, never
                // below 1 (60 → 51, 8 → 7). Hardness moves by 0.1 within 0 to 1.
                if (shift) Ctl.CurrentBrush.Hardness = Math.Max(0, Ctl.CurrentBrush.Hardness - 0.1);
                else Ctl.CurrentBrush.Size = Math.Max(1, Ctl.CurrentBrush.Size < 10 ? Ctl.CurrentBrush.Size - 1 : Ctl.CurrentBrush.Size < 50 ? Ctl.CurrentBrush.Size - 5 : Ctl.CurrentBrush.Size * 0.85);
                BuildOptions(); Canvas.InvalidateVisual(); return true;
            case Key.OemCloseBrackets:
                // Growth mirrors shrinking: 9 → 10, 45 → 50, 60 → 70.8, capped at 2500.
                if (shift) Ctl.CurrentBrush.Hardness = Math.Min(1, Ctl.CurrentBrush.Hardness + 0.1);
                else Ctl.CurrentBrush.Size = Math.Min(2500, Ctl.CurrentBrush.Size < 10 ? Ctl.CurrentBrush.Size + 1 : Ctl.CurrentBrush.Size < 50 ? Ctl.CurrentBrush.Size + 5 : Ctl.CurrentBrush.Size * 1.18);
                BuildOptions(); Canvas.InvalidateVisual(); return true;
        }
        // Digit keys apply only to brush-like tools: 5 sets opacity and strength to 0.5, while 0
        // means 100%.
        if (key >= Key.D0 && key <= Key.D9 && ToolInfo.IsBrushLike(Ctl.Tool))
        {
            int n = key - Key.D0;
            Ctl.CurrentBrush.Opacity = n == 0 ? 1 : n / 10.0;
            Ctl.CurrentBrush.Strength = n == 0 ? 1 : n / 10.0;
            BuildOptions();
            Toast($"Opacity {(n == 0 ? 100 : n * 10)}%");
            return true;
        }
        // Tool groups are matched by their key; auto-repeat is ignored so holding a key never
        // cycles.
        var grp = ToolInfo.Groups.FirstOrDefault(gr => gr.Key == key);
        if (grp != null && !repeat)
        {
            // Shift cycles within the group: with 3 tools and current index 2, (2 + 1) % 3 = 0
            // wraps to the first. A current tool not in the list gives index -1, which also lands
            // on the first.
            if (shift && grp.Tools.Length > 1) { int i = Array.IndexOf(grp.Tools, grp.Current); grp.Current = grp.Tools[(i + 1) % grp.Tools.Length]; }
            Ctl.Tool = grp.Current;
            return true;
        }
        return false;
    }

    private void TogglePanels()
    {
        _panelsHidden = !_panelsHidden;
        // Collapses the panel column to 0 or restores it to 318.
        PanelColumn.Width = new GridLength(_panelsHidden ? 0 : 318);
        Canvas.InvalidateVisual();
    }

    // ---------- drag & drop ----------

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the overlay. `Layer` drags keep their effects untouched; any other
        // data is refused.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            DropText.Text = _active != null && Editor.Visibility == Visibility.Visible ? "Drop to add as a layer  ·  hold Ctrl to open separately" : "Drop to open";
            DropOverlay.Visibility = Visibility.Visible;
        }
        else if (!e.Data.GetDataPresent(typeof(Layer)))
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // Files become layers only when a document is open in the visible editor and Ctrl is not
        // held.
        bool asLayer = _active != null && Editor.Visibility == Visibility.Visible && (e.KeyStates & DragDropKeyStates.ControlKey) == 0;
        // `.skyphoto` files always open as documents, even in layer mode.
        foreach (var p in paths)
            if (asLayer && !p.EndsWith(".skyphoto", StringComparison.OrdinalIgnoreCase)) PlaceFile(p, false);
            else OpenPath(p);
        // Brings the window forward after a drop from another application.
        Activate();
    }
}
