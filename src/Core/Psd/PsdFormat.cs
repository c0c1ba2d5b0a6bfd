/*
 * Constants of the Photoshop file format that PsdReader and PsdWriter share: colour-mode names, the
 * image resources and document blocks that survive a save, the PSB keys with 8-byte lengths, the
 * group and content keys the writer rebuilds or drops, and the four-character blend keys. Keys are
 * kept with their trailing spaces, as the file stores them ("mul ", "hue ").
 */
namespace IxtaTor.Core.Psd;

public static class PsdFormat
{
    public static string ModeName(int mode) => mode switch
    {
        0 => "Bitmap",
        1 => "Grayscale",
        2 => "Indexed",
        3 => "RGB",
        4 => "CMYK",
        7 => "Multichannel",
        8 => "Duotone",
        9 => "Lab",
        _ => $"Mode {mode}",
    };

    /// <summary>
    /// Image resources the writer copies back byte for byte: resolution, background colour, print
    /// settings, IPTC, guides, copyright and URLs, global light, the ID seed, EXIF, XMP, pixel
    /// aspect and saved paths (2000–2997, 2999). Left out are those that go stale once layers,
    /// channels or pixels change (thumbnails, layer state, group and selection IDs, alpha channel
    /// names, version info) and the ICC profile 1039, which the reader adds for RGB files only.
    /// </summary>
    public static readonly HashSet<ushort> SafeResources = new(new ushort[]
    {
        1005, 1010, 1011, 1013, 1016, 1028, 1032, 1034, 1035, 1037, 1044, 1049, 1054,
        1058, 1059, 1060, 1061, 1062, 1064, 1082, 1083, 2999,
    }.Concat(Enumerable.Range(2000, 998).Select(i => (ushort)i)));

    /// <summary>
    /// Document-level blocks that are not carried over: 16- and 32-bit layer data (the writer
    /// always writes 8-bit records) and the merged-transparency blocks of the old composite.
    /// </summary>
    public static readonly HashSet<string> DroppedGlobals = new() { "Lr16", "Lr32", "Layr", "Mt16", "Mt32", "Mtrn", "Alph" };

    /// <summary>Keys whose length field is 8 bytes in a PSB.</summary>
    public static readonly HashSet<string> BigKeys = new()
    {
        "LMsk", "Lr16", "Lr32", "Layr", "Mt16", "Mt32", "Mtrn", "Alph", "FMsk", "lnk2", "FEid", "FXid", "PxSD",
    };

    /// <summary>Group-record keys the writer builds itself: section type, nested section and name.</summary>
    public static readonly HashSet<string> Regenerated = new() { "lsct", "lsdk", "luni" };

    /// <summary>
    /// Keys that describe what a layer's pixels are made from (smart object, fill, vector shape);
    /// they are stale once the pixels or the text change.
    /// </summary>
    public static readonly HashSet<string> ContentBlocks = new()
    {
        "SoLd", "PlLd", "SoLE", "SoCo", "GdFl", "PtFl", "vmsk", "vsms", "vscg", "vogk", "vstk",
    };

    // Indexed by BlendMode, in the enum's order.
    private static readonly string[] BlendKeys =
    {
        "norm", "dark", "mul ", "idiv", "lbrn", "lite", "scrn", "div ", "lddg", "over", "sLit", "hLit",
        "vLit", "lLit", "pLit", "diff", "smud", "fsub", "fdiv", "hue ", "sat ", "colr", "lum ",
    };

    // Modes with no BlendMode of their own, and the nearest one: pass through, dissolve, darker
    // colour, lighter colour, hard mix.
    private static readonly Dictionary<string, BlendMode> Nearest = new()
    {
        ["pass"] = BlendMode.Normal, ["diss"] = BlendMode.Normal, ["dkCl"] = BlendMode.Darken,
        ["lgCl"] = BlendMode.Lighten, ["hMix"] = BlendMode.VividLight,
    };

    /// <summary>exact is false when the key had to be approximated; an unknown key reads as Normal.</summary>
    public static BlendMode FromKey(string key, out bool exact)
    {
        int i = Array.IndexOf(BlendKeys, key);
        exact = i >= 0;
        return exact ? (BlendMode)i : Nearest.GetValueOrDefault(key, BlendMode.Normal);
    }

    public static string ToKey(BlendMode m) => BlendKeys[(int)m];
}
