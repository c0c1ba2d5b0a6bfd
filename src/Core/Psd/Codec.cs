/*
 * Decodes and encodes the channel data of PSD/PSB images. Decode reads one channel's bytes from a
 * BeReader into a plane of big-endian samples, using one of four compression modes: raw copy,
 * per-row PackBits runs through UnpackBits, zlib inflation, or zlib followed by Unpredict. When
 * Decode returns, the reader sits at the end of that channel's data. To8 then reduces a plane of
 * depth 1, 16 or 32 to one byte per pixel, and PackBits produces the run format that UnpackBits
 * reads.
 */
using System.IO;
using System.IO.Compression;

namespace IxtaTor.Core.Psd;

/// <summary>PSD channel compression: Raw / RLE / ZIP / ZIP+prediction; depths 1,8,16,32.</summary>
public static class Codec
{
    /// <summary>
    /// Each step reads a signed header byte n. For 0..127 it copies the next n+1 bytes; for
    /// -1..-127 it repeats the following byte 1-n times, so 0xFD (-3) gives four copies; -128 is
    /// skipped. Decoding stops as soon as either span runs out, so truncated input leaves the rest
    /// of dst untouched and surplus input is ignored.
    /// </summary>
    public static void UnpackBits(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        int si = 0, di = 0;
        while (si < src.Length && di < dst.Length)
        {
            sbyte n = (sbyte)src[si++];
            if (n >= 0)
            {
                // The count is clamped to both remaining spaces, but si still jumps the full n+1;
                // that can only push si past the end and finish the loop.
                int count = Math.Min(n + 1, Math.Min(dst.Length - di, src.Length - si));
                src.Slice(si, count).CopyTo(dst.Slice(di));
                si += n + 1; di += count;
            }
            else if (n != -128)
            {
                // A repeat header that is the last input byte has nothing to repeat.
                if (si >= src.Length) break;
                byte b = src[si++];
                int count = Math.Min(1 - n, dst.Length - di);
                dst.Slice(di, count).Fill(b);
                di += count;
            }
        }
    }

    /// <summary>
    /// Runs of 2..128 equal bytes become header 1-run plus the byte, so five 0x07 bytes give FC 07.
    /// Other bytes go out as literal groups of at most 128 under header count-1.
    /// </summary>
    public static byte[] PackBits(ReadOnlySpan<byte> src)
    {
        var outList = new List<byte>(src.Length / 2 + 16);
        int i = 0, n = src.Length;
        while (i < n)
        {
            int run = 1;
            while (i + run < n && run < 128 && src[i + run] == src[i]) run++;
            if (run >= 2)
            {
                outList.Add((byte)(sbyte)(1 - run));
                outList.Add(src[i]);
                i += run;
                continue;
            }
            // This point is reached only when src[i] differs from its successor or is last, so the
            // first pass never breaks and cnt is at least 1; a group ends before any three equal
            // bytes so they can start a run.
            int lit = i, cnt = 0;
            while (i < n && cnt < 128)
            {
                if (i + 2 < n && src[i] == src[i + 1] && src[i] == src[i + 2]) break;
                i++; cnt++;
            }
            outList.Add((byte)(cnt - 1));
            for (int k = lit; k < lit + cnt; k++) outList.Add(src[k]);
        }
        return outList.ToArray();
    }

    /// <summary>Decode one channel plane into a rows*w byte buffer (depth-aligned per row).</summary>
    public static byte[] Decode(BeReader r, int compression, long dataLength, int w, int h, int depth, bool psb)
    {
        // This is the row stride in bytes. Depth 1 packs eight pixels per byte rounded up (w = 10
        // gives 2); other depths take depth/8 bytes per pixel (16-bit with w = 10 gives 20).
        int bytesPerSampleRow = depth == 1 ? (w + 7) / 8 : w * Math.Max(1, depth / 8);
        var plane = new byte[(long)bytesPerSampleRow * h];
        // end is fixed before any read so every case can finish by seeking here, whatever it
        // consumed.
        long end = r.Pos + dataLength;
        // A zero-sized plane consumes nothing but still skips the channel's data.
        if (w <= 0 || h <= 0) { r.Pos = end; return plane; }

        switch (compression)
        {
            case 0: // raw
                {
                    // No more than the plane holds is copied; a shorter dataLength leaves the tail
                    // zero.
                    long take = Math.Min(plane.Length, dataLength);
                    r.Span(take).CopyTo(plane);
                    break;
                }
            case 1: // RLE: h row-length entries then rows
                {
                    var rowLens = new int[h];
                    // The row-length table holds h counts, 32-bit in PSB and 16-bit otherwise, and
                    // it counts toward dataLength.
                    for (int y = 0; y < h; y++) rowLens[y] = psb ? (int)r.U32() : r.U16();
                    for (int y = 0; y < h; y++)
                    {
                        // Each stated row length is capped at the bytes left before end, so a bad
                        // table cannot read into the next channel.
                        int len = Math.Min(rowLens[y], (int)Math.Max(0, end - r.Pos));
                        UnpackBits(r.Span(len), plane.AsSpan(y * bytesPerSampleRow, bytesPerSampleRow));
                    }
                    break;
                }
            case 2:
            case 3:
                {
                    using var ms = new System.IO.MemoryStream(r.Bytes(dataLength));
                    using var z = new ZLibStream(ms, CompressionMode.Decompress);
                    int got = 0;
                    // Reading continues until the plane is full or the stream ends; a short stream
                    // leaves zeros behind.
                    while (got < plane.Length) { int k = z.Read(plane, got, plane.Length - got); if (k <= 0) break; got += k; }
                    // Prediction is undone only after the whole plane is inflated, because each
                    // sample depends on the one before it.
                    if (compression == 3) Unpredict(plane, w, h, depth);
                    break;
                }
            default:
                throw new InvalidDataException($"Unknown PSD compression {compression}");
        }
        r.Pos = end;
        return plane;
    }

