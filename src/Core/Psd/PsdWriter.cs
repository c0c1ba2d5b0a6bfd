/*
 * Builds a whole layered PSD in memory, then writes it to disk. Write first bakes enabled layer
 * styles into a cloned document and calls itself on the copy. It then writes the header, the image
 * resources, the layer records from BuildRecords with their channel data, the kept global blocks
 * and the flattened composite. LayerRecord decides, block by block, whether to copy imported bytes
 * unchanged, rebuild a block from the model or drop it, using hashes and object references taken
 * at import. The BeWriter length sections opened with BeginLen are closed with EndLen in nested
 * order.
 */
namespace IxtaTor.Core.Psd;

using System.IO;
using System.Threading.Tasks;
using System.Windows;

/// <summary>Document → spec-valid PSD with lossless survival of everything it loaded.</summary>
public static class PsdWriter
{
    public static void Save(Document doc, string path)
    {
        // The document is fully encoded before any file is touched, so an exception while encoding
        // leaves the file at path as it was.
        byte[] bytes = Write(doc);
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // Replaces the target in one move after the temporary file is completely written.
        File.Move(tmp, path, true);
    }

    /// <summary>One layer record as it is written: bounds, channel data, blend settings,
    /// mask data, name and additional blocks.</summary>
    private sealed class OutRec
    {
        /// <summary>
        /// Channel ids follow the format: -1 transparency, 0 to 2 red, green and blue, -2 layer
        /// mask.
        /// </summary>
        public int Top, Left, Bottom, Right; public readonly List<(short id, byte[] data)> Channels = new();
        /// <summary>
        /// Flag 8 says bit 4 carries meaning, 2 hides the layer and 16 marks pixel data as
        /// irrelevant; group dividers use 16.
        /// </summary>
        public string Blend = "norm"; public byte Opacity = 255, Clipping, Flags = 8;
        public byte[] MaskData = Array.Empty<byte>();
        public string Name = "";
        public readonly List<PsdBlock> Blocks = new();
    }

    public static byte[] Write(Document doc)
    {
        // enabled layer styles are baked into the pixels of a working copy, which is written instead
        if (doc.Layers.Any(l => l.Style is { Enabled: true }))
        {
            // The copy gets its own group dictionary but shares the imported PsdData.
            var main = new Document(doc.Width, doc.Height, doc.Title, "New Document")
            {
                Groups = new Dictionary<string, GroupInfo>(doc.Groups), PsdData = doc.PsdData,
            };
            foreach (Layer l in doc.Layers)
            {
                Layer c = l.CloneDeep();
                if (l.Style is { Enabled: true })
                {
                    c.SetPixels(l.Style.Render(l.Pixels, l.MaskEnabled ? l.Mask : null,
                        doc.Width, doc.Height, l.Fill), doc.Width, doc.Height);
                    // Mask, fill, style and text are already in the rendered pixels. Clearing Psd
                    // makes LayerRecord rebuild this layer's blocks instead of copying imported
                    // ones.
                    c.SetMask(null); c.Fill = 1; c.Style = null; c.Text = null; c.Psd = null;
                }
                main.Layers.Add(c);
            }
            // Only styles that were enabled were removed, so the recursive call skips this branch.
            main.RenderAll();
            return Write(main);
        }
        int w = doc.Width, h = doc.Height;
        // 30,000 pixels per side is the limit for the PSD format, as opposed to large-document
        // PSB.
        if (w > 30000 || h > 30000) throw new InvalidOperationException("PSD files are limited to 30,000 × 30,000 pixels.");
        uint[] flat = doc.Flat;

        // a composite with any transparency gets an extra alpha channel
        bool alpha = false;
        // Pixels are ARGB with alpha in the top byte, so one pixel below 255 is enough to add the
        // alpha channel.
        for (int i = 0; i < flat.Length; i++) if (flat[i] >> 24 != 255) { alpha = true; break; }

        // Build output layer records with group markers.
        List<OutRec> recs = BuildRecords(doc);

        // Initial capacity is four bytes per pixel plus 1 MiB, counted in long and clamped to the
        // largest byte array, as a document within 30,000 per side can pass the int range.
        BeWriter bw = new((int)Math.Min(Array.MaxLength, (long)w * h * 4 + (1 << 20)));
        // Header: signature, version 1, six reserved bytes, 3 or 4 channels, then height, width, 8
        // bits per channel and colour mode 3 (RGB).
        bw.Sig("8BPS"); bw.U16(1); bw.Zeros(6); bw.U16(alpha ? 4 : 3);
        bw.U32((uint)h); bw.U32((uint)w); bw.U16(8); bw.U16(3);

        bw.U32(0); // colour mode data
        long imgLen = bw.BeginLen();
        // Imported resources keep their order. A resolution resource (id 1005) is put first only
        // when none was imported.
        List<(ushort id, byte[] data)> imgRes = doc.PsdData?.Resources.ToList() ?? new();
        if (!imgRes.Any(r => r.id == 1005)) imgRes.Insert(0, ((ushort)1005, ResolutionInfo(72)));
        foreach ((ushort id, byte[] data) in imgRes)
        {
            // The U16(0) is an empty name: a zero length byte plus its pad byte.
            bw.Sig("8BIM"); bw.U16(id); bw.U16(0); bw.U32((uint)data.Length); bw.Bytes(data);
            // Resource data is padded to an even length.
            if (data.Length % 2 == 1) bw.U8(0);
        }
        bw.EndLen(imgLen, 1);

        // layer and mask info
        long lmLen = bw.BeginLen();
        long liLen = bw.BeginLen();
        bw.I16(alpha ? -recs.Count : recs.Count); // negative = first alpha is transparency
        // All records come first and all channel data follows in the same order. The lengths
        // written in each record must match the bytes written here.
        foreach (OutRec r in recs) WriteRecord(bw, r);
        foreach (OutRec r in recs) foreach ((short _, byte[] data) in r.Channels) bw.Bytes(data);
        bw.EndLen(liLen, 4);

        bw.U32(0); // global layer mask info
        // Imported global blocks are passed on except those listed in DroppedGlobals.
        if (doc.PsdData is not null)
            foreach (PsdBlock b in doc.PsdData.GlobalBlocks)
                if (!PsdFormat.DroppedGlobals.Contains(b.Key)) WriteBlock(bw, b, 4);
        bw.EndLen(lmLen, 1);

        // composite image data
        WriteComposite(bw, flat, w, h, alpha);
        return bw.ToArray();
    }

