/*
 * Parses a Photoshop byte buffer section by section and builds either a flattened pixel array or
 * an editable layered document. `Read` moves one `BeReader` cursor through the file in order:
 * header, colour-mode data, image resources, layer and mask info, then merged image data. After
 * each section it sets `Pos` to that section's declared end, so a section that is parsed short
 * does not shift the next one. `ReadRecord` and `ReadLayerInfo` turn layer records into `Rec`
 * objects with decoded 8-bit planes, and `BuildDocument` nests them into groups and converts each
 * one with `BuildLayer`. Problems in a single channel, layer or the merged image are added to a
 * shared warning list; header problems throw.
 */
using System.Buffers.Binary;
using System.IO;

namespace IxtaTor.Core.Psd;

/// <summary>Native Photoshop (PSD/PSB) reader: reference merged image, layer stack, masks and preserved metadata.</summary>
public static class PsdReader
{
    /// <summary>
    /// Pixel cap applied to the canvas and to every decoded layer or mask channel, which bounds
    /// allocations; 20000 × 20000 = 400,000,000 passes, 20001 × 20000 is rejected.
    /// </summary>
    private const long MaxPixels = 400_000_000L;

    /// <summary>
    /// Full read that uses the file name as the document title.
    /// </summary>
    public static PsdReadResult Read(string path) => Read(File.ReadAllBytes(path), Path.GetFileName(path));

    /// <summary>Reads only the flattened (merged) image; Pixels is null when the file has none that can be used.</summary>
    public static (uint[]? Pixels, int Width, int Height) ReadComposite(string path)
    {
        // compositeOnly skips the layer section entirely, so Pixels can also be null when the file
        // marks its merged data as not real.
        var result = Read(File.ReadAllBytes(path), Path.GetFileName(path), compositeOnly: true);
        return (result.Composite, result.Width, result.Height);
    }

