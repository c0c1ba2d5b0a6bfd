/*
 * Maps each adjustment kind to the controls its settings panel shows, and maps edited controls
 * back to settings. Params reads a saved spec and returns slider, checkbox, choice or curve
 * descriptors seeded with its values. Build reads the controls under the same keys and returns a
 * new spec of the same kind. The two switches must name the same kinds and keys. Both share the
 * photo-filter presets, so a choice index can be turned back into a color.
 */
using System.Windows;
using System.Windows.Media;
using IxtaTor.Tools;
using IxtaTor.Core;

namespace IxtaTor.UI;

/// <summary>Parameter catalog for non-destructive adjustment layers: declarative control specs plus the
/// spec→control-values and controls→spec mappings used for both create and re-edit.</summary>
public static class AdjustCatalog
{
    /// <summary>
    /// Preset filter colors, indexed by the Filter choice. The Foreground entry is transparent as a
    /// marker: Build sees alpha 0 and stores the foreground color in its place.
    /// </summary>
    public static readonly (string Name, Color Color)[] PhotoFilters =
    {
        ("Warming", Color.FromRgb(236, 138, 0)), ("Cooling", Color.FromRgb(0, 109, 255)),
        ("Sepia", Color.FromRgb(172, 122, 51)), ("Red", Color.FromRgb(234, 26, 26)),
        ("Green", Color.FromRgb(25, 201, 25)), ("Violet", Color.FromRgb(155, 60, 255)),
        ("Foreground", Colors.Transparent),
    };

    static AdjustParam S(string k, string label, double min, double max, double v, int dec = 0, string suffix = "") => AdjustParam.S(k, label, min, max, v, dec, suffix);

    public static IList<AdjustParam> Params(AdjustmentSpec s)
    {
        // A key missing from P falls back to the default passed with it, so a spec with an empty P
        // opens with every control at its default. Checkboxes are stored as numbers and read as
        // true at 0.5 or above.
        double GetOr(string k, double def) => s.P.ContainsKey(k) ? s[k] : def;
        switch (s.Kind)
        {
            case "brightness": return [S("b", "Brightness", -150, 150, GetOr("b", 0)), S("c", "Contrast", -50, 100, GetOr("c", 0))];
            case "levels": return [S("ib", "Input black", 0, 253, GetOr("ib", 0)), S("g", "Midtones (gamma)", 0.1, 9.99, GetOr("g", 1), 2), S("iw", "Input white", 2, 255, GetOr("iw", 255)), S("ob", "Output black", 0, 255, GetOr("ob", 0)), S("ow", "Output white", 0, 255, GetOr("ow", 255))];
            case "curves": return [AdjustParam.Curve("curve")];
            case "exposure": return [S("e", "Exposure", -5, 5, GetOr("e", 0), 2, " EV"), S("o", "Offset", -0.5, 0.5, GetOr("o", 0), 3), S("g", "Gamma", 0.1, 3, GetOr("g", 1), 2)];
            case "vibrance": return [S("v", "Vibrance", -100, 100, GetOr("v", 0)), S("s", "Saturation", -100, 100, GetOr("s", 0))];
            case "huesat": return [S("h", "Hue", -180, 180, GetOr("h", 0), suffix: "°"), S("s", "Saturation", -100, 100, GetOr("s", 0)), S("l", "Lightness", -100, 100, GetOr("l", 0)), AdjustParam.C("c", "Colorize", GetOr("c", 0) >= 0.5)];
            case "colorbalance": return [S("r", "Cyan ↔ Red", -100, 100, GetOr("r", 0)), S("g", "Magenta ↔ Green", -100, 100, GetOr("g", 0)), S("b", "Yellow ↔ Blue", -100, 100, GetOr("b", 0)), AdjustParam.C("p", "Preserve luminosity", GetOr("p", 1) >= 0.5)];
            case "bw": return [S("r", "Reds", -200, 300, GetOr("r", 40), suffix: "%"), S("y", "Yellows", -200, 300, GetOr("y", 60), suffix: "%"), S("g", "Greens", -200, 300, GetOr("g", 40), suffix: "%"), S("c", "Cyans", -200, 300, GetOr("c", 60), suffix: "%"), S("b", "Blues", -200, 300, GetOr("b", 20), suffix: "%"), S("m", "Magentas", -200, 300, GetOr("m", 80), suffix: "%")];
            case "photofilter":
            {
                // The saved color must match a preset exactly. A color that matches none,
                // including a foreground color stored earlier, gets an extra Custom entry at index
                // PhotoFilters.Length, so the choice always has an entry to select.
                int idx = Array.FindIndex(PhotoFilters, p => p.Color == s.C1);
                var names = PhotoFilters.Select(p => p.Name).ToList();
                if (idx < 0) { names.Add("Custom"); idx = names.Count - 1; }
                return [AdjustParam.Ch("f", "Filter", idx, names.ToArray()), S("d", "Density", 1, 100, GetOr("d", 25), suffix: "%"),
                        AdjustParam.C("l", "Preserve luminosity", GetOr("l", 1) >= 0.5)];
            }
            case "posterize": return [S("l", "Levels", 2, 32, GetOr("l", 6))];
            case "threshold": return [S("t", "Threshold level", 1, 255, GetOr("t", 128))];
            // Both boxes always open unchecked and are not saved; they act on the saved colors
            // each time Build runs.
            case "gradientmap": return [AdjustParam.C("r", "Reverse", false), AdjustParam.C("u", "Use current foreground → background colors", false)];
            default: return Array.Empty<AdjustParam>();
        }
    }

