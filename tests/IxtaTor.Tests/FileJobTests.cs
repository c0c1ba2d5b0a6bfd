/*
 * The file jobs, each written and read back: a layered PSD (layers, a mask, a Hue/Saturation
 * adjustment layer and the composite; placed from its layers when it marks its merged image as
 * not real), the .skyphoto project (layers, their properties and the composite), and flat PNG and
 * JPEG images. Files go to the temp folder and are deleted.
 */
using System.IO;
using System.Windows;
using IxtaTor.Core;
using IxtaTor.Core.Psd;
using Xunit;

namespace IxtaTor.Tests;

public class FileJobTests
{
    static AdjustmentSpec Hue40 => new() { Kind = "huesat", P = AdjustmentSpec.D(("h", 40.0), ("s", 0.0), ("l", 0.0), ("c", 0.0)) };

    [Fact]
    public void PsdKeepsLayersMaskAdjustmentAndComposite() => Sta.Run(() =>
    {
        var src = Make.Doc(30, 20, 0xFFFFFFFF);
        var mask = Layer.NewMask(30, 20, 255);
        for (int i = 0; i < 300; i++) mask[i] = Masks.Gray(0);   // the top ten rows hidden
        Make.Top(src, "Blue", Make.Solid(600, 0xFF3366CC)).SetMask(mask);
        Make.Top(src, "Hue", new uint[600]).Adjustment = Hue40;
        src.RenderAll();

        var read = PsdReader.Read(PsdWriter.Write(src), "test.psd");
        var back = read.Doc;
        back.RenderAll();
        Assert.Equal(new[] { "Hue", "Blue", "Background" }, back.Layers.Select(l => l.Name));
        Assert.Equal(mask, back.Layers[1].Mask);
        Assert.Equal("huesat", back.Layers[0].Adjustment?.Kind);
        Assert.Equal(40.0, back.Layers[0].Adjustment!["h"]);
        Assert.Equal(src.Flat, read.Composite);
        Assert.Equal(src.Flat, back.Flat);

        // A file that marks its merged image as not real is placed from its layers.
        src.PsdData = new PsdDocData();
        src.PsdData.Resources.Add((0x0421, new byte[13]));   // version info: hasRealMergedData = 0
        string path = Make.TempPath(".psd");
        try
        {
            File.WriteAllBytes(path, PsdWriter.Write(src));
            Assert.Null(PsdReader.ReadComposite(path).Pixels);
            Assert.Equal(src.Flat, ImageIO.LoadPixels(path).px);
        }
        finally { File.Delete(path); }
    });

    [Fact]
    public void ProjectKeepsLayersPropertiesAndComposite() => Sta.Run(() =>
    {
        var d = Make.Doc(16, 8, 0xFFFFFFFF);
        var paint = Make.Top(d, "Paint", Make.Solid(128, 0xFFFF0000));
        paint.Opacity = 0.5; paint.Blend = BlendMode.Multiply; paint.Locked = true;
        paint.SetMask(Masks.FromSelection(SelectionOps.Rect(16, 8, new Int32Rect(0, 0, 8, 8)), 16, 8));
        Make.Top(d, "Hue", new uint[128]).Adjustment = Hue40;
        d.RenderAll();
        string path = Make.TempPath(".skyphoto");
        try
        {
            ImageIO.SaveProject(d, path);
            var back = ImageIO.LoadProject(path);
            Assert.Equal(d.Layers.Select(l => l.Name), back.Layers.Select(l => l.Name));
            var p = back.Layers[1];
            Assert.Equal((0.5, BlendMode.Multiply, true), (p.Opacity, p.Blend, p.Locked));
            Assert.Equal(paint.Mask, p.Mask);
            Assert.Equal(40.0, back.Layers[0].Adjustment!["h"]);
            Assert.Equal(d.Flat, back.Flat);
        }
        finally { File.Delete(path); }
    });

    [Fact]
    public void FlatImagesSaveAndLoad() => Sta.Run(() =>
    {
        string png = Make.TempPath(".png"), jpg = Make.TempPath(".jpg");
        try
        {
            uint[] px = { 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0x00000000, 0x80FF8000, 0xFF123456 };
            ImageIO.SaveImage(png, px, 3, 2, 90);
            var (back, w, h) = ImageIO.LoadPixels(png);
            Assert.Equal((3, 2), (w, h));
            Assert.Equal(px, back);

            // JPEG keeps no alpha: the red left half stays red, the transparent right half is
            // laid on white.
            var half = new uint[32 * 16];
            for (int i = 0; i < half.Length; i++) if (i % 32 < 16) half[i] = 0xFFFF0000;
            ImageIO.SaveImage(jpg, half, 32, 16, 90);
            var (j, jw, jh) = ImageIO.LoadPixels(jpg);
            Assert.Equal((32, 16), (jw, jh));
            uint red = j[8 * 32 + 4], white = j[8 * 32 + 24];
            Assert.True(Px.R(red) > 200 && Px.G(red) < 60 && Px.B(red) < 60, $"{red:X8}");
            Assert.True(Px.A(white) == 255 && Px.R(white) > 235 && Px.G(white) > 235 && Px.B(white) > 235, $"{white:X8}");
        }
        finally { File.Delete(png); File.Delete(jpg); }
    });
}
