/*
 * One test for each editing job of the Core: a new document's composite, a brush stroke with undo
 * and redo, blend modes through Document.Render, free transform with undo, the Core calls behind
 * canvas rotation and image size (Transforms, SetSize, one recorded step that undoes), a filter
 * and an adjustment kept inside a soft selection by Filters.Masked, and a history jump.
 */
using System.Windows;
using IxtaTor.Core;
using IxtaTor.Tools;
using Xunit;

namespace IxtaTor.Tests;

public class DocumentJobTests
{
    [Theory]
    [InlineData(0xFFFFFFFFu, "Background")]
    [InlineData(0x00FFFFFFu, "Layer 1")]   // a transparent background makes a plain, empty layer
    public void NewDocumentCompositesItsBackground(uint bg, string name) => Sta.Run(() =>
    {
        var d = Document.CreateBlank(5, 3, "New", Px.ToColor(bg));
        Assert.Equal(name, Assert.Single(d.Layers).Name);
        Assert.Equal(15, d.Flat.Length);
        Assert.All(d.Flat, p => Assert.Equal(bg >> 24 == 0 ? 0u : bg, p));
    });

    [Fact]
    public void BrushStrokeUndoesAndRedoes() => Sta.Run(() =>
    {
        var d = Make.Doc(64, 64, 0xFFFFFFFF);
        var stroke = new StrokeSession(d, d.ActiveLayer!, StrokeKind.Paint,
            new BrushSettings { Size = 10, Hardness = 0.8 }, 0xFFFF0000, default);
        d.Render(stroke.MoveTo(new Point(10, 10)));
        d.Render(stroke.MoveTo(new Point(50, 10)));
        stroke.Commit("Brush");
        int on = 10 * 64 + 30, off = 40 * 64 + 30;
        Assert.Equal(0xFFFF0000, d.Flat[on]);
        Assert.Equal(0xFFFFFFFF, d.Flat[off]);
        var painted = (uint[])d.Flat.Clone();

        Assert.True(d.Undo());
        Assert.Equal(0xFFFFFFFF, d.Flat[on]);
        Assert.Equal(0xFFFFFFFF, d.ActiveLayer!.Pixels[on]);
        Assert.True(d.Redo());
        Assert.Equal(painted, d.Flat);
    });

    // Backdrop (200, 100, 50) under an opaque source (128, 255, 0); Overlay is Hard Light with the
    // operands swapped, so the two rows tell a swap apart.
    [Theory]
    [InlineData(BlendMode.Multiply, 100, 100, 0)]
    [InlineData(BlendMode.Screen, 228, 255, 50)]
    [InlineData(BlendMode.Overlay, 200, 200, 0)]
    [InlineData(BlendMode.HardLight, 200, 255, 0)]
    [InlineData(BlendMode.Difference, 72, 155, 50)]
    public void BlendModeMixesTheLayerWithTheOneBelow(BlendMode mode, int r, int g, int b) => Sta.Run(() =>
    {
        var d = Make.Doc(2, 2, 0xFFC86432);
        Make.Top(d, "Top", Make.Solid(4, 0xFF80FF00)).Blend = mode;
        d.Render(new Int32Rect(0, 0, 2, 2));
        uint p = d.Flat[3];
        Assert.Equal(255, Px.A(p));
        Assert.InRange(Px.R(p), r - 1, r + 1);
        Assert.InRange(Px.G(p), g - 1, g + 1);
        Assert.InRange(Px.B(p), b - 1, b + 1);
    });

    [Fact]
    public void FreeTransformMovesTheLayerAndUndoes() => Sta.Run(() =>
    {
        var d = Make.Doc(12, 8, 0xFFFFFFFF);
        var px = new uint[96];
        for (int y = 2; y < 6; y++) for (int x = 2; x < 6; x++) px[y * 12 + x] = 0xFFFF0000;
        var layer = Make.Top(d, "Square", px);
        d.RenderAll();
        var before = (uint[])d.Flat.Clone();

        var t = TransformSession.Begin(d, true);
        t.T = new Vector(5, 0);
        t.Commit(d, "Free Transform");
        Assert.Equal(0u, layer.Pixels[2 * 12 + 2]);
        Assert.Equal(0xFFFF0000, layer.Pixels[2 * 12 + 7]);
        Assert.Equal(0xFFFF0000, d.Flat[5 * 12 + 10]);
        Assert.Equal(0xFFFFFFFF, d.Flat[5 * 12 + 2]);
        Assert.Equal("Free Transform", d.History.Entries[^1].Name);

        Assert.True(d.Undo());
        Assert.Equal(before, d.Flat);
        Assert.Equal(0xFFFF0000, layer.Pixels[2 * 12 + 2]);

        // A strong downscale of a tiny document ends: the area pre-filter stops at 1×1.
        var tiny = Make.Doc(2, 2, 0xFFFF0000);
        var shrink = TransformSession.Begin(tiny, true);
        shrink.Sx = shrink.Sy = 0.1;
        shrink.Commit(tiny, "Free Transform");
        Assert.Equal("Free Transform", tiny.History.Entries[^1].Name);
    });

