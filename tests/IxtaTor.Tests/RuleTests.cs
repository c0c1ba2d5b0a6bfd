/*
 * The rules the jobs rest on, where a slip would break them: PSD blend keys both ways (foreign keys
 * approximated and flagged), adjustment blocks encoded and decoded for every kind, a PSD descriptor
 * written back as it was read, a text layer's font taken from the font set, mask grey levels
 * and edge values, rect clipping and union with empty rects, the ends of Px.Over and Px.Lerp (with
 * colour weighted by alpha), History's Index moved before the list it describes, and the
 * document's canonical "no selection" with Reselect swapping the last two selections.
 */
using System.Windows;
using System.Windows.Media;
using IxtaTor.Core;
using IxtaTor.Core.Psd;
using Xunit;

namespace IxtaTor.Tests;

public class RuleTests
{
    [Fact]
    public void EveryBlendModeRoundTripsThroughItsPsdKey()
    {
        foreach (var m in Enum.GetValues<BlendMode>())
        {
            var key = PsdFormat.ToKey(m);
            Assert.Equal(4, key.Length);
            Assert.Equal(m, PsdFormat.FromKey(key, out bool exact));
            Assert.True(exact, key);
        }
    }

    [Theory]
    [InlineData("pass", BlendMode.Normal)]
    [InlineData("diss", BlendMode.Normal)]
    [InlineData("dkCl", BlendMode.Darken)]
    [InlineData("lgCl", BlendMode.Lighten)]
    [InlineData("hMix", BlendMode.VividLight)]
    [InlineData("what", BlendMode.Normal)]
    public void ForeignBlendKeysAreApproximatedAndFlagged(string key, BlendMode nearest)
    {
        Assert.Equal(nearest, PsdFormat.FromKey(key, out bool exact));
        Assert.False(exact);
    }

    public static IEnumerable<object[]> AdjustKinds => AdjustmentSpec.Kinds.Append("huesat colorize").Select(k => new object[] { k });

    [Theory]
    [MemberData(nameof(AdjustKinds))]
    public void AdjustmentBlocksDecodeToTheSpecTheyCameFrom(string kind)
    {
        var s = Sample(kind);
        var blocks = PsdAdjust.Encode(s);
        var main = blocks.First(b => PsdAdjust.Supported.Contains(b.Key));
        var back = PsdAdjust.Decode(main.Key, main.Data, blocks)!;
        Assert.Equal(s.Kind, back.Kind);
        Assert.Equal(s.P.OrderBy(p => p.Key), back.P.OrderBy(p => p.Key));
        Assert.Equal((s.C1, s.C2), (back.C1, back.C2));
        Assert.Equal(s.Curve, back.Curve);
    }

    // Values away from the defaults, each exact in the block's own number format.
    static AdjustmentSpec Sample(string kind) => kind switch
    {
        "brightness" => Spec(kind, ("b", 20), ("c", -15)),
        "levels" => Spec(kind, ("ib", 10), ("iw", 240), ("g", 1.2), ("ob", 5), ("ow", 250)),
        "curves" => new() { Kind = kind, Curve = new List<Point> { new(0, 0), new(64, 80), new(255, 255) } },
        "exposure" => Spec(kind, ("e", 0.5), ("o", -0.02), ("g", 1.1)),
        "vibrance" => Spec(kind, ("v", 30), ("s", -10)),
        "huesat" => Spec(kind, ("h", 40), ("s", 20), ("l", -5), ("c", 0)),
        "huesat colorize" => Spec("huesat", ("h", -40), ("s", 30), ("l", 10), ("c", 1)),
        "colorbalance" => Spec(kind, ("r", 20), ("g", -10), ("b", 15), ("p", 0)),
        "bw" => Spec(kind, ("r", 10), ("y", 20), ("g", 30), ("c", 40), ("b", 50), ("m", 60)),
        "photofilter" => new() { Kind = kind, C1 = Color.FromRgb(0xEC, 0x8A, 0x00), P = AdjustmentSpec.D(("d", 40), ("l", 0)) },
        "invert" => new() { Kind = kind },
        "posterize" => Spec(kind, ("l", 4)),
        "threshold" => Spec(kind, ("t", 100)),
        "gradientmap" => new() { Kind = kind, C1 = Color.FromRgb(10, 20, 30), C2 = Color.FromRgb(200, 210, 220) },
        _ => throw new ArgumentException("No sample for the adjustment kind " + kind),
    };

    static AdjustmentSpec Spec(string kind, params (string, double)[] p) => new() { Kind = kind, P = AdjustmentSpec.D(p) };

