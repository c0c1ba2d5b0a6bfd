/*
 * The selection job: a new outline joined to the selection by each mode, feathering, growing and
 * shrinking (shrinking away to nothing gives null), and the magic wand with and without
 * contiguous. Masks are drawn as strings, '#' for 255 and '.' for 0.
 */
using System.Windows;
using IxtaTor.Core;
using Xunit;

namespace IxtaTor.Tests;

public class SelectionJobTests
{
    static string Strip(byte[] m) => new(m.Select(v => v == 255 ? '#' : v == 0 ? '.' : '~').ToArray());

    // A 6×1 strip: the selection a covers columns 0-3 (or there is none), the new outline b 2-5.
    [Theory]
    [InlineData(true, SelectMode.New, "..####")]
    [InlineData(true, SelectMode.Add, "######")]
    [InlineData(true, SelectMode.Subtract, "##....")]
    [InlineData(true, SelectMode.Intersect, "..##..")]
    [InlineData(false, SelectMode.Add, "..####")]
    [InlineData(false, SelectMode.Subtract, "......")]
    [InlineData(false, SelectMode.Intersect, "......")]
    public void CombineJoinsTheNewOutlineByMode(bool hasA, SelectMode mode, string expected)
    {
        var a = hasA ? SelectionOps.Rect(6, 1, new Int32Rect(0, 0, 4, 1)) : null;
        var b = SelectionOps.Rect(6, 1, new Int32Rect(2, 0, 4, 1));
        Assert.Equal(expected, Strip(SelectionOps.Combine(a, b, mode)));
    }

    [Fact]
    public void FeatherSoftensOnlyTheEdge()
    {
        var m = SelectionOps.Feather(SelectionOps.Rect(30, 30, new Int32Rect(10, 10, 12, 12)), 30, 30, 4);
        Assert.Equal(255, m[16 * 30 + 16]);
        Assert.Equal(0, m[0]);
        Assert.InRange(m[16 * 30 + 10], 1, 254);
    }

    [Fact]
    public void GrowUsesADiscAndShrinkingAwayGivesNull()
    {
        var m = SelectionOps.Rect(9, 9, new Int32Rect(3, 3, 3, 3));
        var grown = SelectionOps.Grow(m, 9, 9, 1)!;
        Assert.Equal(new Int32Rect(2, 2, 5, 5), SelectionOps.Bounds(grown, 9, 9));
        Assert.Equal(0, grown[2 * 9 + 2]);     // a disc of radius 1 leaves the corners out
        Assert.Equal(255, grown[2 * 9 + 4]);
        var shrunk = SelectionOps.Grow(m, 9, 9, -1)!;
        Assert.Equal(new Int32Rect(4, 4, 1, 1), SelectionOps.Bounds(shrunk, 9, 9));
        Assert.Null(SelectionOps.Grow(m, 9, 9, -2));
    }

    [Theory]
    [InlineData(true, "##...")]
    [InlineData(false, "##.##")]
    public void MagicWandTakesTheConnectedAreaOrEveryMatch(bool contiguous, string expected)
    {
        uint red = 0xFFFF0000, blue = 0xFF0000FF;
        var px = new[] { red, 0xFFF80000, blue, red, red };   // the second red is within tolerance
        Assert.Equal(expected, Strip(SelectionOps.MagicWand(px, 5, 1, 0, 0, 10, contiguous)));
    }
}