    [Fact]
    public void TurnedAndResampledLayerUndoesToItsOldSizePixelsAndMask() => Sta.Run(() =>
    {
        // The Core calls that Rotate 90° CW and Image size make on each layer's pixels and mask:
        // Transforms.Rotate90 and Resize, then Document.SetSize and one Record that Undo reverts.
        var d = Make.Doc(4, 2, 0xFFFFFFFF);
        var l = d.ActiveLayer!;
        l.Pixels[0] = 0xFFFF0000;   // a marker at the top-left
        var mask = Make.Solid(8, Masks.Gray(255));
        mask[0] = Masks.Gray(0);
        l.SetMask(mask);
        d.RenderAll();
        var before = d.Capture();

        var turned = Transforms.Rotate90(l.Pixels, 4, 2);
        var turnedMask = Transforms.Rotate90(mask, 4, 2);
        Assert.Equal(0xFFFF0000, turned[1]);   // clockwise: the top-left corner goes to the top-right
        Assert.Equal(Masks.Gray(0), turnedMask[1]);
        l.SetPixels(Transforms.Resize(turned, 2, 4, 4, 8), 4, 8);
        l.SetMask(Transforms.Resize(turnedMask, 2, 4, 4, 8));
        d.SetSize(4, 8);
        d.RenderAll();
        d.Record("Image Size", before);
        Assert.Equal(32, d.Flat.Length);
        Assert.Equal(0xFFFFFFFF, d.Flat[31]);   // the resampled layer fits and is drawn

        Assert.True(d.Undo());
        Assert.Equal((4, 2), (d.Width, d.Height));
        Assert.Equal(0xFFFF0000, l.Pixels[0]);
        Assert.Same(mask, l.Mask);
        Assert.Equal(8, d.Flat.Length);
    });

    [Theory]
    [InlineData("Gaussian Blur")]
    [InlineData("Invert")]
    public void MaskedKeepsAFilterOrAdjustmentInsideTheSelection(string name)
    {
        // Every filter and adjustment hands Filters.Masked its result over the whole layer; Masked
        // keeps it to the selection and mixes it by coverage on the soft edge.
        var orig = new uint[64];
        for (int i = 0; i < 64; i++) orig[i] = Px.Pack(255, i * 37 % 256, i * 91 % 256, i * 13 % 256);
        var res = name == "Invert" ? Adjustments.Invert(orig) : Filters.GaussianBlur(orig, 8, 8, 2);
        // Columns 0-2 selected, column 3 half selected, the rest not.
        var sel = new byte[64];
        for (int y = 0; y < 8; y++) { for (int x = 0; x < 3; x++) sel[y * 8 + x] = 255; sel[y * 8 + 3] = 128; }
        var kept = Filters.Masked(orig, res, sel);

        Assert.NotEqual(orig.Where((_, i) => i % 8 < 3), res.Where((_, i) => i % 8 < 3));
        for (int i = 0; i < 64; i++)
        {
            uint o = orig[i], r = res[i], n = kept[i];
            if (i % 8 < 3) Assert.Equal(r, n);
            else if (i % 8 > 3) Assert.Equal(o, n);
            else Assert.InRange(Px.R(n), Math.Min(Px.R(o), Px.R(r)), Math.Max(Px.R(o), Px.R(r)));
        }
    }

    [Fact]
    public void HistoryJumpMovesToAnyStep() => Sta.Run(() =>
    {
        var d = Make.Doc(2, 2, 0xFFFFFFFF);
        var l = d.ActiveLayer!;
        foreach (var op in new[] { 0.75, 0.5, 0.25 })
        {
            var st = d.Capture();
            l.Opacity = op;
            d.RenderAll();
            d.Record("Opacity", st);
        }
        d.JumpTo(1);
        Assert.Equal((2, 0.75), (d.History.Index, l.Opacity));
        d.JumpTo(0);
        Assert.Equal((1, 1.0), (d.History.Index, l.Opacity));
        Assert.Equal(0xFFFFFFFF, d.Flat[0]);
        d.JumpTo(3);
        Assert.Equal((4, 0.25), (d.History.Index, l.Opacity));
        Assert.Equal(64, Px.A(d.Flat[0]));
    });
}
