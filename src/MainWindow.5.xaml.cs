/*
 * Adds filter, view, window and recent-file entries to the menus declared in the markup, rebuilds
 * the options bar from the current tool, shows a layer style dialog and runs a self-test.
 * BuildOptions clears OptionsHost and adds controls whose handlers write straight into Ctl or the
 * shared brush settings. It calls itself again after changes that alter its own labels.
 * StyleDialog writes layer.Style in place for a live preview and restores the earlier style unless
 * the dialog ends with OK or Clear. RunSelfTest drives one shared document through a fixed
 * sequence of checks, each building on the state left by the ones before, and shows the log at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IxtaTor.Core;
using IxtaTor.Core.Psd;
using IxtaTor.Tools;
using IxtaTor.UI;

namespace IxtaTor;

public partial class MainWindow : Window, IEditorHost
{
    void BuildMenus()
    {
        // Find Edges runs with no dialog, straight through LayerOp on the layer's pixels.
        MenuStylize.Items.Add(UIx.Item("Find Edges", () => LayerOp("Find Edges", (p, w, h) => Filters.FindEdges(p, w, h, true), "◑"), null, null, false));
        // Twirl, Pinch / Bulge and Wave open a parameter dialog through Dlg, and the filter reads
        // each slider from the dictionary by the key given in AdjustParam.S, here "a".
        MenuDistort.Items.Add(UIx.Item("Twirl…", () => Dlg("Twirl", null, [AdjustParam.S("a", "Angle", -720, 720, 180, 0, "°")],
            (c, p, w, h) => Filters.Twirl(p, w, h, c["a"])), null, null, false));
        MenuDistort.Items.Add(UIx.Item("Pinch / Bulge…", () => Dlg("Pinch / Bulge", "Negative pinches, positive bulges", [AdjustParam.S("a", "Amount", -100, 100, 50, 0, "%")],
            (c, p, w, h) => Filters.Bulge(p, w, h, c["a"])), null, null, false));
        MenuDistort.Items.Add(UIx.Item("Wave…", () => Dlg("Wave", null, [AdjustParam.S("a", "Amplitude", 1, 100, 10, 0, "px"), AdjustParam.S("l", "Wavelength", 4, 600, 80, 0, "px")],
            (c, p, w, h) => Filters.Wave(p, w, h, c["a"], c["l"])), null, null, false));
        // The cloud scale is a sixth of the longer side, so a 1200 x 800 image passes 200; the
        // current tick count goes in as the last argument, so it differs between invocations.
        MenuRender.Items.Add(UIx.Item("Clouds", () => LayerOp("Clouds", (p, w, h) => Filters.Clouds(w, h, _fg, _bg, Math.Max(w, h) / 6.0, Environment.TickCount), "◑"), null, null, false));

        // Inserting at indexes 0 and 1 puts Zoom In and Zoom Out above the Fit entry from the
        // markup, in that order.
        MenuView.Items.Insert(0, UIx.Item("Zoom In", () => Canvas.ZoomStep(true, null), null, null, false));
        MenuView.Items.Insert(1, UIx.Item("Zoom Out", () => Canvas.ZoomStep(false, null), null, null, false));
        // The status bar is hidden by opacity alone, so it keeps its 24 pixel row in the layout
        // while invisible.
        MenuView.Items.Add(UIx.Item("Status Bar", () => TaskBar.Opacity = TaskBar.Opacity > 0.5 ? 0 : 1, null, null, false));
        MenuWindow.Items.Add(UIx.Item("Keyboard Shortcuts", () => InfoDialogs.Shortcuts(this), null, null, false));
        MenuWindow.Items.Add(UIx.Item("About", () => InfoDialogs.About(this), null, null, false));

        // One entry per stored recent item, labelled with the file name only, so two paths with
        // the same name show identical labels.
        foreach (RecentItem r in AppStore.GetRecent())
        {
            // The path is copied into a local so each menu lambda opens its own file.
            string p = r.Path;
            MenuRecent.Items.Add(UIx.Item(Path.GetFileName(p), () => OpenPath(p), null, null, false));
        }
    }

    /// <summary>
    /// Rebuilds the whole options bar for the active document and current tool; the local helpers
    /// append controls left to right in call order, so the order of calls below is the visual
    /// order.
    /// </summary>
    void BuildOptions()
    {
        // Clearing first means a call with no active document leaves an empty bar rather than the
        // previous tool's controls.
        OptionsHost.Children.Clear();
        void Add(UIElement e) => OptionsHost.Children.Add(e);
        void Divider() => Add(UIx.VDivider());
        void Toggle(string label, bool value, Action<bool> set)
        {
            CheckBox box = new() { Content = label, IsChecked = value, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            box.Click += (s, e) => set(box.IsChecked == true);
            Add(box);
        }
        // The setter runs on every ValueChanged, so dragging a slider writes many intermediate
        // values, not just the final one.
        void Number(string label, double min, double max, double value, Action<double> set)
        {
            Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
            Slider slider = new() { Minimum = min, Maximum = max, Value = value, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            slider.ValueChanged += (s, e) => set(e.NewValue);
            Add(slider);
        }
        // The setter gets the selected index, so callers must list items in the order of the
        // values they map to.
        void Choice(string[] items, int index, Action<int> set)
        {
            ComboBox combo = new() { ItemsSource = items, SelectedIndex = index, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            combo.SelectionChanged += (s, e) => set(combo.SelectedIndex);
            Add(combo);
        }
        void Command(string label, Action act)
        {
            Button button = new() { Content = label, Margin = new Thickness(2, 0, 2, 0) };
            button.Click += (s, e) => act();
            Add(button);
        }
        // The menu factory runs on every click, so the popup always reflects the state at the time
        // it opens.
        void Drop(string label, Func<ContextMenu> menu)
        {
            Button button = new() { Content = label + " ▾", Margin = new Thickness(2, 0, 2, 0) };
            button.Click += (s, e) => { ContextMenu m = menu(); m.PlacementTarget = button; m.IsOpen = true; };
            Add(button);
        }

        // The controls below read the active layer, so nothing beyond the cleared bar is built
        // without a document.
        if (_active is null) return;
        Layer al = _active.ActiveLayer;
        BrushSettings b = Ctl.Brush;

        // The first control is a button showing the active layer's name.
        Button target = new() { Content = al.Name, Margin = new Thickness(2, 0, 2, 0) };
        target.Click += (s, e) =>
        {
            // Adjustment layers are skipped; for other layers the edit target is set and the bar
            // rebuilt.
            if (!al.IsAdjustment)
            {
                SetEditTarget(al, false);
                BuildOptions();
            }
        };
        Add(target);
        Divider();

        switch (Ctl.Tool)
        {
            case Tool.Move:
                Toggle("Auto-Select", Ctl.AutoSelect, v => Ctl.AutoSelect = v);
                Divider();
                Command("⇋", () => LayerTransform("Flip Layer Horizontal", Transforms.FlipH));
                Command("⇵", () => LayerTransform("Flip Layer Vertical", Transforms.FlipV));
                Divider();
                // Each tuple gives a label and the two codes passed to AlignLayer: the first three
                // use -1 for y and 0, 1, 2 for x, the last three use -1 for x and 0, 1, 2 for y.
                foreach (var (label, x, y) in new[] { ("Left", 0, -1), ("Center", 1, -1), ("Right", 2, -1), ("Top", -1, 0), ("Middle", -1, 1), ("Bottom", -1, 2) })
                {
                    Button align = new() { Content = label, Margin = new Thickness(2, 0, 2, 0) };
                    align.Click += (s, e) => AlignLayer(x, y);
                    Add(align);
                }
                break;
            case Tool.Marquee:
            case Tool.Lasso:
            case Tool.Wand:
                // The selection mode is a direct cast of the combo index, so the four labels must
                // stay in the order of the SelectMode values.
                Choice(["New", "Add", "Subtract", "Intersect"], (int)Ctl.SelMode, i => Ctl.SelMode = (SelectMode)i);
                // Casting truncates the slider value, for example 12.7 becomes a feather of 12.
                Number("Feather", 0, 100, Ctl.Feather, v => Ctl.Feather = (int)v);
                if (Ctl.Tool == Tool.Wand)
                {
                    Divider();
                    Number("Tolerance", 0, 255, Ctl.WandTolerance, v => Ctl.WandTolerance = (int)v);
                    Toggle("Contiguous", Ctl.WandContiguous, v => Ctl.WandContiguous = v);
                    Toggle("Sample All Layers", Ctl.SampleAll, v => Ctl.SampleAll = v);
                }
                break;
            case Tool.Crop:
                // The button label is the first element of the current crop ratio entry.
                Drop(ToolController.CropRatios[Ctl.CropRatio].Item1, () =>
                {
                    ContextMenu menu = new();
                    for (int i = 0; i < ToolController.CropRatios.Length; i++)
                    {
                        // The for loop shares one variable i across iterations, so the index is
                        // copied to make each menu item set its own ratio; the last UIx.Item
                        // argument is true only for the current ratio.
                        int idx = i;
                        menu.Items.Add(UIx.Item(ToolController.CropRatios[i].Item1, () =>
                        {
                            Ctl.CropRatio = idx;
                            BuildOptions();
                        }, null, null, idx == Ctl.CropRatio));
                    }
                    return menu;
                });
                break;
            case Tool.Eyedropper:
                Toggle("Sample All Layers", Ctl.SampleAll, v => Ctl.SampleAll = v);
                break;
            case Tool.Brush:
                // Size also invalidates the canvas so anything it draws from the brush size is
                // redrawn at once.
                Number("Size", 1, 500, b.Size, v => { b.Size = v; Canvas.InvalidateVisual(); });
                // Percent sliders map to 0 to 1 fractions, for example a hardness of 80 stores
                // 0.8; opacity, flow and strength start at 1, so they never reach zero.
                Number("Hardness", 0, 100, b.Hardness * 100, v => b.Hardness = v / 100);
                Number("Opacity", 1, 100, b.Opacity * 100, v => b.Opacity = v / 100);
                Number("Flow", 1, 100, b.Flow * 100, v => b.Flow = v / 100);
                break;
            case Tool.Eraser:
                Number("Size", 1, 500, b.Size, v => { b.Size = v; Canvas.InvalidateVisual(); });
                Number("Opacity", 1, 100, b.Opacity * 100, v => b.Opacity = v / 100);
                break;
            case Tool.Clone:
                Number("Size", 1, 500, b.Size, v => { b.Size = v; Canvas.InvalidateVisual(); });
                Number("Hardness", 0, 100, b.Hardness * 100, v => b.Hardness = v / 100);
                break;
            case Tool.Blur:
            case Tool.Sponge:
                Number("Size", 1, 500, b.Size, v => { b.Size = v; Canvas.InvalidateVisual(); });
                Number("Hardness", 0, 100, b.Hardness * 100, v => b.Hardness = v / 100);
                Number("Strength", 1, 100, b.Strength * 100, v => b.Strength = v / 100);
                // Only the sponge gets the mode choice, with index 1 meaning saturate and 0
                // desaturate.
                if (Ctl.Tool == Tool.Sponge)
                    Choice(["Desaturate", "Saturate"], b.SpongeSaturate ? 1 : 0, i => b.SpongeSaturate = i == 1);
                break;
            case Tool.Gradient:
                Choice(["Linear", "Radial", "Angle", "Reflected", "Diamond"], Ctl.GradientType, i => Ctl.GradientType = i);
                Choice(["Foreground to Background", "Foreground to Transparent"], Ctl.GradientMode, i => Ctl.GradientMode = i);
                break;
            case Tool.Bucket:
                Number("Tolerance", 0, 255, Ctl.BucketTolerance, v => Ctl.BucketTolerance = (int)v);
                Toggle("Contiguous", Ctl.BucketContiguous, v => Ctl.BucketContiguous = v);
                Toggle("Sample All Layers", Ctl.SampleAll, v => Ctl.SampleAll = v);
                break;
            case Tool.Text:
                // Text settings are reapplied through ApplyTextStyle after every change so the
                // edit in progress follows the bar.
                Number("Size", 6, 400, Ctl.FontSize, v => { Ctl.FontSize = v; Ctl.ApplyTextStyle(); });
                ToggleButton bold = new() { Content = "B", FontWeight = FontWeights.Bold, IsChecked = Ctl.Bold, Margin = new Thickness(2, 0, 2, 0) };
                ToggleButton italic = new() { Content = "I", FontStyle = FontStyles.Italic, IsChecked = Ctl.Italic, Margin = new Thickness(2, 0, 2, 0) };
                // An indeterminate IsChecked counts as false through GetValueOrDefault.
                bold.Click += (s, e) => { Ctl.Bold = bold.IsChecked.GetValueOrDefault(); Ctl.ApplyTextStyle(); };
                italic.Click += (s, e) => { Ctl.Italic = italic.IsChecked.GetValueOrDefault(); Ctl.ApplyTextStyle(); };
                Add(bold);
                Add(italic);
                break;
            case Tool.ShapeRect:
            case Tool.ShapeEllipse:
                Toggle("Fill", Ctl.ShapeFill, v => Ctl.ShapeFill = v);
                Toggle("Stroke", Ctl.ShapeStroke, v => Ctl.ShapeStroke = v);
                Number("Stroke Width", 0, 100, Ctl.StrokeWidth, v => Ctl.StrokeWidth = v);
                Number("Radius", 0, 200, Ctl.CornerRadius, v => Ctl.CornerRadius = v);
                break;
            case Tool.Zoom:
                Command("−", () => Canvas.ZoomStep(false, null));
                Command("+", () => Canvas.ZoomStep(true, null));
                break;
        }
    }

    /// <summary>
    /// Builds the layer style dialog; changes go into layer.Style while it is open and are rendered
    /// right away, so the document itself is the preview.
    /// </summary>
    void StyleDialog(Layer layer)
    {
        SkyDialog dialog = new() { Title = $"Layer Style - {layer.Name}", Owner = this, Width = 320, Height = 460 };
        StackPanel panel = new() { Margin = new Thickness(12) };
        Document doc = _active;
        // The style in place when the dialog opened, put back on Cancel or on closing the window.
        LayerStyle? before = layer.Style;
        string[] names = ["Drop Shadow", "Outer Glow", "Inner Glow", "Bevel & Emboss", "Stroke"];
        // The checkbox order must match the index used for each effect in Apply: shadow, outer
        // glow, inner glow, bevel, stroke.
        List<CheckBox> checks = names.Select(n => new CheckBox { Content = n, Foreground = Btn.Ink, Margin = new Thickness(0, 3, 0, 3) }).ToList();
        foreach (CheckBox c in checks) panel.Children.Add(c);

        // Adds a caption and a slider to the panel; the caption shows the value rounded to a whole
        // number and is refreshed on every change.
        Slider Sl(string label, double min, double max, double value)
        {
            TextBlock text = new() { Margin = new Thickness(0, 10, 0, 4) };
            Slider slider = new() { Minimum = min, Maximum = max, Value = value };
            void Update() => text.Text = $"{label}: {Math.Round(slider.Value)}";
            slider.ValueChanged += (a, b) => Update();
            Update();
            panel.Children.Add(text);
            panel.Children.Add(slider);
            return slider;
        }
        // Without an existing style the sliders start at size 4, distance 4, angle 115 and
        // strength 50.
        Slider size = Sl("Size", 0, 48, layer.Style is null ? 4 : layer.Style.Size);
        Slider distance = Sl("Distance", 0, 48, layer.Style is null ? 4 : layer.Style.Distance), angle = Sl("Angle", 0, 360, layer.Style is null ? 115 : layer.Style.Angle);
        // Strength is shown as 0 to 100 and stored as a fraction, so 50 becomes 0.5 in Apply.
        Slider strength = Sl("Strength", 0, 100, layer.Style is null ? 50 : layer.Style.Strength * 100);
        // The effect color is read from the foreground when the dialog opens and changes only
        // through the Use Foreground button.
        uint color = Px.FromColor(_fg);
        // The timer delays the preview: each change restarts it, so the style is applied once, 200
        // ms after the last change.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
        void Apply()
        {
            // Sliders are truncated to integers for size and distance, while angle keeps its
            // fractional value.
            layer.Style = new LayerStyle { Shadow = checks[0].IsChecked.GetValueOrDefault(), OuterGlow = checks[1].IsChecked.GetValueOrDefault(), InnerGlow = checks[2].IsChecked.GetValueOrDefault(), Bevel = checks[3].IsChecked.GetValueOrDefault(), Stroke = checks[4].IsChecked.GetValueOrDefault(), Size = (int)size.Value, Distance = (int)distance.Value, Angle = angle.Value, Strength = strength.Value / 100.0, Color = color };
            doc.RenderAll();
        }
        // Stopping inside Tick makes the timer fire once per burst of changes instead of repeating
        // every 200 ms.
        timer.Tick += (a, b) => { timer.Stop(); Apply(); };
        void Schedule() { timer.Stop(); timer.Start(); }
        foreach (CheckBox c in checks)
        {
            c.Checked += (a, b) => Schedule();
            c.Unchecked += (a, b) => Schedule();
        }
        // These handlers are attached after the sliders got their starting values, so opening the
        // dialog does not schedule a preview by itself.
        foreach (Slider s in new[] { size, distance, angle, strength }) s.ValueChanged += (a, b) => Schedule();
        // Re-reads the foreground color at the moment of the click and schedules a preview with
        // it.
        void UseForeground(object a, RoutedEventArgs b) { color = Px.FromColor(_fg); Schedule(); }
        Btn.Menu(panel, "Use Foreground as Color", UseForeground);

        // OK stops any pending tick and applies at once, so a late tick cannot fire after the
        // dialog has closed.
        Button ok = Btn.Sm("OK"); ok.IsDefault = true; ok.Click += (a, b) => { timer.Stop(); Apply(); dialog.DialogResult = true; }; panel.Children.Add(ok);
        // Clear stops the timer first so a scheduled Apply cannot put a style back after it was
        // removed.
        Button clear = Btn.Ghost("Clear"); clear.Click += (a, b) => { timer.Stop(); layer.Style = null; dialog.DialogResult = true; }; panel.Children.Add(clear);
        Button cancel = Btn.Xp("Cancel"); cancel.IsCancel = true; cancel.Click += (a, b) => dialog.DialogResult = false; panel.Children.Add(cancel);
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Any result other than true, including closing the window, restores the earlier style and
        // redraws the document.
        if (dialog.ShowDialog() != true) { timer.Stop(); layer.Style = before; doc.RenderAll(); }
    }

    /// <summary>
    /// Runs the checks in order against one document created by the first check, writes files to a
    /// temp folder and reports PASS or FAIL with timings in a message box.
    /// </summary>
    internal void RunSelfTest()
    {
        StringBuilder log = new();
        int fails = 0;
        // Set by the first check; if that check fails to create a document, later checks that use
        // it fail with a caught exception.
        Document d = null!;
        // Files from every run go into this one folder under the system temp path.
        string tmp = Path.Combine(Path.GetTempPath(), "RallaNorSelftest");
        Directory.CreateDirectory(tmp);
        string proj = Path.Combine(tmp, "selftest.proj");

        // Times one check and logs its result; an exception counts as a failure and its type,
        // message and stack trace go into the log.
        void Check(string name, Func<bool> f)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                bool ok = f();
                log.AppendLine($"{(ok ? "PASS" : "FAIL")}  {name}  ({sw.ElapsedMilliseconds} ms)");
                if (!ok) fails++;
            }
            catch (Exception ex)
            {
                fails++;
                log.AppendLine($"FAIL  {name}: {ex.GetType().Name} {ex.Message}\n{ex.StackTrace}");
            }
        }

        // A fresh 1200 x 800 white document must have one layer and the first composite pixel
        // equal to uint.MaxValue.
        Check("New document", () =>
        {
            CreateDocument(1200, 800, "Selftest", Colors.White);
            d = _active;
            return d != null && d.Layers.Count == 1 && d.Flat[0] == uint.MaxValue;
        });
        // Paints a stroke on a new layer, then checks that undo restores the pixel and redo
        // restores the whole composite.
        Check("Brush stroke, undo, redo", () =>
        {
            NewLayer();
            Layer layer = d.ActiveLayer;
            StrokeSession stroke = new(d, layer, StrokeKind.Paint, new BrushSettings { Size = 40, Hardness = 0.8 }, 0xFFFF0000u, default);
            d.Render(stroke.MoveTo(new Point(100, 100)));
            d.Render(stroke.MoveTo(new Point(600, 400)));
            stroke.Commit("Brush");
            // Index of the pixel at the stroke's end point (600, 400) in a 1200 pixel wide image:
            // 400 x 1200 + 600 = 480600.
            int at = 400 * 1200 + 600;
            // The painted pixel must have all bits of the 0xFF0000 mask set and a Px.G value below
            // 40.
            bool painted = (d.Flat[at] & 0xFF0000u) == 0xFF0000u && Px.G(d.Flat[at]) < 40;
            uint[] after = (uint[])d.Flat.Clone();
            d.Undo();
            // After undo the pixel must be back to the background value checked in the first test.
            bool undone = d.Flat[at] == uint.MaxValue;
            d.Redo();
            // Redo must give exactly the composite captured right after the commit.
            bool redone = d.Flat.AsSpan().SequenceEqual(after);
            return painted & undone & redone;
        });
        // Drives the gradient and bucket tools through simulated mouse events on another new
        // layer; background, brush layer and this layer make the expected count of 3.
        Check("Gradient and bucket", () =>
        {
            NewLayer();
            Ctl.Tool = Tool.Gradient;
            Ctl.MouseDown(default, new Point(0, 0), ModifierKeys.None, 1);
            Ctl.MouseMove(default, new Point(1200, 0), ModifierKeys.None, true);
            Ctl.MouseUp(default, new Point(1200, 0), ModifierKeys.None);
            Ctl.Tool = Tool.Bucket;
            Ctl.MouseDown(default, new Point(5, 790), ModifierKeys.None, 1);
            return d.Layers.Count == 3;
        });
        // Each adjustment only has to return an array of the same length as its input; pixel
        // values are not compared.
        Check("Adjustments", () =>
        {
            uint[] p = d.ActiveLayer.Pixels;
            int w = d.Width, h = d.Height;
            return new List<uint[]>
            {
                Adjustments.BrightnessContrast(p, 20, 30),
                Adjustments.Levels(p, 10, 240, 1.2, 0, 255),
                Adjustments.Exposure(p, 0.5, 0, 1),
                Adjustments.HueSaturation(p, 40, 20, 5, false),
                Adjustments.HueSaturation(p, 40, 20, 5, true),
                Adjustments.Vibrance(p, 30, 10),
                Adjustments.ColorBalance(p, 20, -10, 15, true),
                Adjustments.BlackWhite(p, 40, 60, 40, 60, 20, 80),
                Adjustments.PhotoFilter(p, Colors.Orange, 30, true),
                Adjustments.TemperatureTint(p, 30, -10),
                Adjustments.Invert(p),
                Adjustments.Desaturate(p),
                Adjustments.Sepia(p, 80),
                Adjustments.Posterize(p, 5),
                Adjustments.Threshold(p, 128),
                Adjustments.GradientMap(p, Colors.Black, Colors.White),
                Adjustments.ShadowsHighlights(p, w, h, 40, 20),
                Adjustments.AutoTone(p),
                Adjustments.AutoContrast(p),
                Adjustments.AutoColor(p),
                Adjustments.AutoEnhance(p),
                Adjustments.RemoveBackground(p, w, h, 30),
                Adjustments.ApplyLut(p, Adjustments.CurveLut(new List<Point> { new(0, 0), new(80, 50), new(180, 210), new(255, 255) }))
            }.All(o => o.Length == p.Length);
        });
        // Filters run on the composite and, like the adjustments, pass when the output length
        // matches the input.
        Check("Filters", () =>
        {
            uint[] p = d.Flat;
            int w = d.Width, h = d.Height;
            return new List<uint[]>
            {
                Filters.GaussianBlur(p, w, h, 8),
                Filters.BoxBlur(p, w, h, 4),
                Filters.MotionBlur(p, w, h, 30, 10),
                Filters.RadialBlur(p, w, h, 20, false),
                Filters.RadialBlur(p, w, h, 20, true),
                Filters.TiltShift(p, w, h, 10, 50, 20),
                Filters.UnsharpMask(p, w, h, 100, 2, 1),
                Filters.Sharpen(p, w, h),
                Filters.AddNoise(p, w, h, 10, true, true),
                Filters.Median(p, w, h, 2),
                Filters.Emboss(p, w, h, 135, 150),
                Filters.FindEdges(p, w, h, true),
                Filters.Pixelate(p, w, h, 10),
                Filters.Vignette(p, w, h, 50, 40, 60),
                Filters.OilPaint(p, w, h, 4),
                Filters.Glow(p, w, h, 10, 40),
                Filters.Twirl(p, w, h, 90),
                Filters.Bulge(p, w, h, 50),
                Filters.Wave(p, w, h, 8, 60),
                Filters.Clouds(w, h, Colors.Blue, Colors.White, 100, 1)
            }.All(o => o.Length == p.Length);
        });
        // Renders once per blend mode to show none of them throws, then resets the layer to Normal
        // so later checks see an unchanged composite.
        Check("Blend modes", () =>
        {
            foreach (BlendMode mode in Enum.GetValues<BlendMode>())
            {
                d.ActiveLayer.Blend = mode;
                d.RenderAll();
            }
            d.ActiveLayer.Blend = BlendMode.Normal;
            d.RenderAll();
            return true;
        });
        // Builds masks in several ways; the combined, feathered and grown mask must span more than
        // 300 pixels wide once set as the selection.
        Check("Selections", () =>
        {
            byte[] rect = SelectionOps.Rect(d.Width, d.Height, new Int32Rect(100, 100, 300, 200));
            byte[] ellipse = SelectionOps.Ellipse(d.Width, d.Height, new Int32Rect(200, 150, 300, 200));
            byte[] grown = SelectionOps.Grow(SelectionOps.Feather(SelectionOps.Combine(rect, ellipse, SelectMode.Add), d.Width, d.Height, 6), d.Width, d.Height, 3);
            byte[] poly = SelectionOps.Polygon(d.Width, d.Height, new List<Point> { new(10, 10), new(300, 40), new(150, 300) });
            byte[] wand = SelectionOps.MagicWand(d.Flat, d.Width, d.Height, 5, 5, 30, true);
            d.SetSelection(grown);
            return d.SelectionBounds.Width > 300 && SelectionOps.Outline(grown, d.Width, d.Height) != null && !SelectionOps.IsEmpty(poly) && !SelectionOps.IsEmpty(wand);
        });
        // With no selection, a move, rotation and scale must change the composite, and one undo
        // must restore it exactly.
        Check("Free transform", () =>
        {
            d.SetSelection(null);
            uint[] before = (uint[])d.Flat.Clone();
            TransformSession t = TransformSession.Begin(d, true);
            t.T = new Vector(40, 25);
            t.Angle = 12;
            t.Sx = 0.8;
            t.Sy = 0.8;
            t.Commit(d, "Free Transform");
            bool changed = !d.Flat.AsSpan().SequenceEqual(before);
            d.Undo();
            return changed && d.Flat.AsSpan().SequenceEqual(before);
        });
        // Each layer is resized to 600 x 400 before the document size is set; a 90 degree rotation
        // then swaps width and height to 400 x 600.
        Check("Resize and rotate", () =>
        {
            foreach (Layer l in d.Layers)
                l.SetPixels(Transforms.Resize(l.Pixels, d.Width, d.Height, 600, 400), 600, 400);
            d.Capture();
            d.SetSize(600, 400);
            d.RenderAll();
            RotateCanvas(1);
            bool rotated = d.Width == 400 && d.Height == 600;
            // The check expects undo to reverse only the rotation, leaving the 600 pixel width
            // from the resize.
            d.Undo();
            return rotated && d.Width == 600;
        });
        // Text and shape rasters pass if at least one pixel has a nonzero top byte, showing
        // something was drawn.
        Check("Text and shapes", () =>
        {
            uint[] text = Raster.Text(d.Width, d.Height, "Sky Photo", new Point(20, 20), new FontFamily("Segoe UI"), 64, true, false, Colors.Black);
            Geometry geometry = Raster.ShapeGeometry(Tool.ShapeEllipse, new Point(10, 10), new Point(200, 120), 0);
            uint[] shape = Raster.Shape(d.Width, d.Height, geometry, Brushes.Red, new Pen(Brushes.Blue, 4));
            return text.Any(p => p >> 24 != 0) && shape.Any(p => p >> 24 != 0);
        });
        // Saves and reloads the project file, then compares layer count, width and the composite
        // pixel by pixel.
        Check("Project round-trip", () =>
        {
            ImageIO.SaveProject(d, proj);
            Document loaded = ImageIO.LoadProject(proj);
            loaded.RenderAll();
            return loaded.Layers.Count == d.Layers.Count && loaded.Width == d.Width && loaded.Flat.AsSpan().SequenceEqual(d.Flat);
        });
        // Each format is saved and reloaded; only the dimensions are compared, not the pixels.
        Check("Image formats", () =>
        {
            foreach (string ext in new[] { ".png", ".jpg", ".tif", ".bmp", ".gif" })
            {
                string file = Path.Combine(tmp, "out" + ext);
                ImageIO.SaveImage(file, d.Flat, d.Width, d.Height, 90);
                var (_, w, h) = ImageIO.LoadPixels(file);
                if (w != d.Width || h != d.Height) return false;
            }
            return true;
        });
        // Builds a separate 300 x 200 document with an image layer that has a mask and a
        // hue/saturation adjustment layer, writes it as PSD and reads it back.
        Check("PSD round-trip", () =>
        {
            Document src = Document.CreateBlank(300, 200, "psd", Colors.White);
            uint[] px = new uint[300 * 200];
            for (int i = 0; i < px.Length; i++) px[i] = 0xFF3366CCu;
            Layer blue = new("Blue", 300, 200, px);
            uint[] mask = Layer.NewMask(300, 200, 255);
            // 30000 entries cover the first 100 rows of the 300 pixel wide mask.
            for (int i = 0; i < 30000; i++) mask[i] = Masks.Gray(0);
            blue.SetMask(mask);
            Layer hue = new("Hue", 300, 200, null)
            {
                Adjustment = new AdjustmentSpec { Kind = "huesat", P = AdjustmentSpec.D([("h", 40.0), ("s", 0.0), ("l", 0.0), ("c", 0.0)]) }
            };
            // Both inserts go to index 0, so the adjustment ends at 0, the masked layer at 1 and
            // the blank base layer at 2, matching the indexes checked below.
            src.Layers.Insert(0, blue);
            src.Layers.Insert(0, hue);
            src.RenderAll();
            string file = Path.Combine(tmp, "roundtrip.psd");
            PsdWriter.Save(src, file);
            Document back = PsdReader.Read(file).Doc;
            back.RenderAll();
            // Beyond layer structure, the reread composite must match the source exactly.
            return back.Layers.Count == 3 && back.Layers[1].HasMask && back.Layers[0].Adjustment?.Kind == "huesat"
                && back.Flat.AsSpan().SequenceEqual(src.Flat);
        });
        // Adds the project file to the recent list with a thumbnail from the composite, expects to
        // find it again, then removes it so the test leaves no entry behind.
        Check("Recent files", () =>
        {
            AppStore.AddRecent(proj, d.Width, d.Height, d.Flat);
            RecentItem? item = AppStore.GetRecent().FirstOrDefault(x => x.Path == proj);
            bool found = item != null && item.Thumb != null;
            AppStore.RemoveRecent(proj);
            return found;
        });
        // The check expects History.Index to be one more than the entry passed to JumpTo: 1 after
        // jumping to entry 0, and the entry count after jumping to the last one.
        Check("History jump", () =>
        {
            int count = d.History.Entries.Count;
            d.JumpTo(0);
            bool first = d.History.Index == 1;
            d.JumpTo(count - 1);
            return first && d.History.Index == count;
        });
        // Merging visible layers and flattening must leave a single layer.
        Check("Merge and flatten", () =>
        {
            MergeVisible();
            FlattenImage();
            return d.Layers.Count == 1;
        });
        // Times compositing and a radius 20 blur on a separate 3840 x 2160 document; the times are
        // logged, and only the blur output length decides the result.
        Check("4K performance", () =>
        {
            Document big = Document.CreateBlank(3840, 2160, "big", Colors.White);
            Stopwatch sw = Stopwatch.StartNew();
            big.RenderAll();
            long composite = sw.ElapsedMilliseconds;
            uint[] blurred = Filters.GaussianBlur(big.Flat, 3840, 2160, 20);
            // One stopwatch times both steps, so the blur time is total minus composite, for
            // example 450 - 120 = 330 ms; this line is logged before the check's own PASS or FAIL
            // line.
            log.AppendLine($"      composite 4K: {composite} ms, gaussian 4K: {sw.ElapsedMilliseconds - composite} ms");
            return blurred.Length == big.Flat.Length;
        });

        // The title shows the failure count when any check failed.
        MessageBox.Show(this, log.ToString(), fails == 0 ? "Self-test passed" : $"Self-test: {fails} failed");
    }
}
