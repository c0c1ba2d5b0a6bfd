/*
 * The gradient, paint bucket and the marquees driven through ToolController as the canvas
 * drives it (press, move, release and capture loss, in document points), against a small
 * IEditorHost that holds the document and the two colours.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxtaTor.Core;
using IxtaTor.Tools;
using Xunit;

namespace IxtaTor.Tests;

public class ToolJobTests
{
    sealed class Host : IEditorHost
    {
        public Document? ActiveDoc { get; init; }
        public Color Fg { get; set; } = Colors.Black;
        public Color Bg { get; set; } = Colors.White;
        public void SetFg(Color c) => Fg = c;
        public void SetBg(Color c) => Bg = c;
        public void Toast(string msg) { }
        public Canvas TextHost { get; } = new();
        public void OnToolStateChanged() { }
        public void CropTo(Int32Rect r) { }
    }

    static void Drag(ToolController ctl, Point a, Point b, ModifierKeys mods = ModifierKeys.None)
    {
        ctl.MouseDown(default, a, mods, 1);
        ctl.MouseMove(default, b, mods, true);
        ctl.MouseUp(default, b, mods);
        ctl.CaptureLost();
    }

    [Fact]
    public void GradientRunsFromForegroundToBackgroundAlongTheDrag() => Sta.Run(() =>
    {
        var d = Make.Doc(10, 2, 0xFFFF0000);
        var ctl = new ToolController(new Host { ActiveDoc = d }) { Tool = Tool.Gradient };
        Drag(ctl, new Point(0, 0), new Point(10, 0));
        // Black to white: the pixel centres sit at t = 0.05, 0.15 … 0.95 along the drag.
        var row = d.Flat.Take(10).Select(Px.R).ToArray();
        Assert.InRange(row[0], 12, 14);
        Assert.InRange(row[9], 241, 243);
        Assert.Equal(row.Order(), row);
        Assert.Equal(row[4], Px.G(d.Flat[4]));
        Assert.Equal("Gradient", d.History.Entries[^1].Name);
        Assert.True(d.Undo());
        Assert.Equal(0xFFFF0000, d.Flat[0]);
    });

    [Fact]
    public void BucketFillsTheSimilarAreaWithTheForeground() => Sta.Run(() =>
    {
        var d = Make.Doc(10, 4, 0xFF0000FF);
        for (int i = 0; i < 40; i++) if (i % 10 < 5) d.ActiveLayer!.Pixels[i] = 0xFFFF0000;   // red left, blue right
        d.RenderAll();
        var ctl = new ToolController(new Host { ActiveDoc = d, Fg = Colors.Lime }) { Tool = Tool.Bucket };
        Drag(ctl, new Point(1.5, 1.5), new Point(1.5, 1.5));
        for (int i = 0; i < 40; i++) Assert.Equal(i % 10 < 5 ? 0xFF00FF00 : 0xFF0000FF, d.Flat[i]);
        Assert.Equal("Paint Bucket", d.History.Entries[^1].Name);
    });

    [Fact]
    public void MarqueeSelectsAltSubtractsAndAClickDeselects() => Sta.Run(() =>
    {
        var d = Make.Doc(10, 6, 0xFFFFFFFF);
        var ctl = new ToolController(new Host { ActiveDoc = d }) { Tool = Tool.MarqueeRect };
        Drag(ctl, new Point(2, 1), new Point(6, 3));
        Assert.Equal(new Int32Rect(2, 1, 4, 2), d.SelectionBounds);
        Drag(ctl, new Point(4, 0), new Point(8, 4), ModifierKeys.Alt);
        Assert.Equal(new Int32Rect(2, 1, 2, 2), d.SelectionBounds);
        Drag(ctl, new Point(5, 5), new Point(5, 5));
        Assert.False(d.HasSelection);
        Assert.Equal(4, d.History.Index);   // three steps on the new document
    });

    [Fact]
    public void EllipticalMarqueePastTheEdgeKeepsTheDraggedCircle() => Sta.Run(() =>
    {
        var d = Make.Doc(20, 20, 0xFFFFFFFF);
        var ctl = new ToolController(new Host { ActiveDoc = d }) { Tool = Tool.MarqueeEllipse };
        Drag(ctl, new Point(-10, -10), new Point(10, 10));
        // The quarter of the radius-10 circle about (0, 0), not a circle inside the clipped box.
        Assert.Equal(new Int32Rect(0, 0, 10, 10), d.SelectionBounds);
        Assert.Equal(255, d.Selection![9]);
        Assert.Equal(0, d.Selection[7 * 20 + 7]);
    });
}