    private static byte[] ResolutionInfo(int dpi)
    {
        BeWriter bw = new(16);
        // Values are 16.16 fixed point, so 72 dpi is 72 << 16 = 4718592. Each resolution is
        // followed by two unit words of 1.
        bw.U32((uint)(dpi << 16)); bw.U16(1); bw.U16(1); bw.U32((uint)(dpi << 16)); bw.U16(1); bw.U16(1);
        return bw.ToArray();
    }

    private static List<OutRec> BuildRecords(Document doc)
    {
        List<OutRec> recs = new();
        // Walk the layers in reverse, closing and opening groups where the group path changes.
        List<string> open = new();
        // Output is in file order: a group starts with a divider record and ends with its folder
        // record after its contents. For layers "G/H", "G" and "" in walk order, the output is
        // divider G, divider H, layer 1, folder "G/H", layer 2, folder "G", layer 3.
        foreach (Layer l in doc.Layers.AsEnumerable().Reverse().ToList())
        {
            // Group paths are separated by '/'; a null or empty path means top level.
            string[] parts = string.IsNullOrEmpty(l.Group) ? Array.Empty<string>() : l.Group!.Split('/');
            int common = 0;
            while (common < open.Count && common < parts.Length && open[common] == parts[common]) common++;
            while (open.Count > common)
            { recs.Add(GroupRecord(doc, string.Join("/", open))); open.RemoveAt(open.Count - 1); }
            while (open.Count < parts.Length) { open.Add(parts[open.Count]); recs.Add(DividerRecord()); }
            recs.Add(LayerRecord(doc, l));
        }
        // Any groups still open are closed innermost first.
        while (open.Count > 0) { recs.Add(GroupRecord(doc, string.Join("/", open))); open.RemoveAt(open.Count - 1); }
        return recs;
    }

    private static OutRec DividerRecord()
    {
        // lsct type 3 marks the bounding divider of a section.
        OutRec r = new() { Name = "</Layer group>", Flags = 8 | 16 };
        EmptyChannels(r);
        BeWriter s = new(16); s.U32(3);
        r.Blocks.Add(new PsdBlock("lsct", s.ToArray()));
        r.Blocks.Add(new PsdBlock("luni", Uni("</Layer group>")));
        return r;
    }

