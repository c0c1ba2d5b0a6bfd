/*
 * Runs the editor's self-test. RunSelfTest drives one shared document through a fixed sequence of
 * checks, each building on the state left by the ones before, and shows the log at the end.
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
        string tmp = Path.Combine(Path.GetTempPath(), "IxtaTorSelftest");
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