    static void Id(BeWriter w, string id) { w.U32(0); w.Sig(id); }

    [Fact]
    public void DescriptorWritesBackEveryValueItRead()
    {
        var w = new BeWriter();
        w.Unicode(""); Id(w, "null"); w.U32(4);
        Id(w, "Big "); w.Sig("comp"); w.U64(1234567890123UL);
        Id(w, "Pts "); w.Sig("UnFl"); w.Sig("#Pxl"); w.U32(2); w.F64(1.5); w.F64(-2);
        Id(w, "Cls "); w.Sig("type"); w.Unicode("Layer"); Id(w, "Lyr ");
        Id(w, "null"); w.Sig("obj "); w.U32(6);
        w.Sig("prop"); w.Unicode(""); Id(w, "Lyr "); Id(w, "Bckg");
        w.Sig("name"); w.Unicode(""); Id(w, "Lyr "); w.Unicode("Layer 1");
        w.Sig("Enmr"); w.Unicode(""); Id(w, "Lyr "); Id(w, "Ordn"); Id(w, "Trgt");
        w.Sig("rele"); w.Unicode(""); Id(w, "Lyr "); w.I32(-1);
        w.Sig("Idnt"); w.I32(7);
        w.Sig("indx"); w.I32(3);
        var bytes = w.ToArray();
        var back = new BeWriter();
        Descriptor.Read(new BeReader(bytes)).Write(back);
        Assert.Equal(bytes, back.ToArray());
    }

    [Fact]
    public void TextTakesItsFontFromTheFontSetNotTheNamesBeforeIt() => Sta.Run(() =>
    {
        string ed = "<< /EngineDict << /StyleRun << /RunArray [ << /StyleSheet << /StyleSheetData << /Font 0 >> >> >> ] >> >>" +
            " /ResourceDict << /KinsokuSet [ << /Name (PhotoshopKinsokuHard) >> ] /StyleSheetSet [ << /Name (Normal RGB) >> ]" +
            " /FontSet [ << /Name (Arial-BoldMT) >> << /Name (AdobeInvisFont) >> ] >> >>";
        var w = new BeWriter();
        w.U16(1); foreach (double v in new double[] { 1, 0, 0, 1, 10, 50 }) w.F64(v); w.U16(50); w.U32(16);
        w.Unicode(""); Id(w, "TxLr"); w.U32(1);
        w.U32(10); w.Bytes(System.Text.Encoding.ASCII.GetBytes("EngineData"));
        var eng = System.Text.Encoding.Latin1.GetBytes(ed);
        w.Sig("tdta"); w.U32((uint)eng.Length); w.Bytes(eng);
        var t = PsdText.Parse(w.ToArray(), 0, 0);
        Assert.Equal(("Arial", true), (t.Font, t.Bold));
    });

    [Theory]
    [InlineData((byte)0, 0xFF000000u)]
    [InlineData((byte)128, 0xFF808080u)]
    [InlineData((byte)255, 0xFFFFFFFFu)]
    public void MaskGreyCarriesItsLevel(byte v, uint grey)
    {
        Assert.Equal(grey, Masks.Gray(v));
        Assert.Equal(v, Masks.Value(grey));
    }

    [Fact]
    public void MaskEdgeValueIsTheCommonestGreyOnTheOuterRing()
    {
        // A hidden top row against a half-grey rest: the ring holds six 0s and eight 128s, and the
        // interior 255s are not on it.
        uint[] m = new[] { 0, 0, 0, 0, 128, 255, 255, 128, 128, 128, 128, 128 }.Select(v => Masks.Gray((byte)v)).ToArray();
        Assert.Equal(128, Masks.EdgeValue(m, 4, 3));
        Assert.Equal(255, Masks.EdgeValue(Array.Empty<uint>(), 0, 0));
    }

    [Theory]
    [InlineData(-2, -2, 5, 5, 0, 0, 3, 3)]
    [InlineData(8, 8, 5, 5, 8, 8, 2, 2)]
    [InlineData(20, 0, 5, 5, 0, 0, 0, 0)]   // off the canvas: empty
    [InlineData(3, 3, 0, 4, 0, 0, 0, 0)]    // no width: empty
    public void ClipKeepsThePartOnTheCanvas(int x, int y, int w, int h, int ex, int ey, int ew, int eh)
        => Assert.Equal(new Int32Rect(ex, ey, ew, eh), RectUtil.Clip(new Int32Rect(x, y, w, h), 10, 10));

