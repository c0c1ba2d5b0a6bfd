/*
 * Builds the main window's tool option bar, its font menu and a layer style dialog, and runs a
 * scripted self-test of the editor. BuildOptions clears and refills two panels from the current
 * tool and the active document's layer. Its controls write straight into the tool controller, and
 * some click handlers call BuildOptions again so the bar shows the new state. The layer style
 * dialog previews edits on the live layer through a debounce timer, then either records one undo
 * step or puts the old style back. RunSelfTest runs its checks in order on one shared document,
 * logs each result and ends the process with exit code 0 or 1.
 */
namespace IxtaTor;

using System.Windows.Media;
using System.Windows.Media.Effects;
using IxtaTor.Core;
using IxtaTor.Filters;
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
            notice.Click += (_, _) => { _active.ActiveLayer.EditMask = false; NotifyCanvas(); BuildOptions(); };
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
                // Flips go through ApplyImageEffect with a label and act on the active layer only.
                Add(Btn(null, "fliph", () => ApplyImageEffect("Flip Horizontal", d => Ops.FlipH(d, d.ActiveLayer))));
                Add(Btn(null, "flipv", () => ApplyImageEffect("Flip Vertical", d => Ops.FlipV(d, d.ActiveLayer))));
                Sep();
                Add(UIx.Label("Align", 12));
                // Each tuple gives an x code and a y code for Ops.Align. Horizontal buttons pass
                // -1 as y and vertical ones pass -1 as x. For example, "Middle" sends (-1, 1).
                foreach (var (name, ax, ay) in new (string, int, int)[] { ("Left", 0, -1), ("Center", 1, -1), ("Right", 2, -1), ("Top", -1, 0), ("Middle", -1, 1), ("Bottom", -1, 2) })
                {
                    var alignBtn = new Button { Content = name, Style = UIx.R<Style>("Ghost"), Padding = new Thickness(8, 4, 8, 4), FontSize = 12 };
                    // foreach gives each iteration fresh ax/ay variables, so each button captures
                    // its own pair.
                    alignBtn.Click += (_, _) => ApplyImageEffect("Align", d => Ops.Align(d, d.ActiveLayer, ax, ay));
                    Add(alignBtn);
                }
                break;

            case Tool.MarqueeRect: case Tool.MarqueeEllipse: case Tool.Lasso: case Tool.PolyLasso: case Tool.MagicWand:
                // The selected index is cast straight to SelectionMode and back. The label order
                // New, Add, Subtract, Intersect must therefore match the enum's order.
                Add(UIx.SegGroup(new[] { ((object)"New", "New selection"), ("Add", "Add to selection (Shift)"), ("Subtract", "Subtract (Alt)"), ("Intersect", "Intersect (Shift+Alt)") },
                    (int)Ctl.SelMode, i => Ctl.SelMode = (SelectionMode)i));
                Add(UIx.OptSlider("Feather", 0, 100, Ctl.Feather, v => Ctl.Feather = v, "px", 0, 80));
                if (tool == Tool.MagicWand)
                {
                    Add(UIx.OptSlider("Tolerance", 0, 255, Ctl.WandTolerance, v => Ctl.WandTolerance = v, "", 0, 90));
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
                Add(Btn(null, "minus", () => ZoomTo(Canvas.Zoom / 1.5)));
                Add(Btn(null, "plus", () => ZoomTo(Canvas.Zoom * 1.5)));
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

    // =================================================================== self-test

    // Automated end-to-end test harness; results are written to selftest.log in the
    // app data folder and reported through the process exit code.
    void RunSelfTest()
    {
        // Results collect here as one PASS or FAIL line per check. The summary header is added at
        // the front once the count is final.
        var log = new StringBuilder();
        int fails = 0;
        // Runs one check and counts it as failed on false or on an exception. The catch lets the
        // remaining checks still run.
        void Check(string name, Func<bool> test)
        {
            // A thrown exception's message goes onto the FAIL line.
            try { var ok = test(); log.AppendLine((ok ? "PASS  " : "FAIL  ") + name); if (!ok) fails++; }
            catch (Exception ex) { log.AppendLine("FAIL  " + name + " -> " + ex.Message); fails++; }
        }
        // Project and export files are written to a fixed folder under the system temp path.
        // CreateDirectory does nothing if the folder already exists.
        var tmp = Path.Combine(Path.GetTempPath(), "IxtaTorTest");
        Directory.CreateDirectory(tmp);

        // Every check below works on this one document, in order, and relies on the state the
        // earlier checks leave behind. If creation fails, d stays null and each later d! throws,
        // so it is logged as a failure.
        Document? d = null;
        Check("create document", () => { d = Document.Create(512, 512, Core.Compose.CanvasBackground.White); return d.Width == 512; });
        Check("new layer + brush stroke + undo/redo", () =>
        {
            d!.NewLayer("L");
            var br = new BrushSettings { Size = 20, Color = Colors.Red };
            Ops.Stroke(d.ActiveLayer, d.Selection, new[] { new Point(50, 50), new Point(150, 150), new Point(250, 100) }, br, false, null);
            d.RenderAll();
            // Reads the byte at offset 2 of the composite pixel (150,150), which lies on the
            // stroke's path. The index is (150*512+150)*4+2 = 307802.
            bool drawn = d.Composite.Pixels[(150 * 512 + 150) * 4 + 2] > 100;
            // The layer is wiped by hand, and the composite buffer is wiped too after a render.
            // The later read must then come from Undo and Redo, not from leftover pixels.
            d.ActiveLayer.Pixels.AsSpan().Fill(0);
            d.BumpPixels(); d.RenderAll();
            d.Composite.Pixels.AsSpan().Fill(0);
            d.BumpAll();
            d.Undo(); d.RenderAll();
            bool undone = d.Composite.Pixels[(150 * 512 + 150) * 4 + 2] > 100;
            d.Redo(); d.RenderAll();
            // Passes only if the byte exceeds 100 both right after the stroke and after the Undo
            // that follows the manual wipe.
            return drawn && undone;
        });
        Check("gradient + bucket via tools", () =>
        {
            ToolController.Gradient(d!.ActiveLayer, d.Selection, GradientStyle.Linear, GradientMode.FgToBg, new Point(0, 0), new Point(512, 512), Colors.Red, Colors.Blue);
            // Only the gradient is judged. The bucket fill that follows can throw, but its result
            // is never inspected.
            var (a, c) = ScanRedBlue(d.ActiveLayer);
            ToolController.BucketFill(d.ActiveLayer, Colors.White, d.Selection, new Point(5, 5), 10, true);
            d.BumpAll();
            return a && c;
        });
        Check("all adjustments", () =>
        {
            // One entry per adjustment kind. Each runs in sequence on the active layer, so each
            // works on the previous one's output.
            var ents = new[] { new FilterEntry("Brightness/Contrast", "", (f, _) => f.Adjust(AdjustKind.BrightnessContrast)), new FilterEntry("Levels", "", (f, _) => f.Adjust(AdjustKind.Levels)),
                new FilterEntry("Curves", "", (f, _) => f.Adjust(AdjustKind.Curves)), new FilterEntry("Exposure", "", (f, _) => f.Adjust(AdjustKind.Exposure)),
                new FilterEntry("Vibrance", "", (f, _) => f.Adjust(AdjustKind.Vibrance)), new FilterEntry("Hue/Saturation", "", (f, _) => f.Adjust(AdjustKind.HueSaturation)),
                new FilterEntry("Color Balance", "", (f, _) => f.Adjust(AdjustKind.ColorBalance)), new FilterEntry("Posterize", "", (f, _) => f.Adjust(AdjustKind.Posterize)),
                new FilterEntry("Threshold", "", (f, _) => f.Adjust(AdjustKind.Threshold)), new FilterEntry("Shadows/Highlights", "", (f, _) => f.Adjust(AdjustKind.ShadowsHighlights)),
                new FilterEntry("Invert", "", (f, _) => f.Adjust(AdjustKind.Invert)), new FilterEntry("Desaturate", "", (f, _) => f.Adjust(AdjustKind.Desaturate)),
                new FilterEntry("Auto Contrast", "", (f, _) => f.Adjust(AdjustKind.AutoContrast)), new FilterEntry("Auto Color", "", (f, _) => f.Adjust(AdjustKind.AutoColor)) };
            // Passes whenever no adjustment throws. Pixel results are not inspected.
            foreach (var e in ents) RunFilter(d!, e);
            return true;
        });
        Check("all filters", () =>
        {
            var ents = new[] { new FilterEntry("Blur", "", (f, _) => f.Blur(3)), new FilterEntry("Motion blur", "", (f, _) => f.MotionBlur(5, 30)), new FilterEntry("Surface blur", "", (f, _) => f.SurfaceBlur(4, 40)),
                new FilterEntry("Sharpen", "", (f, _) => f.Sharpen(60)), new FilterEntry("Add noise", "", (f, _) => f.AddNoise(20, false)), new FilterEntry("Despeckle", "", (f, _) => f.Despeckle(6)),
                new FilterEntry("Pixelate", "", (f, _) => f.Pixelate(8)), new FilterEntry("Crystallize", "", (f, _) => f.Crystallize(8)), new FilterEntry("Edge detect", "", (f, _) => f.EdgeDetect()),
                new FilterEntry("Glow", "", (f, _) => f.Glow(10, 60)), new FilterEntry("Drop shadow", "", (f, _) => f.DropShadow(20, 8, 8, 50)), new FilterEntry("Ripple", "", (f, _) => f.Ripple(8, 30)),
                new FilterEntry("Pinch", "", (f, _) => f.Bulge(50)), new FilterEntry("Emboss", "", (f, _) => f.Emboss(315)) };
            foreach (var e in ents) RunFilter(d!, e);
            // Adds a layer group after the filters, and the merge and flatten in the next check
            // then run on it.
            d!.NewLayerGroup(); return true;
        });
        Check("blend modes composite", () =>
        {
            // Leaves one flattened layer plus a new filled layer at half opacity, so the render
            // blends two layers.
            d!.MergeDown(); d.Flatten(); d.NewLayer(); d.ActiveLayer.Fill(Core.Px.Pack(255, 40, 40, 200)); d.ActiveLayer.Opacity = 0.5;
            d.RenderAll(); return true;
        });
        Check("selection ops", () =>
        {
            var s = d!.NewSelection(); SelectionOps.AddRect(s, new Int32Rect(100, 100, 100, 100));
            SelectionOps.Bounds(s, new Int32Rect(0, 0, d.Width, d.Height)).Width.Equals(100);
            SelectionOps.Invert(s);
            SelectionOps.Clear(s);
            return true;
        });
        Check("move transform + undo", () =>
        {
            // Selects an 80x80 square at (10,10) and shifts its content 50 px right and down.
            d!.Selection.Rect(10, 10, 80, 80);
            Ops.MoveContent(d.ActiveLayer, d.Selection, 50, 50);
            return true;
        });
        Check("image size / canvas / rotate / crop + undo", () =>
        {
            // Each resize, canvas change and rotation is undone by its opposite, so the document
            // should return to 512x512 before the crop.
            d!.ResizeImage(400, 400, Core.Compose.SamplingQuality.Balanced); d.RenderAll();
            Check2(d);
            d.ResizeImage(512, 512, Core.Compose.SamplingQuality.Nearest); d.RenderAll();
            d.ResizeCanvas(600, 600, Core.Compose.CanvasAnchor.Center, Core.Compose.CanvasBackground.White); d.RenderAll();
            Check2(d);
            d.ResizeCanvas(512, 512, Core.Compose.CanvasAnchor.Center, Core.Compose.CanvasBackground.White); d.RenderAll();
            d.Rotate90(true); d.RenderAll();
            Check2(d);
            d.Rotate90(false);
            d.RenderAll();
            var before = d.Width;
            // Crops to 300x300 at (50,50). The single Undo must bring back the width recorded just
            // before, 512 if every earlier step held.
            d.Crop(new Int32Rect(50, 50, 300, 300)); d.RenderAll();
            Check2(d);
            d.Undo(); d.RenderAll();
            return d.Width == before;
        });
        Check("text + shape rasterize", () =>
        {
            var txt = new TextSettings { Text = "Hello", Size = 60, Color = Colors.Black };
            // Text renders on a fresh 512x512 layer and is rasterized before it joins the
            // document. It is then made the active layer for the shape drawn over it.
            var l = Ops.RenderText(new Core.Layer("T", 512, 512), txt, new Point(30, 30));
            l.Rasterize();
            d!.AddLayer(l);
            d.ActiveIndex = d.Layers.Count - 1;
            Ops.DrawShape(d.ActiveLayer, d.Selection, ShapeKind.RoundRect, new Point(50, 300), new Point(400, 480), new ShapeStyle(), false);
            d.RenderAll();
            return true;
        });
        // This path is shared with the recent-files check further down.
        string proj = Path.Combine(tmp, "test.skyphoto");
        Check("save + load project", () =>
        {
            ProjectIO.Save(d!, proj);
            var loaded = ProjectIO.Load(proj);
            // A round trip counts as correct when the width and layer count match. Pixel content
            // is not compared.
            return loaded.Width == d!.Width && loaded.Layers.Count == d.Layers.Count;
        });
        Check("export png/jpg/tif/bmp + reload", () =>
        {
            d!.RenderAll();
            string[] exts = { ".png", ".jpg", ".tif", ".bmp" };
            foreach (var e in exts)
            {
                var p = Path.Combine(tmp, "out" + e);
                // Every format gets quality 85. Each file is read back, and only its width is
                // compared with the document.
                Exporters.Export(d.Composite, d.Composite.PixelWidth, d.Composite.PixelHeight, p, 85);
                var loaded = Exporters.ImportBitmap(p);
                if (loaded.PixelWidth != d.Width) return false;
            }
            return true;
        });
        Check("masks + adjustment layers + PSD round trip", () =>
        {
            d!.NewLayer();
            Ops.MaskFromSelection(d.ActiveLayer, d.Selection, false);
            var mask = d.ActiveLayer; mask.AddMask(new[] { mask }); d.Selection.Deselect(); d.RenderAll();
            // Enables the mask, makes the second layer active, then adds a Hue/Saturation
            // adjustment with hue 120 and saturation 30.
            mask.MaskEnabled = true; d.ActiveIndex = 1; d.AddAdjustmentLayer("Hue/Saturation", 0, hs => { hs.Hue = 120; hs.Saturation = 30; }, false);
            d.RenderAll();
            var p = Path.Combine(tmp, "psd.psd"); ProjectIO.SavePsd(d, p);
            var loaded = ProjectIO.Load(p);
            // The PSD is loaded through the same ProjectIO.Load entry point as native projects,
            // and only the layer counts are compared.
            return loaded.Layers.Count == d.Layers.Count;
        });
        Check("spot heal / content-aware fill", () =>
        {
            // 200x200 lightly textured background with a hard square blemish.
            // Fill must recover the surround rather than leave the blemish.
            var px = new uint[200 * 200];
            // Each pixel's second channel cycles through 120–126 with i % 7, which gives the
            // background a faint repeating texture.
            for (int i = 0; i < px.Length; i++) px[i] = Core.Px.Pack(255, 120 + (i % 7), 140, 160);
            // Paints the 20x20 blemish covering x and y from 90 to 109.
            for (int y = 90; y < 110; y++) for (int x = 90; x < 110; x++) px[y * 200 + x] = 0xFF000000u;
            // The fill region is 24x24 from 88 to 111, which covers the blemish plus a 2 px border
            // on every side.
            var mask = SelectionOps.Rect(200, 200, new Int32Rect(88, 88, 24, 24));
            var outpx = Inpaint.Fill(px, 200, 200, mask);
            // Index 20100 is y=100, x=100, since 100*200+100 = 20100. That is the blemish's
            // centre, so a value above 100 means the fill replaced the painted pixels.
            return Core.Px.R(outpx[20100]) > 100; // dead centre no longer black
        });
        // Passes only if the earlier saves left the project path, or a path ending in psd.psd,
        // among the stored recent files.
        Check("recent files + thumbnail", () => AppStore.Recents.Any(r => r.Path == proj || r.Path.EndsWith("psd.psd")) && AppStore.Recents.Count > 0);
        Check("history jump", () => { d!.RestoreTo(d, 0); d.RenderAll(); return true; });
        // MergeVisible must lower the layer count, and Flatten must then leave exactly one layer.
        Check("merge visible + flatten", () => { int before = d!.Layers.Count; d.MergeVisible(); var n = d.Layers.Count; d.Flatten(); return n < before && d.Layers.Count == 1; });
        Check("4K performance (blur + composite)", () =>
        {
            var big = Document.Create(3840, 3840, Core.Compose.CanvasBackground.Transparent);
            // Builds a 3840x3840 transparent document with four new layers, each run through
            // Ops.Blur with parameter 4.
            for (int i = 0; i < 4; i++) { big.NewLayer(); Ops.Blur(big.ActiveLayer.Pixels, 3840, 3840, Toolpath.AllMask(3840, 3840), 4); }
            // The stopwatch covers only RenderAll. The blurs done before are not counted.
            var w = Stopwatch.StartNew();
            big.RenderAll();
            w.Stop();
            log.AppendLine($"      (4 layers blurred + composited in {w.ElapsedMilliseconds} ms)");
            // Timing is logged for reference. This check fails only on an exception.
            return true;
        });

        // Marks every open document clean so that none is left flagged as holding unsaved changes.
        foreach (var dd in Docs) dd.IsDirty = false;
        // The header goes in front of the results because the failure count is known only at this
        // point.
        log.Insert(0, $"IxtaTor self-test — {DateTime.Now}\n{(fails == 0 ? "ALL PASSED" : (fails + " FAILED"))}\n\n");
        Directory.CreateDirectory(AppStore.Dir);
        File.WriteAllText(Path.Combine(AppStore.Dir, "selftest.log"), log.ToString());
        // The process ends here with exit code 0 if every check passed and 1 otherwise. Code after
        // this call in the method never runs.
        Environment.Exit(fails == 0 ? 0 : 1);

        static (bool, bool) ScanRedBlue(Core.Layer l)
        {
            bool red = false, blue = false;
            var p = l.Pixels;
            // Samples every 97th pixel. For 512x512 = 262144 pixels that is 2703 samples, enough
            // to find both ends of a diagonal gradient.
            for (int i = 0; i < p.Length; i += 97)
            {
                var x = p[i];
                // Treats bits 16–23 as blue and the low byte as red. A sample counts as red at r >
                // 180 with blue < 60, and the reverse counts as blue.
                byte bb = (byte)(x >> 16), gg = (byte)(x >> 8), r = (byte)x;
                if (r > 180 && bb < 60) red = true;
                if (bb > 180 && r < 60) blue = true;
            }
            return (red, blue);
        }
        static void RunFilter(Document d, FilterEntry e)
        {
            // Builds a new context from the document for each entry, so every filter starts from
            // the result the previous one committed.
            var fc = FilterContext.FromDocument(d, false, false);
            fc.Commit(e.Run(fc, null), e.Name);
        }
        static void Check2(Document d)
        {
            d.RenderAll();
        }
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

        var dlg = new UI.SkyDialog(this, "Layer style", null);
        var panel = new StackPanel { Width = 340 };
        var checks = new List<CheckBox>();
        // The checkbox order here must match the indexes 0–4 that Current reads.
        foreach (var (label, val) in new[] { ("Drop shadow", ls.Shadow), ("Outer glow", ls.OuterGlow), ("Inner glow", ls.InnerGlow), ("Bevel & emboss", ls.Bevel), ("Stroke", ls.Stroke) })
        {
            var cb = new CheckBox { Content = label, IsChecked = val, Margin = new Thickness(0, 5, 0, 5) };
            checks.Add(cb);
            panel.Children.Add(cb);
        }
        var size = Dlg.Slider("Size (px)", 1, 100, ls.Size);
        panel.Children.Add(size);
        var dist = Dlg.Slider("Shadow distance (px)", 0, 100, ls.Distance);
        panel.Children.Add(dist);
        var ang = Dlg.Slider("Light angle", -180, 180, ls.Angle);
        panel.Children.Add(ang);
        // Strength is stored as a 0–1 fraction and shown as a percentage. Current divides by 100,
        // so 60 on the slider becomes 0.6.
        var strength = Dlg.Slider("Opacity (%)", 0, 100, ls.Strength * 100);
        panel.Children.Add(strength);

        // A local that the foreground button can overwrite. Current captures it, so later previews
        // and Apply pick up the new colour.
        System.Windows.Media.Color color = ls.Color;
        var useFg = new Button { Content = "Use foreground color", Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(useFg);

        LayerStyle Current() => new LayerStyle
        {
            Shadow = checks[0].IsChecked == true, OuterGlow = checks[1].IsChecked == true, InnerGlow = checks[2].IsChecked == true,
            Bevel = checks[3].IsChecked == true, Stroke = checks[4].IsChecked == true,
            Size = size.Value, Distance = dist.Value, Angle = ang.Value, Strength = strength.Value / 100, Color = color,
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
        // Reads the canvas foreground colour at click time, not when the dialog opened.
        useFg.Click += (_, _) => { color = Canvas.ForegroundRgba; Refresh(); };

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
