/*
 * Builds the main window's tool option bar, its font menu and a layer style dialog.
 * BuildOptions clears and refills two panels from the current tool and the active document's
 * layer. Its controls write straight into the tool controller, and some click handlers call
 * BuildOptions again so the bar shows the new state. The layer style dialog previews edits on the
 * live layer through a debounce timer, then either records one undo step or puts the old style
 * back.
 */
namespace IxtaTor;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using IxtaTor.Core;
using IxtaTor.Tools;
using IxtaTor.UI;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Point = System.Windows.Point;
using Path = System.IO.Path;

public partial class MainWindow : Window, IEditorHost
{
    /// <summary>
    /// Holds the current tool and its settings. Every option control built below takes its starting
    /// value from here and writes user changes back here.
    /// </summary>
    public ToolController Ctl { get; }

    // ---- tool options ----
    void BuildOptions()
    {
        // Both panels are emptied first because every call rebuilds the bar from scratch. Handlers
        // that change state call BuildOptions again rather than patching single controls.
        OptionsHost.Children.Clear();
        OptRight.Children.Clear();
        var tool = Ctl.Tool;
        // Null when no document is open. The mask notice then stays hidden and only the tool's own
        // options are built.
        var layer = _active?.ActiveLayer;

        // While the active layer is in mask editing, a notice button goes on the right-hand panel
        // whatever the tool.
        if (layer is { EditMask: true })
        {
            var notice = new Button
            {
                Style = UIx.R<Style>("Secondary"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 10, 0),
                ToolTip = layer.IsAdjustment ? "Adjustment layers are edited through their mask" : "Click to edit pixels instead",
            };
            notice.Content = new StackPanel { Orientation = Orientation.Horizontal, Children =
            {
                new Ico("mask", 14) { Margin = new Thickness(0, 0, 6, 0) },
                new TextBlock { Text = layer.IsAdjustment ? "Editing adjustment mask" : "Editing mask  ·  back to pixels" },
            }};
            // Turning EditMask off does not repaint or relabel anything by itself. The canvas is
            // therefore notified and the bar rebuilt so the notice disappears.
            notice.Click += (_, _) => { _active.ActiveLayer.EditMask = false; Canvas.InvalidateVisual(); BuildOptions(); };
            OptRight.Children.Add(notice);
        }

        // While free-transform handles are showing, the bar holds only the hint and Cancel/Apply.
        // The early return leaves out all tool-specific options until the transform ends.
        if (Ctl.Xf is { Handles: true })
        {
            Add(UIx.Label("Free transform — drag handles to scale (Shift: free), outside to rotate (Shift: 15° steps)", 12, "Text2"));
            OptRight.Children.Add(Btn("Cancel", "close", Ctl.CancelTransform));
            OptRight.Children.Add(Btn("Apply", "check", Ctl.CommitTransform, primary: true));
            return;
        }

        // current brush accessor for panels
        var b = Ctl.CurrentBrush;

        switch (tool)
        {
            case Tool.Move:
                Add(Check("Auto-select layer", Ctl.AutoSelect, v => Ctl.AutoSelect = v));
                Sep();
                Add(Btn("Free transform", "transform", Ctl.BeginFreeTransform));
                // Flips go through LayerTransform with a label and act on the active layer only.
                Add(Btn(null, "fliph", () => LayerTransform("Flip Layer Horizontal", Transforms.FlipH)));
                Add(Btn(null, "flipv", () => LayerTransform("Flip Layer Vertical", Transforms.FlipV)));
                Sep();
                Add(UIx.Label("Align", 12));
                // Each tuple gives an x code and a y code for AlignLayer. Horizontal buttons pass
                // -1 as y and vertical ones pass -1 as x. For example, "Middle" sends (-1, 1).
                foreach (var (name, ax, ay) in new (string, int, int)[] { ("Left", 0, -1), ("Center", 1, -1), ("Right", 2, -1), ("Top", -1, 0), ("Middle", -1, 1), ("Bottom", -1, 2) })
                {
                    var alignBtn = new Button { Content = name, Style = UIx.R<Style>("Ghost"), Padding = new Thickness(8, 4, 8, 4), FontSize = 12 };
                    // foreach gives each iteration fresh ax/ay variables, so each button captures
                    // its own pair.
                    alignBtn.Click += (_, _) => AlignLayer(ax, ay);
                    Add(alignBtn);
                }
                break;

            case Tool.MarqueeRect: case Tool.MarqueeEllipse: case Tool.Lasso: case Tool.PolyLasso: case Tool.MagicWand:
                // The selected index is cast straight to SelectMode and back. The label order
                // New, Add, Subtract, Intersect must therefore match the enum's order.
                Add(UIx.SegGroup(new[] { ((object)"New", "New selection"), ("Add", "Add to selection (Shift)"), ("Subtract", "Subtract (Alt)"), ("Intersect", "Intersect (Shift+Alt)") },
                    (int)Ctl.SelMode, i => Ctl.SelMode = (SelectMode)i));
                Add(UIx.OptSlider("Feather", 0, 100, Ctl.Feather, v => Ctl.Feather = v, "px", 0, 80));
                if (tool == Tool.MagicWand)
                {
                    Add(UIx.OptSlider("Tolerance", 0, 255, Ctl.WandTolerance, v => Ctl.WandTolerance = (int)v, "", 0, 90));
                    Add(Check("Contiguous", Ctl.WandContiguous, v => Ctl.WandContiguous = v));
                    Add(Check("Sample all layers", Ctl.SampleAll, v => Ctl.SampleAll = v));
                }
                Sep();
                Add(Btn("Select all", "selectall", SelectAll));
                Add(Btn("Invert", "invert", InvertSelection));
                Add(Btn("Deselect", "deselect", Ctl.Deselect));
                break;

            case Tool.Crop:
                // The button label shows the currently chosen ratio. The lambda builds the menu of
                // all CropRatios entries and checks the one at Ctl.CropRatio.
                var cropBtn = UIx.DropButton(ToolController.CropRatios[Ctl.CropRatio].Label, () =>
                {
                    var m = new ContextMenu();
                    for (int i = 0; i < ToolController.CropRatios.Length; i++)
                    {
                        // The handler needs a copy of the loop counter. A for loop shares one
                        // variable, so capturing i directly would leave every item seeing
                        // CropRatios.Length.
                        int idx = i;
                        var item = new MenuItem { Header = ToolController.CropRatios[i].Label, IsChecked = i == Ctl.CropRatio };
                        // BuildOptions runs again so the drop button's label shows the newly
                        // picked ratio.
                        item.Click += (_, _) => { Ctl.CropRatio = idx; BuildOptions(); };
                        m.Items.Add(item);
                    }
                    return m;
                }, 110);
                Add(UIx.Label("Ratio", 12));
                cropBtn.Margin = new Thickness(8, 0, 14, 0);
                Add(cropBtn);
                Add(UIx.Label("Drag the handles · double-click inside or press Enter to crop", 12));
                // Crop is confirmed or dropped from the right-hand panel, next to the Enter and
                // double-click gestures described in the label.
                OptRight.Children.Add(Btn("Reset", "close", Ctl.CancelCrop));
                OptRight.Children.Add(Btn("Crop", "check", Ctl.ApplyCrop, primary: true));
                break;

            case Tool.Eyedropper:
                Add(Check("Sample all layers", Ctl.SampleAll, v => Ctl.SampleAll = v));
                Add(UIx.Label("Click: foreground  ·  Alt-click: background", 12));
                break;

            case Tool.Brush: case Tool.Clone: case Tool.Eraser:
                Add(UIx.OptSlider("Size", 1, 1000, b.Size, v => b.Size = v, "px", 0, 110));
                // Hardness, opacity and flow are stored as 0–1 fractions but shown as percentages.
                // A stored hardness of 0.75 appears as 75, and moving the slider to 40 stores 0.4.
                Add(UIx.OptSlider("Hardness", 0, 100, b.Hardness * 100, v => b.Hardness = v / 100, "%", 0, 80));
                Add(UIx.OptSlider("Opacity", 1, 100, b.Opacity * 100, v => b.Opacity = v / 100, "%", 0, 80));
                Add(UIx.OptSlider("Flow", 1, 100, b.Flow * 100, v => b.Flow = v / 100, "%", 0, 80));
                if (tool == Tool.Clone) Add(UIx.Label("Alt-click sets the source", 12));
                break;

            case Tool.Pencil:
                // The pencil caps size at 200 px against the brush's 1000. It shows no hardness or
                // flow, though it edits the same shared settings object.
                Add(UIx.OptSlider("Size", 1, 200, b.Size, v => b.Size = v, "px", 0, 110));
                Add(UIx.OptSlider("Opacity", 1, 100, b.Opacity * 100, v => b.Opacity = v / 100, "%", 0, 80));
                break;

            case Tool.Heal:
                Add(UIx.OptSlider("Size", 1, 600, b.Size, v => b.Size = v, "px", 0, 110));
                Add(UIx.OptSlider("Hardness", 0, 100, b.Hardness * 100, v => b.Hardness = v / 100, "%", 0, 80));
                Add(UIx.Label("Alt-click a clean area, then paint over blemishes", 12));
                break;

            case Tool.Blur: case Tool.Sharpen: case Tool.Smudge: case Tool.Dodge: case Tool.Burn: case Tool.Sponge:
                Add(UIx.OptSlider("Size", 1, 800, b.Size, v => b.Size = v, "px", 0, 110));
                Add(UIx.OptSlider("Hardness", 0, 100, b.Hardness * 100, v => b.Hardness = v / 100, "%", 0, 80));
                // Dodge and Burn label the slider "Exposure", while the other tools say
                // "Strength". Both write the same b.Strength fraction.
                Add(UIx.OptSlider(tool is Tool.Dodge or Tool.Burn ? "Exposure" : "Strength", 1, 100, b.Strength * 100, v => b.Strength = v / 100, "%", 0, 80));
                // Segment index 1 means Saturate. Choosing it sets SpongeSaturate true, and index
                // 0 sets it false.
                if (tool == Tool.Sponge) Add(UIx.SegGroup(new (object, string?)[] { ("Desaturate", null), ("Saturate", null) }, b.SpongeSaturate ? 1 : 0, i => b.SpongeSaturate = i == 1));
                break;

            case Tool.Gradient:
                // Gradient type and mode are kept as plain segment indexes. Linear, Radial,
                // Reflected map to 0, 1, 2, and the two colour modes map to 0 and 1.
                Add(UIx.SegGroup(new (object, string?)[] { ("Linear", null), ("Radial", null), ("Reflected", null) }, Ctl.GradientType, i => Ctl.GradientType = i));
                Add(UIx.SegGroup(new (object, string?)[] { ("Foreground → Background", null), ("Foreground → Transparent", null) }, Ctl.GradientMode, i => Ctl.GradientMode = i));
                break;

            case Tool.Bucket:
                Add(UIx.OptSlider("Tolerance", 0, 255, Ctl.BucketTolerance, v => Ctl.BucketTolerance = v, "", 0, 90));
                Add(Check("Contiguous", Ctl.BucketContiguous, v => Ctl.BucketContiguous = v));
                Add(Check("Sample all layers", Ctl.SampleAll, v => Ctl.SampleAll = v));
                break;

            case Tool.Text:
                // BuildFontMenu is handed over as the factory that produces the drop-down's menu.
                // The button itself shows the current font name.
                var fontBtn = UIx.DropButton(Ctl.FontName, BuildFontMenu, 170);
                fontBtn.Margin = new Thickness(0, 0, 14, 0);
                Add(fontBtn);
                Add(UIx.OptSlider("Size", 6, 600, Ctl.FontSize, v => Ctl.FontSize = v, "px", 0, 110));
                ToggleButton? bold = null, italic = null;
                bold = new ToggleButton { Content = new TextBlock { Text = "B", FontWeight = FontWeights.Bold }, Style = UIx.R<Style>("Segment"), IsChecked = Ctl.Bold, ToolTip = "Bold" };
                // The handler reads IsChecked after WPF has toggled it, copies it to the
                // controller, and reapplies the style to any text being edited.
                bold.Click += (_, _) => { Ctl.Bold = bold.IsChecked == true; Ctl.ApplyTextStyle(); };
                italic = new ToggleButton { Content = new TextBlock { Text = "I", FontStyle = FontStyles.Italic, FontFamily = new System.Windows.Media.FontFamily("Georgia") }, Style = UIx.R<Style>("Segment"), IsChecked = Ctl.Italic, ToolTip = "Italic", Margin = new Thickness(4, 0, 14, 0) };
                italic.Click += (_, _) => { Ctl.Italic = italic.IsChecked == true; Ctl.ApplyTextStyle(); };
                Add(bold);
                Add(italic);
                Add(UIx.Label("Uses the foreground color", 12));
                // Commit and Cancel appear only while a text edit is in progress.
                if (Ctl.TextActive)
                {
                    OptRight.Children.Add(Btn("Cancel", "close", Ctl.CancelText));
                    OptRight.Children.Add(Btn("Commit", "check", Ctl.CommitText, primary: true));
                }
                break;

            case Tool.ShapeRect: case Tool.ShapeEllipse: case Tool.ShapeLine:
                // Lines get no fill or stroke toggles. Their one slider is labelled Weight but
                // sets the same StrokeWidth.
                if (tool != Tool.ShapeLine)
                {
                    Add(Check("Fill", Ctl.ShapeFill, v => Ctl.ShapeFill = v));
                    Add(Check("Stroke", Ctl.ShapeStroke, v => Ctl.ShapeStroke = v));
                }
                Add(UIx.OptSlider(tool == Tool.ShapeLine ? "Weight" : "Stroke", 1, 200, Ctl.StrokeWidth, v => Ctl.StrokeWidth = v, "px", 0, 90));
                // Corner radius applies only to rectangles.
                if (tool == Tool.ShapeRect) Add(UIx.OptSlider("Radius", 0, 500, Ctl.CornerRadius, v => Ctl.CornerRadius = v, "px", 0, 90));
                Add(UIx.Label("Fill uses foreground, stroke uses background", 12));
                break;

            case Tool.Hand: case Tool.Zoom:
                Add(Btn("Fit screen", "fit", Canvas.Fit));
                Add(Btn("100%", null, Canvas.ActualPixels));
                // Each zoom click multiplies or divides by 1.5. For example, 100% goes to 150% or
                // to about 66.7%.
                Add(Btn(null, "minus", () => Canvas.ZoomAt(new Point(Canvas.ActualWidth / 2, Canvas.ActualHeight / 2), Canvas.Zoom / 1.5)));
                Add(Btn(null, "plus", () => Canvas.ZoomAt(new Point(Canvas.ActualWidth / 2, Canvas.ActualHeight / 2), Canvas.Zoom * 1.5)));
                break;
        }

        // Add puts controls on the left-hand OptionsHost. Right-aligned actions go to OptRight
        // directly instead.
        void Add(UIElement element) => OptionsHost.Children.Add(element);

        // A thin vertical rule that separates groups of options.
        void Sep() => Add(new Border { Width = 1, Height = 20, Margin = new Thickness(6, 0, 12, 0), Background = new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)) });

        static CheckBox Check(string text, bool value, Action<bool> set)
        {
            var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            // Click, not Checked, drives the setter, so only user toggles write back. Setting
            // IsChecked on creation writes nothing.
            box.Click += (_, _) => set(box.IsChecked == true);
            return box;
        }
    }

    ContextMenu BuildFontMenu()
    {
        var m = new ContextMenu();
        // Collects the Source names of the system font families, skips names that begin with "@",
        // removes duplicates and sorts them alphabetically.
        var installed = Fonts.SystemFontFamilies.Select(f => f.Source).Where(n => !n.StartsWith("@")).Distinct().OrderBy(n => n).ToList();
        foreach (var name in new[] { "Segoe UI", "Segoe UI Variable Display", "Arial", "Impact", "Georgia", "Bahnschrift", "Consolas", "Times New Roman", "Verdana", "Comic Sans MS" })
        {
            // A font on the short featured list is offered only if it appears in the installed
            // list.
            if (!installed.Contains(name)) continue;
            // Featured entries render their own header in their font at 14 pt so the user can
            // preview it. The full list below uses plain headers.
            m.Items.Add(new MenuItem { Header = new TextBlock { Text = name, FontFamily = new System.Windows.Media.FontFamily(name), FontSize = 14 },
                IsChecked = name == Ctl.FontName });
            ((MenuItem)m.Items[^1]).Click += (_, _) => { Ctl.FontName = name; Ctl.ApplyTextStyle(); BuildOptions(); };
        }
        // The separator divides the featured fonts from the full installed list. A featured font
        // therefore appears twice.
        m.Items.Add(new Separator());
        foreach (var name in installed)
        {
            var item = new MenuItem { Header = name, IsChecked = name == Ctl.FontName };
            // Picking a font updates the controller, restyles active text and rebuilds the bar so
            // the font button shows the new name.
            item.Click += (_, _) => { Ctl.FontName = name; Ctl.ApplyTextStyle(); BuildOptions(); };
            m.Items.Add(item);
        }
        return m;
    }

    // =================================================================== layer style dialog

    void EditLayerStyle()
    {
        // Needs an open document with an active layer. RequireDoc handles the no-document case
        // itself.
        if (!RequireDoc() || _active.ActiveLayer == null) return;
        var d = _active;
        var layer = d.ActiveLayer;
        if (layer.Locked || layer.IsAdjustmentLike) { Toast("Select an unlocked pixel or text layer"); return; }
        // The snapshot is taken before any preview changes the layer, so the undo step recorded on
        // Apply or Clear restores the pre-dialog look.
        var before = d.Capture();
        // Kept so Cancel can put the exact original back, including null for a layer that had no
        // style.
        var orig = layer.Style;
        // ls only seeds the controls. Edits never change it, because Current builds a new
        // LayerStyle each time.
        LayerStyle ls = orig ?? new LayerStyle();

        var dlg = new SkyDialog(this, "Layer style", null);
        var panel = new StackPanel { Width = 340 };
        var checks = new List<CheckBox>();
        // The checkbox order here must match the indexes 0–4 that Current reads.
        foreach (var (label, val) in new[] { ("Drop shadow", ls.Shadow), ("Outer glow", ls.OuterGlow), ("Inner glow", ls.InnerGlow), ("Bevel & emboss", ls.Bevel), ("Stroke", ls.Stroke) })
        {
            var cb = new CheckBox { Content = label, IsChecked = val, Margin = new Thickness(0, 5, 0, 5) };
            checks.Add(cb);
            panel.Children.Add(cb);
        }
        var (sizeRow, size) = UIx.SliderRow("Size (px)", 1, 100, ls.Size, _ => { });
        panel.Children.Add(sizeRow);
        var (distRow, dist) = UIx.SliderRow("Shadow distance (px)", 0, 100, ls.Distance, _ => { });
        panel.Children.Add(distRow);
        var (angRow, ang) = UIx.SliderRow("Light angle", -180, 180, ls.Angle, _ => { });
        panel.Children.Add(angRow);
        // Strength is stored as a 0–1 fraction and shown as a percentage. Current divides by 100,
        // so 60 on the slider becomes 0.6.
        var (strengthRow, strength) = UIx.SliderRow("Opacity (%)", 0, 100, ls.Strength * 100, _ => { });
        panel.Children.Add(strengthRow);

        // A local that the foreground button can overwrite. Current captures it, so later previews
        // and Apply pick up the new colour. It holds the packed ARGB value LayerStyle stores.
        uint color = ls.Color;
        var useFg = new Button { Content = "Use foreground color", Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(useFg);

        LayerStyle Current() => new LayerStyle
        {
            Shadow = checks[0].IsChecked == true, OuterGlow = checks[1].IsChecked == true, InnerGlow = checks[2].IsChecked == true,
            Bevel = checks[3].IsChecked == true, Stroke = checks[4].IsChecked == true,
            Size = (int)size.Value, Distance = (int)dist.Value, Angle = ang.Value, Strength = strength.Value / 100, Color = color,
        };

        // A debounce timer. Each change restarts it, so a fast slider drag re-renders once, 180 ms
        // after the last movement.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // The tick stops the timer first, so one burst of changes gives one render. The preview is
        // written to the real layer.
        timer.Tick += (_, _) => { timer.Stop(); layer.Style = Current(); d.RenderAll(); layer.NotifyInfo(); };

        void Refresh()
        {
            timer.Stop(); timer.Start();
        }

        foreach (var c in checks) c.Checked += (_, _) => Refresh(); foreach (var c in checks) c.Unchecked += (_, _) => Refresh();
        foreach (var s in new[] { size, dist, ang, strength }) s.ValueChanged += (_, _) => Refresh();
        // Reads the foreground colour at click time, not when the dialog opened.
        useFg.Click += (_, _) => { color = Px.FromColor(_fg); Refresh(); };

        dlg.Body = panel;
        dlg.AddButton("Cancel", false, () => dlg.DialogResult = false);
        // Clear removes the style and closes with a true result, so it is recorded as an undo step
        // like Apply.
        dlg.AddButton("Clear", false, () => { timer.Stop(); layer.Style = null; dlg.DialogResult = true; });
        // The timer is stopped first so a pending preview tick cannot fire after the final style
        // is set.
        dlg.AddButton("Apply", true, () => { timer.Stop(); layer.Style = Current(); dlg.DialogResult = true; });
        var ok = dlg.ShowDialog() == true;
        // Stopping again here covers Cancel and closing the window, so no late tick can overwrite
        // the restored style.
        timer.Stop();
        // Apply and Clear produce one "Layer Style" history entry measured from the snapshot. Any
        // other close puts the original style back.
        if (ok) d.Record("Layer Style", before, "•");
        else layer.Style = orig;
        // A final render and info refresh cover every outcome, including one where no preview tick
        // had run yet.
        d.RenderAll();
        layer.NotifyInfo();
    }
}