    private static OutRec GroupRecord(Document doc, string path)
    {
        // Without GroupInfo the last path segment is the name, and the group is opaque, visible,
        // open and uses the "pass" blend.
        doc.Groups.TryGetValue(path, out GroupInfo? g);
        string name = g?.Name ?? path.Split('/')[^1];
        OutRec r = new() { Name = name, Opacity = (byte)(Math.Round((g?.Opacity ?? 1) * 255)),
            Flags = (byte)(8 | (g?.Visible ?? true ? 0 : 2)), Blend = g?.BlendKey ?? "pass" };
        EmptyChannels(r);
        // lsct type 1 means an open folder and 2 a closed one. It is followed by a signature and a
        // four-character blend key.
        BeWriter s = new(16); s.U32((uint)(g?.Open ?? true ? 1 : 2)); s.Sig("8BIM");
        s.Sig(r.Blend.Length == 4 ? r.Blend : "pass");
        r.Blocks.Add(new PsdBlock("lsct", s.ToArray()));
        r.Blocks.Add(new PsdBlock("luni", Uni(name)));
        // Imported group blocks are kept except the keys rebuilt above.
        if (g is not null) r.Blocks.AddRange(g.Blocks.Where(b => !PsdFormat.Regenerated.Contains(b.Key)));
        return r;
    }

    /// <summary>
    /// Two zero bytes per channel mean raw compression with no data, which matches the empty
    /// bounds.
    /// </summary>
    private static void EmptyChannels(OutRec r) { foreach (short id in new short[] { -1, 0, 1, 2 }) r.Channels.Add((id, new byte[2])); }

    private static byte[] Uni(string s) { BeWriter b = new(s.Length * 2 + 8); b.UnicodeName(s); return b.ToArray(); }

    private static OutRec LayerRecord(Document doc, Layer l)
    {
        byte[] Lspf(byte[]? orig) // keep foreign bits (transparency protect, position lock), set our lock bit
        {
            // Reads the first four bytes big-endian and sets or clears only the top bit. For
            // example, 00 00 00 01 on a locked layer becomes 80 00 00 01.
            uint existing = orig is { Length: >= 4 } ? (uint)((orig[0] << 24) | (orig[1] << 16) | (orig[2] << 8) | orig[3]) : 0;
            existing = l.Locked ? existing | 0x80000000u : existing & 0x7FFFFFFFu;
            return new byte[] { (byte)(existing >> 24), (byte)(existing >> 16), (byte)(existing >> 8), (byte)existing };
        }
        int w = doc.Width, h = doc.Height;
        OutRec r = new() { Name = l.Name ?? "", Opacity = (byte)(Math.Round(l.Opacity * 255)),
            Clipping = (byte)(l.Clipped ? 1 : 0), Flags = (byte)(8 | (l.Visible ? 0 : 2)) };
        PsdLayerData? p = l.Psd;
        // The imported blend key is kept only while the blend is unchanged since import, so keys
        // ToKey would not produce survive.
        r.Blend = p?.BlendKey is not null && p.BlendAtImport == l.Blend ? p.BlendKey : PsdFormat.ToKey(l.Blend);
        // The pixels count as unchanged when the current pixels and mask hash to the value stored
        // at import.
        bool pixKept = p is not null && p.SourceHash == PsdLayerData.Hash(l.Pixels, l.Mask);
        // Reference equality: any replacement of the text or adjustment object counts as an edit.
        bool textKept = p?.ImportedText is not null && ReferenceEquals(p.ImportedText, l.Text);
        bool adjKept = p?.ImportedAdjustment is not null && ReferenceEquals(p.ImportedAdjustment, l.Adjustment);
        // 0b11001 keeps imported bits 0, 3 and 4; 0b01001 drops bit 4 once the pixels have
        // changed. Visibility is always taken from the model.
        if (p is not null) r.Flags = (byte)((p.RecordFlags & (pixKept ? 0b11001 : 0b01001)) | 8 | (l.Visible ? 0 : 2));

        // Adjustment layers, including kinds that were never rendered, carry no pixel data.
        if (l.IsAdjustment || (p?.UnrenderedAdjustment ?? false))
        {
            EmptyChannels(r);
        }
        else
        {
            // Channels are cropped to the opaque bounds; Bottom and Right are exclusive.
            Int32Rect b = Transforms.OpaqueBounds(l.Pixels, w, h);
            if (RectUtil.IsEmptyRect(b)) EmptyChannels(r);
            else
            {
                r.Top = b.Y; r.Left = b.X; r.Bottom = b.Y + b.Height; r.Right = b.X + b.Width;
                byte[][] planes = { new byte[b.Width * b.Height], new byte[b.Width * b.Height],
                                    new byte[b.Width * b.Height], new byte[b.Width * b.Height] };
                uint[] px = l.Pixels;
                for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++)
                {
                    // Alpha goes to channel -1, then red, green and blue come from bits 16, 8 and
                    // 0.
                    uint c = px[(b.Y + y) * w + b.X + x];
                    int o = y * b.Width + x;
                    planes[0][o] = (byte)(c >> 24); planes[1][o] = (byte)(c >> 16); planes[2][o] = (byte)(c >> 8); planes[3][o] = (byte)c;
                }
                r.Channels.Add((-1, Rle(planes[0], b.Width, b.Height)));
                r.Channels.Add((0, Rle(planes[1], b.Width, b.Height)));
                r.Channels.Add((1, Rle(planes[2], b.Width, b.Height)));
                r.Channels.Add((2, Rle(planes[3], b.Width, b.Height)));
            }
        }