    /// <summary>
    /// Throws InvalidDataException for a bad signature, version, size or depth; later per-part
    /// failures become entries in result.Warnings instead.
    /// </summary>
    public static PsdReadResult Read(byte[] data, string title, bool compositeOnly = false)
    {
        var r = new BeReader(data);
        var result = new PsdReadResult();
        if (r.Sig() != "8BPS") throw new InvalidDataException("Not a Photoshop file (missing 8BPS signature).");
        var version = r.U16();
        if (version != 1 && version != 2) throw new InvalidDataException($"Unsupported PSD version {version}.");
        var psb = version == 2;
        // Skips the six reserved header bytes between the version and the channel count.
        r.Skip(6);
        var channels = r.U16();
        var height = (int)r.U32();
        var width = (int)r.U32();
        var depth = r.U16();
        var mode = r.U16();
        result.Width = width;
        result.Height = height;
        result.Depth = depth;
        result.ColorMode = mode;
        result.Version = version;
        result.Channels = channels;
        // The product is computed in long so two large dimensions cannot overflow int before the
        // comparison.
        if ((long)width * height > MaxPixels) throw new InvalidDataException($"Image is too large ({width} × {height}).");
        if (depth is not (1 or 8 or 16 or 32)) throw new InvalidDataException($"Unsupported bit depth {depth}.");

        // Colour-mode data is length-prefixed; it is passed on as the palette, which Indexed only
        // uses when it holds at least 768 bytes.
        var palette = r.Bytes(r.U32());
        var globalsLen = r.U32();
        var globalsEnd = r.Pos + globalsLen;

        // ---- image resources (ICC profile, grid guides, …) ----
        var mergedNotReal = false;
        var doc = new PsdDocData
        {
            SourceInfo = $"{PsdFormat.ModeName(mode)} {depth}-bit, {(psb ? "PSB" : "PSD")}",
        };
        // A resource header needs at least 12 bytes (signature, id, minimal name, length); an
        // unknown signature ends the loop, and the jump to globalsEnd below still lands on the
        // next section.
        while (r.Pos + 12 <= globalsEnd)
        {
            var sig = r.Sig();
            if (sig is not ("8BIM" or "MeSa" or "AgHg" or "PHUT" or "DCSR")) break;
            var id = r.U16();
            // The resource name is a Pascal string padded to an even length.
            r.Pascal(2);
            var resLen = r.U32();
            // The length is clamped to what remains of the section, so a truncated resource cannot
            // read into the layer section.
            var rdata = r.Bytes(Math.Min(resLen, globalsEnd - r.Pos));
            // Resource data is padded to an even length; the pad byte is skipped only while still
            // inside the section.
            if ((resLen & 1) == 1 && r.Pos < globalsEnd) r.Skip(1);
            // Only ids listed in SafeResources are carried into the document for export.
            if (PsdFormat.SafeResources.Contains(id)) doc.Resources.Add((id, rdata));
            // A zero fifth byte in this resource marks the merged image as not real; the decision
            // to drop it is deferred until the layer count is known.
            if (id == 0x0421 && rdata.Length >= 5 && rdata[4] == 0) mergedNotReal = true;
            // This id is also kept for mode 3 documents, independently of the SafeResources check
            // above.
            if (id == 0x040F && mode == 3) doc.Resources.Add((id, rdata));
        }

        // ---- layer & mask info ----
        r.Pos = globalsEnd;
        // The width of the length field depends on psb, as it does for every Len call here.
        var infoLen = r.Len(psb);
        var infoEnd = r.Pos + infoLen;

        var raw = new List<Rec>();
        var layerAlpha = false;
        // When compositeOnly is set or the section is empty, raw stays empty and layerAlpha stays
        // false.
        if (!compositeOnly && infoLen > 0)
        {
            var layersLen = r.Len(psb);
            var layersEnd = r.Pos + layersLen;
            if (layersLen > 0)
            {
                // layerAlpha comes back true when the stored layer count is negative, which tells
                // ReadComposite to treat the extra merged channel as transparency.
                raw = ReadLayerInfo(r, layersEnd, psb, depth, out layerAlpha, result.Warnings);
                r.Pos = layersEnd;
            }
            // Global layer-mask info is skipped by its 4-byte length, clamped so it never moves
            // past infoEnd.
            if (r.Pos + 4 <= infoEnd) { var skip = r.U32(); r.Pos = Math.Min(infoEnd, r.Pos + skip); }

            // ---- additional information at document scope ----
            foreach (var block in ReadBlocks(r, infoEnd, psb))
            {
                // Layer info stored in these blocks is used only when the main layer list was
                // empty; the block itself is then not kept as a global block.
                if (block.Key is "Lr16" or "Lr32" or "Layr" && raw.Count == 0)
                {
                    // A fresh reader over the block bytes, bounded by the block length, parses the
                    // nested layer info.
                    raw = ReadLayerInfo(new BeReader(block.Data), block.Data.Length, psb, depth, out layerAlpha, result.Warnings);
                    continue;
                }
                if (PsdFormat.DroppedGlobals.Contains(block.Key)) continue;
                doc.GlobalBlocks.Add(block);
            }
        }

        // ---- merged (composite) image data ----
        r.Pos = infoEnd;
        uint[]? composite = null;
        try
        {
            // At least the 2-byte compression field must remain; otherwise composite stays null.
            if (r.Pos + 2 <= r.Length)
                composite = ReadComposite(r, width, height, depth, mode, channels, psb, palette, layerAlpha || raw.Count == 0);
        }
        catch (Exception ex) { result.Warnings.Add("Merged image unreadable: " + ex.Message); }
        // A merged image the file marks as not real is dropped when layers exist; a composite-only
        // read skips the layers, so it drops it too and its caller composites the layers instead.
        if (mergedNotReal && (raw.Count > 0 || compositeOnly)) composite = null;
        // Composite is set in both read modes; the composite-only path returns just below with no
        // Doc.
        result.Composite = composite;

        if (compositeOnly) return result;

        result.LayerRecordCount = raw.Count;
        // Warnings collected during layer and channel decoding are passed on so building can
        // append to the same list.
        result.Doc = BuildDocument(raw, width, height, depth, mode, composite, title, doc, result.Warnings);
        return result;
    }

    // ------------------------------------------------------------------ layers

    private sealed class Rec
    {
        /// <summary>
        /// Layer bounds in canvas coordinates; they may be negative or extend past the canvas.
        /// </summary>
        public int Top, Left, Bottom, Right;
        public string Blend = "norm";
        public byte Opacity = 255;
        public byte Clipping;
        public byte Flags;
        public string Name = "";
        public MaskInfo? Mask;
        /// <summary>
        /// Channel ids with their data lengths, in file order; ReadLayerInfo uses this order to
        /// read the data that follows all the records.
        /// </summary>
        public readonly List<(short Id, long Len)> Ch = new();
        public readonly List<PsdBlock> Blocks = new();
        /// <summary>
        /// Decoded 8-bit planes keyed by channel id: 0 and up are colour, -1 alpha, -2 the user
        /// mask, -3 the second mask rectangle.
        /// </summary>
        public readonly Dictionary<short, byte[]> Planes = new();
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        /// <summary>
        /// Returns the first block with the key, or null.
        /// </summary>
        public PsdBlock? Block(string key) => Blocks.FirstOrDefault(b => b.Key == key);
    }

