/*
 * Holds one image adjustment as a kind string plus parameters and turns it into a per-pixel colour
 * transform. Default(kind) seeds a spec, the indexer and B read its values, and Build passes them
 * to the matching Adjustments factory to get a Func<uint, uint>. Parameters sit in a string-keyed
 * dictionary with short keys for each kind, while curves keep their points in Curve and colour
 * kinds use C1 and C2. An unknown kind falls back everywhere: no parameters, the kind itself as
 * title, a generic icon and an identity transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace IxtaTor.Core
{
    // One concrete adjustment instance, kept both as a renderable closure
    // (Build) and as serializable parameters (Kind + P + Color).
    public sealed class AdjustmentSpec
    {
        /// <summary>
        /// Default, Title, Icon and Build all switch on these same strings, so a new kind needs a
        /// case in each or it lands in their fallback branch.
        /// </summary>
        public static readonly string[] Kinds =
        {
            "brightness","levels","curves","exposure","vibrance","huesat",
            "colorbalance","bw","photofilter","invert","posterize",
            "threshold","gradientmap"
        };

        public string Kind { get; init; } = "";                            // one of Kinds
        public IReadOnlyDictionary<string, double> P { get; init; } = new Dictionary<string, double>();
        public System.Windows.Media.Color C1 { get; init; } = Colors.Black;          // photofilter / gradientmap
        public System.Windows.Media.Color C2 { get; init; } = Colors.White;          // gradientmap
        public IReadOnlyList<Point>? Curve { get; init; }                  // curves: points

        /// <summary>
        /// A missing key reads as 0, so a spec with an empty P yields 0 for every parameter; Build
        /// overrides this for keys whose neutral value is not 0.
        /// </summary>
        public double this[string key] => P.TryGetValue(key, out var v) ? v : 0;
        /// <summary>
        /// Reads a parameter as a flag that is on at 0.5 or above, so 1 means on and 0 or a missing
        /// key means off.
        /// </summary>
        public bool B(string key) => this[key] >= 0.5;

        /// <summary>
        /// Each case sets exactly the keys its Build case reads; for example, levels starts as the
        /// identity range 0..255 with gamma 1. Invert and gradientmap keep an empty P.
        /// </summary>
        public static AdjustmentSpec Default(string kind) => kind switch
        {
            "brightness" => new AdjustmentSpec { Kind = kind, P = D(("b", 0), ("c", 0)) },
            "levels" => new AdjustmentSpec
            {
                Kind = kind,
                P = D(("ib", 0), ("g", 1), ("iw", 255), ("ob", 0), ("ow", 255))
            },
            "curves" => new AdjustmentSpec
            {
                Kind = kind,
                Curve = new List<Point> { new(0, 0), new(255, 255) }
            },
            "exposure" => new AdjustmentSpec { Kind = kind, P = D(("e", 0), ("o", 0), ("g", 1)) },
            "vibrance" => new AdjustmentSpec { Kind = kind, P = D(("v", 25), ("s", 0)) },
            "huesat" => new AdjustmentSpec
            {
                Kind = kind,
                P = D(("h", 0), ("s", 0), ("l", 0), ("c", 0))
            },
            "colorbalance" => new AdjustmentSpec
            {
                Kind = kind,
                P = D(("r", 0), ("g", 0), ("b", 0), ("p", 1))
            },
            "bw" => new AdjustmentSpec
            {
                Kind = kind,
                P = D(("r", 40), ("y", 60), ("g", 40), ("c", 60), ("b", 20), ("m", 80))
            },
            "photofilter" => new AdjustmentSpec
            {
                Kind = kind,
                C1 = Color.FromRgb(0xEC, 0x8A, 0x00),
                P = D(("d", 25), ("l", 1))
            },
            "invert" => new AdjustmentSpec { Kind = kind },
            "posterize" => new AdjustmentSpec { Kind = kind, P = D(("l", 6)) },
            "threshold" => new AdjustmentSpec { Kind = kind, P = D(("t", 128)) },
            "gradientmap" => new AdjustmentSpec { Kind = kind, C1 = Colors.Black, C2 = Colors.White },
            _ => new AdjustmentSpec { Kind = kind }
        };

        /// <summary>
        /// Builds the parameter dictionary from key/value tuples; a repeated key makes ToDictionary
        /// throw.
        /// </summary>
        public static Dictionary<string, double> D(params (string Key, double Value)[] items) => items.ToDictionary(i => i.Key, i => i.Value);

        /// <summary>
        /// An unrecognised kind is shown under its raw kind string.
        /// </summary>
        public string Title => Kind switch
        {
            "brightness" => "Brightness/Contrast",
            "levels" => "Levels",
            "curves" => "Curves",
            "exposure" => "Exposure",
            "vibrance" => "Vibrance",
            "huesat" => "Hue/Saturation",
            "colorbalance" => "Color Balance",
            "bw" => "Black & White",
            "photofilter" => "Photo Filter",
            "invert" => "Invert",
            "posterize" => "Posterize",
            "threshold" => "Threshold",
            "gradientmap" => "Gradient Map",
            _ => Kind
        };

        /// <summary>
        /// Known kinds use their own kind string as the icon key, and anything else gets "sliders".
        /// </summary>
        public string Icon => Kind switch
        {
            "brightness" => "brightness",
            "levels" => "levels",
            "curves" => "curves",
            "exposure" => "exposure",
            "vibrance" => "vibrance",
            "huesat" => "huesat",
            "colorbalance" => "colorbalance",
            "bw" => "bw",
            "photofilter" => "photofilter",
            "invert" => "invert",
            "posterize" => "posterize",
            "threshold" => "threshold",
            "gradientmap" => "gradientmap",
            _ => "sliders"
        };

        /// <summary>
        /// Where a missing key must not read as 0, ContainsKey supplies a neutral value instead:
        /// levels white points 255 and gamma 1, exposure gamma 1, photofilter density 25 and
        /// threshold 128. The colorbalance and photofilter flags default to on. Posterize clamps
        /// its level count to at least 2 before truncating, so l = 1 gives 2 and l = 6.7 gives 6.
        /// Curves with no points use the diagonal (0,0)-(255,255).
        /// </summary>
        public Func<uint, uint> Build() => Kind switch
        {
            "brightness" => Adjustments.BrightnessContrastFn(this["b"], this["c"]),
            "levels" => Adjustments.LevelsFn(this["ib"],
                P.ContainsKey("iw") ? this["iw"] : 255,
                P.ContainsKey("g") ? this["g"] : 1,
                this["ob"],
                P.ContainsKey("ow") ? this["ow"] : 255),
            "curves" => Adjustments.CurvesFn(Curve?.ToList() ?? new List<Point> { new(0, 0), new(255, 255) }),
            "exposure" => Adjustments.ExposureFn(this["e"], this["o"],
                P.ContainsKey("g") ? this["g"] : 1),
            "vibrance" => Adjustments.VibranceFn(this["v"], this["s"]),
            "huesat" => Adjustments.HueSaturationFn(this["h"], this["s"], this["l"], B("c")),
            "colorbalance" => Adjustments.ColorBalanceFn(this["r"], this["g"], this["b"],
                !P.ContainsKey("p") || B("p")),
            "bw" => Adjustments.BlackWhiteFn(this["r"], this["y"], this["g"], this["c"], this["b"], this["m"]),
            "photofilter" => Adjustments.PhotoFilterFn(C1,
                P.ContainsKey("d") ? this["d"] : 25, !P.ContainsKey("l") || B("l")),
            "invert" => Adjustments.InvertFn,
            "posterize" => Adjustments.PosterizeFn((int)Math.Max(2, this["l"])),
            "threshold" => Adjustments.ThresholdFn((int)(P.ContainsKey("t") ? this["t"] : 128)),
            "gradientmap" => Adjustments.GradientMapFn(C1, C2),
            _ => p => p
        };
    }

    // Text and style of one user text layer.
    public sealed class TextSpec
    {
        /// <summary>
        /// The defaults give empty, upright, regular black Segoe UI text of size 72 at position (0,
        /// 0).
        /// </summary>
        public string Text { get; init; } = "";
        public string Font { get; init; } = "Segoe UI";
        public double Size { get; init; } = 72;
        public bool Bold { get; init; }
        public bool Italic { get; init; }
        public Color Color { get; init; } = Colors.Black;
        public double X { get; init; }
        public double Y { get; init; }
    }
}