        if (l.Mask is not null)
        {
            // Mask pixels equal to the edge value need not be stored. The stored rectangle is the
            // bounding box of pixels that differ from it.
            byte edge = Masks.EdgeValue(l.Mask, w, h);
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (Masks.Value(l.Mask[y * w + x]) is byte v && v != edge)
            { if (x < minX) minX = x; if (x > maxX) maxX = x; if (y < minY) minY = y; maxY = y; }
            BeWriter mr = new(24);
            if (maxX >= 0)
            {
                int mw = maxX - minX + 1, mh = maxY - minY + 1;
                mr.I32(minY); mr.I32(minX); mr.I32(maxY + 1); mr.I32(maxX + 1);
                byte[] plane = new byte[mw * mh];
                for (int y = 0; y < mh; y++) for (int x = 0; x < mw; x++) plane[y * mw + x] = Masks.Value(l.Mask[(minY + y) * w + minX + x]);
                r.Channels.Add((-2, Rle(plane, mw, mh)));
            }
            else { mr.I32(0); mr.I32(0); mr.I32(0); mr.I32(0); r.Channels.Add((-2, new byte[2])); }
            // Default colour, then flags, where 2 means the mask is disabled, then two padding
            // bytes.
            mr.U8(edge); mr.U8((byte)(l.MaskEnabled ? 0 : 2)); mr.U16(0);
            r.MaskData = mr.ToArray();
        }