    /// <summary>
    /// Mask rectangle and default value; the R-prefixed fields come from the second rectangle, read
    /// only when the mask data is at least 36 bytes, which HasReal records.
    /// </summary>
    private sealed class MaskInfo
    {
        public int T, L, B, R;
        public byte Def = 255, Flags;
        public int RT, RL, RB, RR; public byte RDef = 255, RFlags;
        public bool HasReal;
    }

    /// <summary>
    /// Reads all records first, then the channel data for each record in the same order, because
    /// the file stores the image data after the full record list.
    /// </summary>
    private static List<Rec> ReadLayerInfo(BeReader r, long end, bool psb, int depth, out bool mergedAlpha, List<string> warnings)
    {
        var count = r.I16();
        // A negative count is the flag for merged transparency; the magnitude is the real layer
        // count.
        mergedAlpha = count < 0;
        count = Math.Abs(count);
        var raw = new List<Rec>(count);
        for (var n = 0; n < count; n++) raw.Add(ReadRecord(r, psb));

        foreach (var rec in raw)
        {
            foreach (var (id, len) in rec.Ch)
            {
                // A channel shorter than 2 bytes cannot hold its compression field, so its bytes
                // are skipped without decoding.
                if (len < 2) { r.Skip(len); continue; }
                var start = r.Pos;
                var comp = r.U16();
                // Dimensions are computed in long so extreme bounds cannot overflow before the
                // size check.
                long w = (long)rec.Right - rec.Left, h = (long)rec.Bottom - rec.Top;
                // Mask channels use their own rectangles rather than the layer bounds.
                if (id == -2 && rec.Mask != null) { w = (long)rec.Mask.R - rec.Mask.L; h = (long)rec.Mask.B - rec.Mask.T; }
                if (id == -3 && rec.Mask != null) { w = (long)rec.Mask.RR - rec.Mask.RL; h = (long)rec.Mask.RB - rec.Mask.RT; }
                try
                {
                    if (w > 0 && h > 0)
                    {
                        // The limit is tested by division so w * h is never formed; with h = 20000
                        // any w above 20000 is rejected.
                        if (w > MaxPixels / h) throw new InvalidDataException($"Channel is too large ({w} × {h}).");
                        var raw8 = Codec.Decode(r, comp, len - 2, (int)w, (int)h, depth, psb);
                        // The last argument is true only for colour channels (id 0 and up); alpha
                        // and masks pass false.
                        rec.Planes[id] = Codec.To8(raw8, (int)w, (int)h, depth, id >= 0);
                    }
                }
                catch (Exception ex) { warnings.Add($"Layer “{rec.Name}” channel {id}: {ex.Message}"); }
                // The cursor always resumes at the declared end of this channel, so a failed or
                // short decode does not shift the next channel.
                r.Pos = start + len;
            }
        }
        return raw;
    }

    private static Rec ReadRecord(BeReader r, bool psb)
    {
        // The record starts with its bounds, stored as top, left, bottom, right.
        var rec = new Rec { Top = r.I32(), Left = r.I32(), Bottom = r.I32(), Right = r.I32() };
        var nch = r.U16();
        // One id and length entry per channel; the length width follows psb.
        for (var c = 0; c < nch; c++) rec.Ch.Add((r.I16(), r.Len(psb)));
        if (r.Sig() != "8BIM") throw new InvalidDataException("Bad layer record signature.");
        rec.Blend = r.Sig();
        rec.Opacity = r.U8();
        rec.Clipping = r.U8();
        rec.Flags = r.U8();
        // Filler byte after the flags.
        r.U8();
        // The extra-data length bounds the mask, blending ranges, name and tagged blocks of this
        // record.
        var extraLen = (long)r.U32();
        var extraEnd = r.Pos + extraLen;

        var maskLen = r.U32();
        if (maskLen > 0)
        {
            var maskStart = r.Pos;
            var m = new MaskInfo { T = r.I32(), L = r.I32(), B = r.I32(), R = r.I32(), Def = r.U8(), Flags = r.U8() };
            // Only masks with at least 36 bytes carry the second set of flags, default and
            // rectangle, read in that order.
            if (maskLen >= 36)
            {
                m.RFlags = r.U8(); m.RDef = r.U8();
                m.RT = r.I32(); m.RL = r.I32(); m.RB = r.I32(); m.RR = r.I32();
                m.HasReal = true;
            }
            rec.Mask = m;
            // The cursor jumps to the declared mask end, skipping padding or fields not read; a
            // 20-byte mask reads 18 bytes and skips 2.
            r.Pos = maskStart + maskLen;
        }
        var rangesLen = r.U32();
        // Blending ranges are not kept.
        r.Skip(rangesLen);
        // The layer name is a Pascal string padded to a multiple of 4 bytes.
        rec.Name = r.Pascal(4);
        if (r.Pos < extraEnd) rec.Blocks.AddRange(ReadBlocks(r, extraEnd, psb));
        // The cursor jumps to extraEnd whatever ReadBlocks consumed, keeping the next record
        // aligned.
        r.Pos = extraEnd;
        return rec;
    }