    /// <summary>
    /// Undoes horizontal delta coding row by row, assuming a stride of w times bytes per sample. At
    /// depth 8 each byte adds the already restored previous byte modulo 256, so 10, 5, 3 becomes
    /// 10, 15, 18. Depth 1 and other depths are left unchanged.
    /// </summary>
    static void Unpredict(byte[] p, int w, int h, int depth)
    {
        if (depth == 8)
        {
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 1; x < w; x++) p[row + x] += p[row + x - 1];
            }
        }
        else if (depth == 16)
        {
            for (int y = 0; y < h; y++)
            {
                int rb = y * w * 2;
                for (int x = 1; x < w; x++)
                {
                    int i = rb + x * 2;
                    // 16-bit samples are big-endian, and the two byte casts keep the sum to 16
                    // bits.
                    int prev = (p[i - 2] << 8) | p[i - 1];
                    int cur = ((p[i] << 8) | p[i + 1]) + prev;
                    p[i] = (byte)(cur >> 8); p[i + 1] = (byte)cur;
                }
            }
        }
        else if (depth == 32)
        {
            // byte-wise prediction then byte-plane de-interleave per row
            int rowBytes = w * 4;
            var tmp = new byte[rowBytes];
            for (int y = 0; y < h; y++)
            {
                int rb = y * rowBytes;
                // A 32-bit row is delta-decoded as one run of 4w bytes and is then stored as four
                // planes of w bytes. The loop below gathers byte k of sample x from offset k*w +
                // x.
                for (int i = 1; i < rowBytes; i++) p[rb + i] += p[rb + i - 1];
                for (int x = 0; x < w; x++)
                {
                    tmp[x * 4 + 0] = p[rb + x];
                    tmp[x * 4 + 1] = p[rb + w + x];
                    tmp[x * 4 + 2] = p[rb + 2 * w + x];
                    tmp[x * 4 + 3] = p[rb + 3 * w + x];
                }
                Array.Copy(tmp, 0, p, rb, rowBytes);
            }
        }
    }

    /// <summary>Convert a decoded plane (any depth) to 8-bit samples.</summary>
    public static byte[] To8(byte[] plane, int w, int h, int depth, bool isColor = true)
    {
        // Depth 8 returns the input array itself, not a copy.
        if (depth == 8) return plane;
        var o = new byte[w * h];
        if (depth == 16)
        {
            // Values 0..65535 are scaled to 0..255 with integer truncation, so 32768 gives 8355840
            // / 65535 = 127.
            for (int i = 0; i < o.Length; i++) o[i] = (byte)((((plane[i * 2] << 8) | plane[i * 2 + 1]) * 255) / 65535);
        }
        else if (depth == 32)
        {
            for (int i = 0; i < o.Length; i++)
            {
                float f = BitConverter.Int32BitsToSingle((plane[i * 4] << 24) | (plane[i * 4 + 1] << 16) | (plane[i * 4 + 2] << 8) | plane[i * 4 + 3]);
                // Floats are read big-endian and clamped to 0..1. Colour channels also get a 1/2.2
                // gamma, so 0.5 becomes about 0.73 and then 186, while a non-colour 0.5 rounds to
                // 128.
                double v = isColor ? Math.Pow(Math.Clamp(f, 0f, 1f), 1.0 / 2.2) : Math.Clamp(f, 0f, 1f);
                o[i] = (byte)Math.Round(v * 255);
            }
        }
        else if (depth == 1)
        {
            int rowBytes = (w + 7) / 8;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Bits run most significant first within each row byte.
                    bool set = (plane[y * rowBytes + x / 8] & (0x80 >> (x % 8))) != 0;
                    o[y * w + x] = set ? (byte)0 : (byte)255; // 1-bit: set = black
                }
        }
        // Any other depth falls through with an all-zero array.
        return o;
    }
}