        // Adjustment modification must be reflected in blocks (lossless: bytes of
        // unchanged adjustments are already exact via p.Blocks); only edited ones
        // regenerate. A new adjustment layer uses the same path.
        List<PsdBlock> adjBlocks = l.Adjustment is not null && !adjKept ? PsdAdjust.Encode(l.Adjustment) : new();
        bool hasName = false, hasOpacity = false, hasLock = false;
        if (p is not null)
            foreach (PsdBlock b in p.Blocks)
            {
                switch (b.Key)
                {
                    // Name, fill and lock are rebuilt from the model but keep their imported
                    // position.
                    case "luni": r.Blocks.Add(new PsdBlock("luni", Uni(r.Name))); hasName = true; break;
                    // Fill goes in the first byte, so 0.5 gives 128, followed by three zero bytes.
                    case "iOpa": r.Blocks.Add(new("iOpa", new[] { (byte)(Math.Round(l.Fill * 255)), (byte)0, (byte)0, (byte)0 })); hasOpacity = true; break;
                    case "lspf": r.Blocks.Add(new PsdBlock("lspf", Lspf(b.Data))); hasLock = true; break;
                    case "lsct" or "lsdk": break; // rebuilt from model
                    case "TySh" or "tySh":
                        if (textKept && pixKept) r.Blocks.Add(b); // otherwise the metadata would lie
                        break;
                    default:
                        if (PsdAdjust.IsAdjustmentKey(b.Key))
                        {
                            // The first imported adjustment slot receives the new encoding.
                            // Clearing adjBlocks then drops any further adjustment blocks, and all
                            // of them are dropped when the layer has no adjustment.
                            if (p.UnrenderedAdjustment || adjKept) r.Blocks.Add(b); // unknown kind or unchanged → pass on
                            else if (adjBlocks.Count > 0) { r.Blocks.AddRange(adjBlocks); adjBlocks.Clear(); }
                        }
                        else if (PsdFormat.ContentBlocks.Contains(b.Key))
                        {
                            // Blocks describing the layer's content are kept only while pixels and
                            // text are unchanged.
                            if (pixKept && (l.Text is null || textKept)) r.Blocks.Add(b); // only while the content is unchanged
                        }
                        else r.Blocks.Add(b);
                        break;
                }
            }
        // Adjustment blocks not placed in an imported slot go first, and a missing name block goes
        // right after them.
        if (adjBlocks.Count > 0) r.Blocks.InsertRange(0, adjBlocks);
        if (!hasName) r.Blocks.Insert(adjBlocks.Count, new PsdBlock("luni", Uni(r.Name)));
        // A fill block is added only when fill is below 1, since its absence means full fill.
        if (!hasOpacity && l.Fill < 1) r.Blocks.Add(new("iOpa", new[] { (byte)(Math.Round(l.Fill * 255)), (byte)0, (byte)0, (byte)0 }));
        if (!hasLock && l.Locked) r.Blocks.Add(new PsdBlock("lspf", Lspf(null)));
        return r;
    }

    private static void WriteRecord(BeWriter w, OutRec r)
    {
        // Bounds, then the channel count and each channel's id and data length.
        w.I32(r.Top); w.I32(r.Left); w.I32(r.Bottom); w.I32(r.Right);
        w.U16(r.Channels.Count);
        foreach ((short id, byte[] data) in r.Channels) { w.I16(id); w.U32((uint)data.Length); }
        // Signature, blend key (anything not four characters becomes "norm"), opacity, clipping,
        // flags and a filler byte.
        w.Sig("8BIM"); w.Sig(r.Blend.Length == 4 ? r.Blend : "norm"); w.U8(r.Opacity); w.U8(r.Clipping); w.U8(r.Flags); w.U8(0);
        long el = w.BeginLen();
        w.U32((uint)r.MaskData.Length); w.Bytes(r.MaskData);
        // 40 bytes cover five range pairs (grey plus four channels), each with source and
        // destination 0..255.
        w.U32(40); // empty blending ranges
        for (int i = 0; i < 5; i++) { w.U8(0); w.U8(0); w.U8(255); w.U8(255); w.U8(0); w.U8(0); w.U8(255); w.U8(255); }
        w.Pascal(r.Name, 4);
        foreach (PsdBlock b in r.Blocks) WriteBlock(w, b, 2);
        w.EndLen(el, 1);
    }

    private static void WriteBlock(BeWriter w, PsdBlock b, int pad)
    {
        // Each block is written as signature, key, then a length section holding its data.
        w.Sig("8BIM"); w.Sig(b.Key); long l = w.BeginLen(); w.Bytes(b.Data); w.EndLen(l, pad);
    }

    /// <summary>RLE-per-channel image data block.</summary>
    private static byte[] Rle(byte[] plane, int w, int h)
    {
        byte[][] rows = new byte[h][];
        // Compression word, one two-byte count per row, then the packed rows.
        long total = 2 + h * 2;
        for (int y = 0; y < h; y++) { rows[y] = Codec.PackBits(plane.AsSpan(y * w, w)); total += rows[y].Length; }
        // Capacity is clamped so the long total cannot overflow the int parameter.
        BeWriter bw = new((int)Math.Min(int.MaxValue, total));
        bw.U16(1);
        for (int y = 0; y < h; y++) bw.U16((ushort)rows[y].Length);
        for (int y = 0; y < h; y++) bw.Bytes(rows[y]);
        return bw.ToArray();
    }

    /// <summary>Composite image as RLE planes R, G, B (+ A); without alpha the colour
    /// is matted onto white.</summary>
    private static void WriteComposite(BeWriter bw, uint[] flat, int w, int h, bool alpha)
    {
        int channels = alpha ? 4 : 3;
        byte[][] rows = new byte[channels * h][];
        // Rows are in channel-major order; with h = 100, index 250 is channel 2, row 50. Each
        // iteration writes only its own slot.
        Parallel.For(0, channels * h, idx =>
        {
            int ch = idx / h, y = idx % h;
            int shift = ch switch { 0 => 16, 1 => 8, 2 => 0, _ => 24 };
            byte[] row = new byte[w];
            for (int x = 0; x < w; x++)
            {
                uint c = flat[y * w + x];
                uint a = c >> 24;
                // Without alpha each colour is matted onto white. Red 200 at alpha 128 gives
                // (25600 + 32385) / 255 = 227.
                row[x] = alpha || ch == 3 ? (byte)(c >> shift) : (byte)((((c >> shift) & 255) * a + 255 * (255 - a)) / 255);
            }
            rows[idx] = Codec.PackBits(row);
        });
        bw.U16(1);
        // All row counts come before any row data, as the compressed format requires.
        foreach (byte[] row in rows) bw.U16((ushort)row.Length);
        foreach (byte[] row in rows) bw.Bytes(row);
    }
}
