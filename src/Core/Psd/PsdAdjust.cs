/*
 * Adjustment-layer blocks of a PSD and AdjustmentSpec, both ways. Each of the thirteen kinds is one
 * keyed block laid out as the public file-format specification describes it (brightness also
 * writes its CgEd descriptor, which current Photoshop reads instead of the legacy brit values).
 * Decode gives back exactly the parameter keys AdjustmentSpec.Build reads, so a spec written by
 * Encode and decoded again renders the same. Values the spec has no key for (per-channel levels
 * and curves, hue ranges, shadow and highlight balance, tint) are written neutral and ignored on
 * reading. Kinds that are kept for Photoshop but not rendered here are listed in Unrendered.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace IxtaTor.Core.Psd;

public static class PsdAdjust
{
    /// <summary>Block keys of the kinds in AdjustmentSpec.Kinds.</summary>
    public static readonly HashSet<string> Supported = new()
    {
        "brit", "levl", "curv", "expA", "vibA", "hue2", "blnc", "blwh", "phfl", "nvrt", "post", "thrs", "grdm",
    };

    /// <summary>Adjustment keys that are preserved but not rendered, with their display names.</summary>
    public static readonly Dictionary<string, string> Unrendered = new()
    {
        ["selc"] = "Selective Color", ["mixr"] = "Channel Mixer", ["clrL"] = "Color Lookup", ["hue "] = "Hue/Saturation (legacy)",
    };

    /// <summary>Every adjustment key, plus the CgEd companion, so that stale companions are dropped too.</summary>
    public static bool IsAdjustmentKey(string key) => Supported.Contains(key) || Unrendered.ContainsKey(key) || key == "CgEd";

    /// <summary>Null for a key that is no supported kind; throws on data it cannot render.</summary>
    public static AdjustmentSpec? Decode(string key, byte[] data, List<PsdBlock> blocks)
    {
        BeReader r = new(data);
        switch (key)
        {
            case "brit":
            {
                // The legacy brit fields are used only when no CgEd descriptor carries the values.
                PsdBlock? cg = blocks.FirstOrDefault(b => b.Key == "CgEd");
                if (cg is not null && ReadDescriptor(cg.Data) is { } d && d["Brgh"] is not null)
                    return Spec("brightness", ("b", d.Num("Brgh")), ("c", d.Num("Cntr")));
                return Spec("brightness", ("b", r.I16()), ("c", r.I16()));
            }
            case "levl":
                // Version, then 29 records of input black, input white, output black, output white
                // and gamma × 100; the first record is the composite.
                r.U16();
                return Spec("levels", ("ib", r.U16()), ("iw", r.U16()), ("ob", r.U16()), ("ow", r.U16()), ("g", r.U16() / 100.0));
            case "curv":
            {
                // A pencil flag, the version and a bitmap of the channels listed; bit 0 is the
                // composite. Points are stored as output, input.
                if (r.U8() != 0) throw new InvalidDataException("pencil-drawn curves are not supported");
                int version = r.U16();
                uint channels = r.U32();
                if (version == 1 && (channels & 1) == 0) return AdjustmentSpec.Default("curves");
                List<Point> pts = new();
                for (int i = 0, n = r.U16(); i < n; i++) { double output = r.U16(); pts.Add(new Point(r.U16(), output)); }
                return new AdjustmentSpec { Kind = "curves", Curve = pts };
            }
            case "expA":
                r.U16();
                return Spec("exposure", ("e", Single(r)), ("o", Single(r)), ("g", Single(r)));
            case "vibA":
            {
                Descriptor d = ReadDescriptor(data);
                return Spec("vibrance", ("v", d.Num("vibrance")), ("s", d.Num("Strt")));
            }
            case "hue2":
            {
                // Version, colorize flag and a spare byte, then the colorize values (hue 0..360)
                // and the master values; the six hue ranges after them are not used.
                r.U16();
                bool colorize = r.U8() != 0;
                r.U8();
                double[] col = { r.I16(), r.I16(), r.I16() }, master = { r.I16(), r.I16(), r.I16() };
                double[] v = colorize ? col : master;
                double h = colorize && v[0] > 180 ? v[0] - 360 : v[0];
                return Spec("huesat", ("h", h), ("s", v[1]), ("l", v[2]), ("c", colorize ? 1 : 0));
            }
            case "blnc":
            {
                // Shadows, midtones and highlights as cyan-red, magenta-green, yellow-blue, then the
                // preserve-luminosity flag. The midtones are the balance.
                short[] t = new short[9];
                for (int i = 0; i < 9; i++) t[i] = r.I16();
                return Spec("colorbalance", ("r", t[3]), ("g", t[4]), ("b", t[5]), ("p", r.U8()));
            }
            case "blwh":
            {
                Descriptor d = ReadDescriptor(data);
                return Spec("bw", ("r", d.Num("Rd  ")), ("y", d.Num("Yllw")), ("g", d.Num("Grn ")),
                    ("c", d.Num("Cyn ")), ("b", d.Num("Bl  ")), ("m", d.Num("Mgnt")));
            }
            case "phfl":
            {
                // Version 2 holds a colour space and four 16-bit components, then the density in
                // percent and the preserve-luminosity flag. Version 3's XYZ colour and non-RGB
                // spaces are kept for Photoshop but not rendered.
                if (r.U16() != 2 || r.U16() != 0) throw new InvalidDataException("only RGB filter colours are supported");
                Color c = ReadRgb(r);
                r.U16();
                return new AdjustmentSpec { Kind = "photofilter", C1 = c, P = AdjustmentSpec.D(("d", r.U32()), ("l", r.U8())) };
            }
            case "nvrt":
                return new AdjustmentSpec { Kind = "invert" };
            case "post":
                return Spec("posterize", ("l", r.U16()));
            case "thrs":
                return Spec("threshold", ("t", r.U16()));
            case "grdm":
            {
                // Version (3 adds an interpolation method), reverse and dither flags, the gradient
                // name, then colour stops of location, midpoint, colour space, four components and
                // two spare bytes. The first and last stop colours are the ends of the map.
                int version = r.U16();
                bool reverse = r.U8() != 0;
                r.U8();
                if (version == 3) r.Sig();
                r.Unicode();
                List<(uint At, Color C)> stops = new();
                for (int i = 0, n = r.U16(); i < n; i++)
                {
                    uint at = r.U32();
                    r.U32();
                    if (r.U16() != 0) throw new InvalidDataException("only RGB gradient stops are supported");
                    stops.Add((at, ReadRgb(r)));
                    r.Skip(4);
                }
                stops = stops.OrderBy(s => s.At).ToList();
                (Color dark, Color light) = (stops[0].C, stops[^1].C);
                if (reverse) (dark, light) = (light, dark);
                return new AdjustmentSpec { Kind = "gradientmap", C1 = dark, C2 = light };
            }
            default:
                return null;
        }
    }

    /// <summary>All blocks for one adjustment; a kind outside AdjustmentSpec.Kinds gives none.</summary>
    public static List<PsdBlock> Encode(AdjustmentSpec s)
    {
        BeWriter w = new(256);
        switch (s.Kind)
        {
            case "brightness":
            {
                // brit keeps the values for legacy readers: brightness, contrast, mean 127, Lab-only flag.
                w.I16(N(s["b"])); w.I16(N(s["c"])); w.U16(127); w.U8(0); w.U8(0);
                Descriptor d = new();
                d["Vrsn"] = 1; d["Brgh"] = N(s["b"]); d["Cntr"] = N(s["c"]); d["means"] = 127;
                d["Lab "] = false; d["useLegacy"] = false; d["Auto"] = false;
                return new() { new("brit", w.ToArray()), new("CgEd", WriteDescriptor(d)) };
            }
            case "levels":
                // The composite record, then identity records for the other 28 channels.
                w.U16(2);
                w.U16(N(s["ib"])); w.U16(N(Value(s, "iw", 255))); w.U16(N(s["ob"])); w.U16(N(Value(s, "ow", 255)));
                w.U16(N(Value(s, "g", 1) * 100));
                for (int i = 1; i < 29; i++) { w.U16(0); w.U16(255); w.U16(0); w.U16(255); w.U16(100); }
                return new() { new("levl", w.ToArray()) };
            case "curves":
            {
                // Version 1 with only the composite bit set, then the same curve again in the
                // "Crv " section (version 4, one curve for channel 0) that newer readers use.
                List<Point> pts = (s.Curve ?? AdjustmentSpec.Default("curves").Curve!).OrderBy(p => p.X).ToList();
                w.U8(0); w.U16(1); w.U32(1);
                WritePoints(w, pts);
                w.Sig("Crv "); w.U16(4); w.U32(1); w.U16(0);
                WritePoints(w, pts);
                return new() { new("curv", w.ToArray()) };
            }
            case "exposure":
                w.U16(1); w.F32((float)s["e"]); w.F32((float)s["o"]); w.F32((float)Value(s, "g", 1));
                return new() { new("expA", w.ToArray()) };
            case "vibrance":
            {
                Descriptor d = new();
                d["vibrance"] = N(s["v"]); d["Strt"] = N(s["s"]);
                return new() { new("vibA", WriteDescriptor(d)) };
            }
            case "huesat":
            {
                // The triple not in use keeps its neutral values (colorize: hue 0, saturation 25).
                bool colorize = s.B("c");
                w.U16(2); w.U8(colorize ? 1 : 0); w.U8(0);
                if (colorize) { w.I16((N(s["h"]) % 360 + 360) % 360); w.I16(N(s["s"])); w.I16(N(s["l"])); w.Zeros(6); }
                else { w.I16(0); w.I16(25); w.I16(0); w.I16(N(s["h"])); w.I16(N(s["s"])); w.I16(N(s["l"])); }
                // The six hue ranges (reds, yellows, greens, cyans, blues, magentas) at Photoshop's
                // default bounds, each with no change of its own.
                foreach (int a in new[] { 315, 15, 75, 135, 195, 255 })
                {
                    for (int k = 0; k < 4; k++) w.U16((a + 30 * k) % 360);
                    w.Zeros(6);
                }
                return new() { new("hue2", w.ToArray()) };
            }
            case "colorbalance":
                w.Zeros(6);
                w.I16(N(s["r"])); w.I16(N(s["g"])); w.I16(N(s["b"]));
                w.Zeros(6);
                w.U8(!s.P.ContainsKey("p") || s.B("p") ? 1 : 0); w.U8(0);
                return new() { new("blnc", w.ToArray()) };
            case "bw":
            {
                Descriptor tint = new() { ClassId = "RGBC" };
                tint["Rd  "] = 225.0; tint["Grn "] = 211.0; tint["Bl  "] = 179.0;
                Descriptor d = new();
                d["Rd  "] = N(s["r"]); d["Yllw"] = N(s["y"]); d["Grn "] = N(s["g"]);
                d["Cyn "] = N(s["c"]); d["Bl  "] = N(s["b"]); d["Mgnt"] = N(s["m"]);
                d["useTint"] = false; d["tintColor"] = tint; d["bwPresetKind"] = 1; d["blackAndWhitePresetFileName"] = "";
                return new() { new("blwh", WriteDescriptor(d)) };
            }
            case "photofilter":
                w.U16(2); w.U16(0); WriteRgb(w, s.C1);
                w.U32((uint)N(Value(s, "d", 25))); w.U8(!s.P.ContainsKey("l") || s.B("l") ? 1 : 0);
                return new() { new("phfl", w.ToArray()) };
            case "invert":
                return new() { new("nvrt", Array.Empty<byte>()) };
            case "posterize":
                // Truncated like Build, so the level count read back renders the same.
                w.U16((int)Math.Max(2, s["l"])); w.U16(0);
                return new() { new("post", w.ToArray()) };
            case "threshold":
                w.U16((int)Value(s, "t", 128)); w.U16(0);
                return new() { new("thrs", w.ToArray()) };
            case "gradientmap":
            {
                w.U16(1); w.U8(0); w.U8(0); w.Unicode("Custom");
                // Two colour stops at locations 0 and 4096 with midpoint 50, two opaque stops.
                w.U16(2);
                foreach ((uint at, Color c) in new[] { (0u, s.C1), (4096u, s.C2) })
                {
                    w.U32(at); w.U32(50); w.U16(0); WriteRgb(w, c); w.U16(0);
                }
                w.U16(2);
                foreach (uint at in new[] { 0u, 4096u }) { w.U32(at); w.U32(50); w.U16(255); }
                // Expansion count 2, smoothness 4096, length 32, solid (not noise), then the noise
                // settings: seed, transparency and vector-colour flags, roughness, RGB model,
                // minimum and maximum colour, and two spare bytes.
                w.U16(2); w.U16(4096); w.U16(32); w.U16(0);
                w.U32(0); w.U16(0); w.U16(0); w.U32(2048); w.U16(3);
                w.Zeros(8);
                for (int i = 0; i < 4; i++) w.U16(0x8000);
                w.Zeros(2);
                return new() { new("grdm", w.ToArray()) };
            }
            default:
                return new();
        }
    }

    private static AdjustmentSpec Spec(string kind, params (string, double)[] p) => new() { Kind = kind, P = AdjustmentSpec.D(p) };

    // A parameter with the neutral value Build assumes when the key is missing.
    private static double Value(AdjustmentSpec s, string key, double missing) => s.P.TryGetValue(key, out double v) ? v : missing;

    private static int N(double v) => (int)Math.Round(v);

    // Single-precision fields are rounded to four decimals, so values saved from the sliders come
    // back exactly as they were set.
    private static double Single(BeReader r) => Math.Round(r.F32(), 4);

    // RGB in a colour structure: 16-bit components, so 255 is stored as 65535; the fourth is unused.
    private static Color ReadRgb(BeReader r) => Color.FromRgb((byte)(r.U16() / 257), (byte)(r.U16() / 257), (byte)(r.U16() / 257));

    private static void WriteRgb(BeWriter w, Color c) { w.U16(c.R * 257); w.U16(c.G * 257); w.U16(c.B * 257); w.U16(0); }

    private static void WritePoints(BeWriter w, List<Point> pts)
    {
        w.U16(pts.Count);
        foreach (Point p in pts) { w.U16(N(p.Y)); w.U16(N(p.X)); }
    }

    // Descriptor blocks start with a 4-byte descriptor version, 16.
    private static Descriptor ReadDescriptor(byte[] data)
    {
        BeReader r = new(data);
        r.U32();
        return Descriptor.Read(r);
    }

    private static byte[] WriteDescriptor(Descriptor d)
    {
        BeWriter w = new(256);
        w.U32(16);
        d.Write(w);
        return w.ToArray();
    }
}