    public static AdjustmentSpec Build(AdjustmentSpec prev, AdjustContext c, Color fg, Color bg)
    {
        Dictionary<string, double> Vals(params string[] keys) => keys.ToDictionary(k => k, k => c[k]);
        switch (prev.Kind)
        {
            case "brightness": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("b", "c") };
            case "levels": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("ib", "g", "iw", "ob", "ow") };
            // Points are saved sorted by X; if the context has no curve, the previous curve is
            // kept.
            case "curves": return new AdjustmentSpec { Kind = prev.Kind, Curve = c.Curves?.Points.OrderBy(p => p.X).ToList() ?? prev.Curve };
            case "exposure": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("e", "o", "g") };
            case "vibrance": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("v", "s") };
            case "huesat": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("h", "s", "l", "c") };
            case "colorbalance": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("r", "g", "b", "p") };
            case "bw": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("r", "y", "g", "c", "b", "m") };
            case "photofilter":
            {
                int idx = (int)c["f"];
                // Indexes below PhotoFilters.Length pick a preset, with the transparent Foreground
                // preset replaced by fg. The Custom index equals PhotoFilters.Length, so it keeps
                // the previous color.
                var col = idx < PhotoFilters.Length ? (PhotoFilters[idx].Color.A == 0 ? fg : PhotoFilters[idx].Color) : prev.C1;
                return new AdjustmentSpec { Kind = prev.Kind, P = Vals("d", "l"), C1 = col };
            }
            case "posterize": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("l") };
            case "threshold": return new AdjustmentSpec { Kind = prev.Kind, P = Vals("t") };
            case "gradientmap":
            {
                var c1 = prev.C1; var c2 = prev.C2;
                // Use-current replaces both colors before Reverse swaps them, so with both checked
                // the result runs bg to fg.
                if (c.B("u")) { c1 = fg; c2 = bg; }
                // Reverse swaps the saved pair. With C1 = A and C2 = B, the result is B, A, and
                // checking it again on the next edit swaps back.
                if (c.B("r")) (c1, c2) = (c2, c1);
                return new AdjustmentSpec { Kind = prev.Kind, C1 = c1, C2 = c2 };
            }
            // Kinds without controls come back unchanged.
            default: return prev;
        }
    }
}