    [Theory]
    [InlineData(0, 0, 0, 0, 2, 3, 4, 5, 2, 3, 4, 5)]
    [InlineData(2, 3, 4, 5, 0, 0, 0, 0, 2, 3, 4, 5)]
    [InlineData(9, 9, 0, 3, 2, 3, 4, 5, 2, 3, 4, 5)]   // no width counts as empty wherever it lies
    [InlineData(0, 0, 2, 2, 5, 6, 1, 1, 0, 0, 6, 7)]
    public void UnionSkipsEmptyRects(int ax, int ay, int aw, int ah, int bx, int by, int bw, int bh, int ex, int ey, int ew, int eh)
        => Assert.Equal(new Int32Rect(ex, ey, ew, eh), RectUtil.Union(new Int32Rect(ax, ay, aw, ah), new Int32Rect(bx, by, bw, bh)));

    [Theory]
    [InlineData(0xFF102030u, 0x80405060u, 0.0, 0xFF102030u)]   // no amount leaves dst
    [InlineData(0xFF102030u, 0xFF405060u, 1.0, 0xFF405060u)]   // an opaque source replaces it
    [InlineData(0xFF102030u, 0xFF405060u, 2.0, 0xFF405060u)]   // the amount stops at 1
    [InlineData(0x00000000u, 0x80FF0000u, 1.0, 0x80FF0000u)]   // over nothing the source stays as it is
    [InlineData(0x00000000u, 0x00000000u, 1.0, 0x00000000u)]   // nothing over nothing
    [InlineData(0xFF000000u, 0xFFFFFFFFu, 0.5, 0xFF808080u)]   // half an opaque source: the even mix
    public void OverMixesBySourceAlphaAndAmount(uint dst, uint src, double amount, uint expected)
        => Assert.Equal(expected, Px.Over(dst, src, amount));

    [Theory]
    [InlineData(0x10203040u, 0xF0E0D0C0u, 0f, 0x10203040u)]
    [InlineData(0x10203040u, 0xF0E0D0C0u, 1f, 0xF0E0D0C0u)]
    [InlineData(0x00000000u, 0xFFFFFFFFu, 0.5f, 0x80FFFFFFu)]   // alpha mixes; a transparent side lends no colour
    [InlineData(0xFFFFFFFFu, 0x00000000u, 128 / 255f, 0x7FFFFFFFu)]   // a half-covered clear leaves no dark fringe
    [InlineData(0xFFFFFFFFu, 0xFF000000u, 128 / 255f, 0xFF7F7F7Fu)]   // opaque mask greys mix as before
    [InlineData(0x00102030u, 0x00405060u, 0.5f, 0x00000000u)]   // nothing mixed with nothing is 0
    public void LerpRunsFromAToB(uint a, uint b, float t, uint expected)
        => Assert.Equal(expected, Px.Lerp(a, b, t));

    [Fact]
    public void HistoryListChangesSeeTheNewIndex()
    {
        // The window answers each change of Entries at once (title, Undo/Redo, the selected row),
        // so every added step and every trimmed oldest step must already find Index moved.
        var h = new History("Open");
        var seen = new List<(int index, int count)>();
        h.Entries.CollectionChanged += (_, e) => { if (e.NewItems != null || e.OldStartingIndex == 1) seen.Add((h.Index, h.Entries.Count)); };
        int pushes = History.MaxEntries + 1;
        for (int i = 0; i < pushes; i++) h.Push(new HistoryEntry { Name = "Step" });
        Assert.Equal(pushes + 2, seen.Count);   // every add, and the two trims past the cap
        Assert.All(seen, s => Assert.Equal(s.count, s.index));
        Assert.Equal((History.MaxEntries, false), (h.Index, h.CanRedo));
    }

    [Fact]
    public void EmptySelectionIsNullAndReselectSwapsTheLastTwo() => Sta.Run(() =>
    {
        var d = Make.Doc(4, 4, 0xFFFFFFFF);
        var a = SelectionOps.Rect(4, 4, new Int32Rect(0, 0, 2, 2));
        var b = SelectionOps.Rect(4, 4, new Int32Rect(2, 2, 2, 2));
        d.SetSelection(new byte[16]);
        Assert.Null(d.Selection);
        Assert.False(d.Reselect());
        d.SetSelection(a);
        d.SetSelection(b);
        Assert.True(d.Reselect());
        Assert.Same(a, d.Selection);
        Assert.True(d.Reselect());
        Assert.Same(b, d.Selection);
        d.SetSize(4, 4);
        Assert.False(d.Reselect());   // a resize forgets the last selection
        Assert.Throws<ArgumentException>(() => d.SetSelection(new byte[15]));
    });
}