    /// <summary>
    /// Parses additional-information blocks up to <paramref name="end"/>. When a block signature is not found,
    /// up to three bytes of padding are skipped to find it; otherwise, or on a bad length, parsing stops.
    /// </summary>
    private static List<PsdBlock> ReadBlocks(BeReader r, long end, bool psb)
    {
        var blocks = new List<PsdBlock>();
        // 12 bytes cover the signature, key and a 4-byte length.
        while (r.Pos + 12 <= end)
        {
            var sig = r.PeekSig();
            if (sig != "8BIM" && sig != "8B64")
            {
                var resynced = false;
                // Each probe moves forward 1 to 3 bytes and restores the position if no signature
                // is found there.
                for (var skip = 1; skip <= 3 && r.Pos + skip + 4 <= end; skip++)
                {
                    var probe = r.Pos;
                    r.Pos = probe + skip;
                    var s = r.PeekSig();
                    if (s == "8BIM" || s == "8B64") { resynced = true; break; }
                    r.Pos = probe;
                }
                if (!resynced) break;
            }
            r.Sig();
            var key = r.Sig();
            // In PSB files, keys listed in BigKeys carry 8-byte lengths.
            var len = (long)(psb && PsdFormat.BigKeys.Contains(key) ? r.U64() : r.U32());
            // A U64 too large for long turns negative, and a block running past end also stops
            // parsing instead of throwing.
            if (len < 0 || r.Pos + len > end) break;
            blocks.Add(new PsdBlock(key, r.Bytes(len)));
        }
        return blocks;
    }

    // ------------------------------------------------------------------ composite

    private static uint[] ReadComposite(BeReader r, int w, int h, int depth, int mode, int channels, bool psb, byte[] palette, bool useAlpha)
    {
        // Compression 0 is raw and 1 is PackBits RLE; any other value goes to Codec.Decode.
        var compression = r.U16();
        // Bytes per channel sample; 1-bit data gives Math.Max(1, 0) = 1, but rows are then packed
        // bits, so a width of 10 gives a rowBytes of 2.
        var bpc = Math.Max(1, depth / 8);
        var rowBytes = depth == 1 ? (w + 7) / 8 : w * bpc;
        var chPlanes = new byte[channels][];
        if (compression == 1)
        {
            // The RLE byte counts for every row of every channel come first, channel-major, with 2
            // bytes each in PSD and 4 in PSB.
            var sizes = new int[channels * h];
            for (var i = 0; i < sizes.Length; i++) sizes[i] = (int)(psb ? r.U32() : r.U16());
            for (var ch = 0; ch < channels; ch++)
            {
                // The plane size is computed in long so rowBytes × h cannot overflow int.
                var plane = new byte[rowBytes * (long)h];
                for (var row = 0; row < h; row++)
                    Codec.UnpackBits(r.Span(sizes[ch * h + row]), plane.AsSpan(row * rowBytes, rowBytes));
                chPlanes[ch] = plane;
            }
        }
        else if (compression == 0)
        {
            for (var ch = 0; ch < channels; ch++) chPlanes[ch] = r.Bytes(rowBytes * (long)h);
        }
        else
        {
            // Other compressions are decoded as one image h × channels rows high and then split
            // into per-channel planes.
            var all = Codec.Decode(r, compression, r.Length - r.Pos, w, h * channels, depth, psb);
            for (var ch = 0; ch < channels; ch++)
            {
                chPlanes[ch] = new byte[rowBytes * (long)h];
                Array.Copy(all, (long)ch * rowBytes * h, chPlanes[ch], 0, chPlanes[ch].Length);
            }
        }

        // Every channel is reduced to 8 bits; only indices below the mode's colour count are
        // flagged as colour.
        var ch8 = chPlanes.Select((p, i) => Codec.To8(p, w, h, depth, IsColorChannel(mode, i))).ToArray();
        var colorCount = ColorChannelCount(mode);
        // Alpha is the first channel after the colour channels: with 4 channels in mode 3 it is
        // ch8[3]; otherwise pixels are opaque.
        byte[]? alpha = useAlpha && channels > colorCount ? ch8[colorCount] : null;
        var px = new uint[w * h];
        // Rows are filled in parallel; each iteration writes only its own row of px.
        Parallel.For(0, h, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var i = y * w + x;
                var rgb = ToRgb(mode, ch8, i, palette);
                // Colour occupies the low 24 bits and alpha the top byte.
                px[i] = (rgb & 0xFFFFFF) | ((uint)(alpha?[i] ?? 255) << 24);
            }
        });
        return px;
    }

    /// <summary>
    /// Modes 3 and 9 have three colour channels, mode 4 has four, and every other mode has one.
    /// </summary>
    private static int ColorChannelCount(int mode) => mode switch { 3 => 3, 4 => 4, 9 => 3, _ => 1 };
    private static bool IsColorChannel(int mode, int index) => index < ColorChannelCount(mode);

    private static uint ToRgb(int mode, byte[][] ch, int i, byte[]? palette)
    {
        // A missing or null plane reads as 0, so layers with only some colour planes still
        // convert.
        byte C(int k) => k < ch.Length && ch[k] != null ? ch[k][i] : (byte)0;
        return mode switch
        {
            3 => Px.Pack(255, C(0), C(1), C(2)),
            4 => Px.Pack(255, C(0) * C(3) / 255, C(1) * C(3) / 255, C(2) * C(3) / 255),
            9 => LabToRgb(C(0), C(1), C(2)),
            2 => Indexed(C(0), palette),
            _ => Px.Pack(255, C(0), C(0), C(0)),
        };
    }

    /// <summary>
    /// Reads the 768-byte palette as three 256-entry tables: index 5 takes bytes 5, 261 and 517;
    /// without a palette the index becomes a grey level.
    /// </summary>
    private static uint Indexed(int idx, byte[]? palette)
    {
        if (palette != null && palette.Length >= 768)
            return Px.Pack(255, palette[idx], palette[256 + idx], palette[512 + idx]);
        return Px.Pack(255, idx, idx, idx);
    }

    /// <summary>
    /// Converts 8-bit Lab (L scaled from 0–255 to 0–100, a and b offset by 128) to XYZ with a D65
    /// white point, then to gamma-encoded sRGB; L8 = 255 with a8 = b8 = 128 gives fy = 1 and R ≈
    /// 1.0, so about 255 per channel.
    /// </summary>
    private static uint LabToRgb(byte L8, byte a8, byte b8)
    {
        // Inverse of the Lab companding curve, with a linear segment below 6/29.
        static double F(double t) => t > 6.0 / 29 ? t * t * t : 3 * (6.0 / 29) * (6.0 / 29) * (t - 4.0 / 29);
        static int G(double v)
        {
            // sRGB transfer curve; Math.Max keeps Pow away from negative inputs, and Clamp bounds
            // out-of-gamut results.
            v = v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(Math.Max(0, v), 1 / 2.4) - 0.055;
            return Px.Clamp(v * 255);
        }
        var l = L8 * 100.0 / 255; var a = a8 - 128.0; var b = b8 - 128.0;
        var fy = (l + 16) / 116; var fx = fy + a / 500; var fz = fy - b / 200;
        var X = 0.95047 * F(fx); var Y = F(fy); var Z = 1.08883 * F(fz);
        var R = 3.2406 * X - 1.5372 * Y - 0.4986 * Z;
        var G2 = -0.9689 * X + 1.8758 * Y + 0.0415 * Z;
        var B = 0.0557 * X - 0.2040 * Y + 1.0570 * Z;
        return Px.Pack(255, G(R), G(G2), G(B));
    }

    // ------------------------------------------------------------------ documents

    private static Document BuildDocument(List<Rec> records, int w, int h, int depth, int mode,
        uint[]? composite, string title, PsdDocData docData, List<string> warnings)
    {
        // Records are processed in file order with a stack of frames: a divider record opens a
        // frame, and the matching folder record closes it into a group on the parent frame.
        var doc = new Document(w, h, title, "Open") { PsdData = docData };
        var frames = new Stack<Frame>();
        var root = new Frame();
        frames.Push(root);

        foreach (var rec in records)
        {
            // Either section key may carry the section type; without one, sectionType stays 0 and
            // the record is a normal layer.
            var section = rec.Block("lsct") ?? rec.Block("lsdk");
            var sectionType = 0;
            string? openBlend = null;
            if (section != null && section.Data.Length >= 4)
            {
                var sr = new BeReader(section.Data);
                sectionType = (int)sr.U32();
                // Section data of 12 bytes or more carries a signature and a blend key, which
                // overrides the record's blend for the group.
                if (section.Data.Length >= 12) { sr.Sig(); openBlend = sr.Sig(); }
            }

            if (sectionType == 3) { frames.Push(new Frame()); continue; }          // section divider opens a frame
            if (sectionType is 1 or 2)                                             // folder record closes the frame
            {
                // A folder record without an open frame is reported and ignored, so the root frame
                // is never popped.
                if (frames.Count == 1) { warnings.Add("Group “" + rec.Name + "” has no start marker"); continue; }
                var folder = frames.Pop();
                var parent = frames.Peek();
                var display = UnicodeName(rec);
                var unique = display;
                // Names clash with existing group paths or with layers already assigned to that
                // path: a second "Shapes" becomes "Shapes (2)", then "Shapes (3)".
                for (var k = 2; parent.Groups.ContainsKey(unique) || parent.Layers.Any(l => l.Group == unique || l.Group.StartsWith(unique + "/")); k++)
                    unique = $"{display} ({k})";
                // Visibility is bit 0x02 of the flags being clear; the last argument marks section
                // type 1 as opposed to 2.
                var gInfo = new GroupInfo(display, (rec.Flags & 0x02) == 0, rec.Opacity / 255.0,
                    openBlend ?? rec.Blend, sectionType == 1)
                {
                    Blocks = rec.Blocks.Where(b => !PsdFormat.Regenerated.Contains(b.Key)).ToList(),
                };
                // Groups are keyed by slash-separated paths, so nested groups and layers of the
                // closed frame are re-prefixed with the unique name.
                parent.Groups[unique] = gInfo;
                foreach (var (path, g) in folder.Groups) parent.Groups[unique + "/" + path] = g;
                foreach (var l in folder.Layers) { l.Group = string.IsNullOrEmpty(l.Group) ? unique : unique + "/" + l.Group; parent.Layers.Add(l); }
                continue;
            }

            try
            {
                // A layer that fails to build is skipped with a warning and does not stop the
                // document.
                frames.Peek().Layers.Add(BuildLayer(rec, w, h, mode, warnings));
            }
            catch (Exception ex) { warnings.Add("Layer “" + rec.Name + "” skipped: " + ex.Message); }
        }

        // Contents of unterminated groups are moved to the parent without creating a group for
        // them.
        while (frames.Count > 1) // unterminated group at end of stack
        {
            var f = frames.Pop();
            frames.Peek().Layers.AddRange(f.Layers);
            foreach (var (path, g) in f.Groups) frames.Peek().Groups[path] = g;
        }

        var ordered = root.Layers; // top-first at this point
        // A file with no usable layers gets one Background layer from the composite, or a fully
        // transparent one when the composite is null.
        if (ordered.Count == 0)
        {
            var bg = composite ?? new uint[w * h];
            ordered.Add(new Layer("Background", w, h, bg));
        }
        // The frame list is added to doc.Layers in reverse order.
        for (var i = ordered.Count - 1; i >= 0; i--) doc.Layers.Add(ordered[i]);
        doc.Groups = root.Groups;
        // Prefers the first visible non-adjustment layer, then any non-adjustment layer;
        // doc.Layers is never empty here because of the Background fallback.
        doc.ActiveLayer = doc.Layers.FirstOrDefault(l => !l.IsAdjustmentLike && l.Visible) ?? doc.Layers.FirstOrDefault(l => !l.IsAdjustmentLike) ?? doc.Layers[0];

        // Baseline hashes so the exporter can tell re-encoded pixels from untouched ones.
        foreach (var l in doc.Layers)
            if (l.Psd != null) l.Psd.SourceHash = PsdLayerData.Hash(l.Pixels, l.Mask);
        return doc;
    }

    private sealed class Frame
    {
        /// <summary>
        /// Layers collected while this frame is open; their Group path is relative to the frame.
        /// </summary>
        public readonly List<Layer> Layers = new();
        /// <summary>
        /// Groups closed inside this frame, keyed by paths relative to it.
        /// </summary>
        public readonly Dictionary<string, GroupInfo> Groups = new();
    }

    /// <summary>
    /// Prefers the Unicode name block; if parsing it throws, it falls back to the record's Pascal
    /// name.
    /// </summary>
    private static string UnicodeName(Rec rec)
    {
        var luni = rec.Block("luni");
        if (luni != null)
            try { return new BeReader(luni.Data).Unicode(); } catch { }
        return rec.Name;
    }

    private static Layer BuildLayer(Rec rec, int w, int h, int mode, List<string> warnings)
    {
        var name = UnicodeName(rec);
        // Layer pixels are canvas-sized, while planes cover only the layer rectangle, so each
        // pixel is copied into its canvas position.
        var px = new uint[w * h];

        var colorCount = ColorChannelCount(mode);
        // A layer with no colour planes, such as a fill layer, keeps a transparent canvas.
        var hasColor = Enumerable.Range(0, colorCount).Any(c => rec.Planes.ContainsKey((short)c));
        if (hasColor)
        {
            // Planes that are absent stay null and read as 0 in ToRgb.
            var ch = new byte[Math.Max(colorCount, 4)][];
            for (var c = 0; c < colorCount; c++) rec.Planes.TryGetValue((short)c, out ch[c]);
            rec.Planes.TryGetValue(-1, out var alpha);
            var rw = rec.Width;
            // The loops are clipped to the canvas; with Left = -10, canvas x = 0 reads plane
            // column 10.
            var y0 = Math.Max(0, rec.Top); var y1 = Math.Min(h, rec.Bottom);
            var x0 = Math.Max(0, rec.Left); var x1 = Math.Min(w, rec.Right);
            // Math.Max keeps the range empty when the layer lies entirely off the canvas.
            Parallel.For(y0, Math.Max(y0, y1), y =>
            {
                for (var x = x0; x < x1; x++)
                {
                    var i = (y - rec.Top) * rw + (x - rec.Left);
                    var c = ToRgb(mode, ch, i, null);
                    // The plane index uses layer-relative coordinates and the pixel index uses
                    // canvas coordinates.
                    px[y * w + x] = (c & 0xFFFFFF) | ((uint)(alpha?[i] ?? 255) << 24);
                }
            });
            if (rec.Left < 0 || rec.Top < 0 || rec.Right > w || rec.Bottom > h)
                warnings.Add("Layer “" + name + "” extends past the canvas — off-canvas pixels were cropped");
        }

        var layer = new Layer(name, w, h, px)
        {
            Visible = (rec.Flags & 0x02) == 0,
            Opacity = rec.Opacity / 255.0,
            Clipped = rec.Clipping != 0,
        };
        // exact is false when the blend key has no direct equivalent, which triggers the
        // approximation warning.
        var blend = PsdFormat.FromKey(rec.Blend, out var exact);
        layer.Blend = blend;
        if (!exact)
            warnings.Add($"Layer “{name}”: blend mode '{rec.Blend.Trim()}' approximated as {BlendModeInfo.Name(blend)}");

        var meta = new PsdLayerData { BlendKey = rec.Blend, BlendAtImport = blend, RecordFlags = rec.Flags };
        // Blocks kept in meta are preserved for export; only the section keys are dropped.
        foreach (var b in rec.Blocks)
        {
            switch (b.Key)
            {
                case "luni": meta.Blocks.Add(b); break;
                case "iOpa":
                    // The first byte of the fill-opacity block is scaled to 0–1.
                    if (b.Data.Length >= 1) layer.Fill = b.Data[0] / 255.0;
                    meta.Blocks.Add(b);
                    break;
                case "lspf":
                    if (b.Data.Length < 4) break;
                    // The top bit of the protection flags marks the layer as locked.
                    if ((BinaryPrimitives.ReadUInt32BigEndian(b.Data) & 0x80000000u) != 0) layer.Locked = true;
                    meta.Blocks.Add(b);
                    break;
                case "lsct" or "lsdk": break; // group bookkeeping
                default: meta.Blocks.Add(b); break;
            }
        }

        if (rec.Mask != null)
        {
            var m = rec.Mask;
            // The second mask rectangle is used only when its plane was decoded and the record
            // carries that rectangle; otherwise the user mask is used.
            var useReal = rec.Planes.ContainsKey(-3) && m.HasReal;
            var maskPlaneId = useReal ? (short)-3 : (short)-2;
            var mT = useReal ? m.RT : m.T; var mL = useReal ? m.RL : m.L;
            var mB = useReal ? m.RB : m.B; var mR = useReal ? m.RR : m.R;
            var def = useReal ? m.RDef : m.Def;
            var userFlags = useReal ? m.RFlags : m.Flags;
            rec.Planes.TryGetValue(maskPlaneId, out var mp);
            // Areas outside the mask rectangle take the default value.
            var mpx = Layer.NewMask(w, h, def);
            if (mp != null)
            {
                // Plane rows are mw wide; only the part that falls on the canvas is copied.
                var mw = mR - mL;
                for (var y = Math.Max(0, mT); y < Math.Min(h, mB); y++)
                    for (var x = Math.Max(0, mL); x < Math.Min(w, mR); x++)
                        mpx[y * w + x] = Masks.Gray(mp[(y - mT) * mw + (x - mL)]);
            }
            layer.SetMask(mpx);
            // Bit 0x02 of the chosen mask flags marks the mask as disabled.
            layer.MaskEnabled = (userFlags & 0x02) == 0;
        }

        var blocks = rec.Blocks;
        // Only the first supported adjustment block is decoded; unsupported known kinds are
        // labelled as preserved instead.
        var adj = blocks.FirstOrDefault(b => PsdAdjust.Supported.Contains(b.Key));
        var unrendered = blocks.FirstOrDefault(b => PsdAdjust.Unrendered.ContainsKey(b.Key));
        if (adj != null)
        {
            try
            {
                // The full block list is passed as well, so decoding can consult other blocks of
                // the layer.
                var spec = PsdAdjust.Decode(adj.Key, adj.Data, blocks);
                if (spec != null) { layer.Adjustment = spec; meta.ImportedAdjustment = spec; }
            }
            catch (Exception ex)
            {
                // A failed decode leaves layer.Adjustment unset, so the layer renders as plain
                // pixels while its block is still exported.
                warnings.Add($"Adjustment “{name}” could not be decoded ({ex.Message}); kept for export but not rendered");
                meta.UnrenderedAdjustment = true; meta.KindLabel = "Adjustment (preserved)";
            }
        }
        else if (unrendered != null)
        {
            meta.UnrenderedAdjustment = true;
            meta.KindLabel = PsdAdjust.Unrendered[unrendered.Key] + " (preserved, not rendered)";
            warnings.Add($"“{name}”: {PsdAdjust.Unrendered[unrendered.Key]} adjustments are preserved for Photoshop but not rendered");
        }

        var text = blocks.FirstOrDefault(b => b.Key == "TySh");
        if (text != null)
        {
            // The layer origin is passed so text can be placed in canvas coordinates; a parse
            // failure leaves the raster pixels in place.
            try { var t = PsdText.Parse(text.Data, rec.Left, rec.Top); layer.Text = t; meta.ImportedText = t; }
            catch (Exception ex) { warnings.Add("Text “" + name + "”: " + ex.Message); meta.KindLabel = "Text (raster)"; }
        }
        // The checks run in priority order and overwrite any earlier label, including the
        // text-failure label; a vector mask counts as a shape only together with a fill or stroke
        // block.
        if (blocks.Any(b => b.Key is "SoLd" or "PlLd" or "SoLE")) meta.KindLabel = "Smart Object";
        else if (blocks.Any(b => b.Key is "vmsk" or "vsms") && blocks.Any(b => b.Key is "SoCo" or "GdFl" or "PtFl" or "vscg")) meta.KindLabel = "Shape";
        else if (blocks.Any(b => b.Key == "SoCo"))
        {
            meta.KindLabel = "Color Fill";
            // The colour is painted only when there are no raster colour planes, so existing
            // pixels are never replaced.
            if (!hasColor) RenderSolidFill(blocks.First(b => b.Key == "SoCo"), px);
        }
        else if (blocks.Any(b => b.Key == "GdFl")) meta.KindLabel = "Gradient Fill";
        else if (blocks.Any(b => b.Key == "PtFl")) meta.KindLabel = "Pattern Fill";

        if (meta.HasEffects) warnings.Add("“" + name + "”: layer effects are preserved for Photoshop but not rendered");
        layer.Psd = meta;
        return layer;
    }

    /// <summary>Paints a solid-colour fill layer from its colour descriptor when the layer has no raster data.</summary>
    private static void RenderSolidFill(PsdBlock soco, uint[] px)
    {
        try
        {
            var r = new BeReader(soco.Data);
            r.U32();
            var d = Descriptor.Read(r);
            var c = d.Obj("Clr ");
            if (c == null) return;
            var fill = Px.Pack(255, Px.Clamp(c.Num("Rd  ", 0)), Px.Clamp(c.Num("Grn ", 0)), Px.Clamp(c.Num("Bl  ", 0)));
            // The whole canvas is filled opaque; the layer mask set afterwards limits where the
            // fill shows.
            Array.Fill(px, fill);
        }
        catch { }
    }
}
