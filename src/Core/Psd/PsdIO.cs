/*
 * Reads and writes the big-endian primitives that PSD data is built from. BeReader walks a byte
 * array with a public Pos cursor that callers may also set directly. Each advancing read checks
 * bounds first and throws InvalidDataException rather than running off the end. BeWriter appends
 * to a MemoryStream and mirrors the reader's string formats. Its BeginLen and EndLen pair lets a
 * length field be written before the payload size is known.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace IxtaTor.Core.Psd;

/// <summary>Big-endian binary reader over a byte[] with helpers for PSD fields.</summary>
public sealed class BeReader
{
    readonly byte[] _b;
    public long Pos;
    public long Length => _b.Length;

    public BeReader(byte[] b, long pos = 0) { _b = b; Pos = pos; }

    /// <summary>
    /// Negative counts are rejected too, which covers 64-bit lengths above long.MaxValue that Len
    /// turns negative.
    /// </summary>
    private void Need(long n) { if (n < 0 || Pos + n > _b.Length) throw new InvalidDataException($"Unexpected end of PSD data at {Pos} (needed {n} bytes)."); }

    public byte U8() { Need(1); return _b[Pos++]; }
    public sbyte I8() => (sbyte)U8();
    public ushort U16() { Need(2); ushort v = (ushort)(_b[Pos] << 8 | _b[Pos + 1]); Pos += 2; return v; }
    public short I16() => (short)U16();
    public uint U32() { Need(4); uint v = (uint)(_b[Pos] << 24 | _b[Pos + 1] << 16 | _b[Pos + 2] << 8 | _b[Pos + 3]); Pos += 4; return v; }
    public int I32() => (int)U32();
    /// <summary>
    /// The high word is read first because C# evaluates operands left to right.
    /// </summary>
    public ulong U64() => ((ulong)U32() << 32) | U32();
    public long I64() => (long)U64();
    public float F32() => BitConverter.Int32BitsToSingle(I32());
    public double F64() => BitConverter.Int64BitsToDouble(I64());
    /// <summary>
    /// PSB data uses 8-byte lengths where PSD uses 4.
    /// </summary>
    public long Len(bool big) => big ? (long)U64() : U32();

    public string Sig() { Need(4); var s = Encoding.ASCII.GetString(_b, (int)Pos, 4); Pos += 4; return s; }
    /// <summary>
    /// Pos does not move, and an empty string comes back when fewer than four bytes remain.
    /// </summary>
    public string PeekSig() => Pos + 4 > _b.Length ? "" : Encoding.ASCII.GetString(_b, (int)Pos, 4);

    public byte[] Bytes(long n) { Need(n); var d = new byte[n]; Array.Copy(_b, Pos, d, 0, n); Pos += n; return d; }
    public void Skip(long n) { Need(n); Pos += n; }

    /// <summary>
    /// This returns a view into the buffer with no copy, unlike Bytes.
    /// </summary>
    public ReadOnlySpan<byte> Span(long n) { Need(n); var s = new ReadOnlySpan<byte>(_b, (int)Pos, (int)n); Pos += n; return s; }

    public string Pascal(int pad)
    {
        int n = U8();
        var s = Encoding.GetEncoding(28591).GetString(Bytes(n));
        // Padding counts the length byte: pad 2 with n = 4 gives a total of 5 and one skipped
        // byte, while pad 4 with n = 3 needs none.
        int total = n + 1, padN = (pad - total % pad) % pad;
        if (padN > 0) Skip(padN);
        return s;
    }

    public string Unicode()
    {
        // The length is in UTF-16 code units and capped at 1,048,576; trailing NULs are trimmed.
        uint n = U32();
        if (n > 1_048_576) throw new InvalidDataException("Unicode string too long.");
        var sb = new StringBuilder((int)n);
        for (uint i = 0; i < n; i++) sb.Append((char)U16());
        return sb.ToString().TrimEnd('\0');
    }
}

/// <summary>Big-endian writer to a MemoryStream.</summary>
public sealed class BeWriter
{
    readonly MemoryStream _ms;
    public BeWriter(int capacity = 64 * 1024) => _ms = new MemoryStream(capacity);
    public long Pos => _ms.Position;

    public void U8(int v) => _ms.WriteByte((byte)v);
    public void U16(int v) { _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); }
    public void I16(int v) => U16((ushort)(short)v);
    public void U32(uint v) { _ms.WriteByte((byte)(v >> 24)); _ms.WriteByte((byte)(v >> 16)); _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); }
    public void I32(int v) => U32((uint)v);
    public void U64(ulong v) { U32((uint)(v >> 32)); U32((uint)v); }
    public void F32(float v) => I32(BitConverter.SingleToInt32Bits(v));
    public void F64(double v) => U64((ulong)BitConverter.DoubleToInt64Bits(v));

    public void Sig(string s)
    {
        var b = Encoding.ASCII.GetBytes(s);
        // Strings that encode to anything other than four bytes are rejected.
        if (b.Length != 4) throw new ArgumentException(s);
        _ms.Write(b, 0, 4);
    }
    public void Bytes(byte[] b) => _ms.Write(b, 0, b.Length);
    public void Bytes(ReadOnlySpan<byte> b) => _ms.Write(b);
    public void Zeros(int n) { for (int i = 0; i < n; i++) _ms.WriteByte(0); }

    public void Pascal(string s, int pad)
    {
        var enc = Encoding.GetEncoding(28591).GetBytes(s ?? "");
        // Text longer than 255 Latin-1 bytes is cut to fit the one-byte length, and padding
        // follows the reader's rule of counting the length byte.
        if (enc.Length > 255) Array.Resize(ref enc, 255);
        U8(enc.Length); Bytes(enc);
        int total = enc.Length + 1, r = total % pad;
        if (r != 0) Zeros(pad - r);
    }

    public void Unicode(string s)
    {
        s ??= "";
        // The count includes a terminating zero that the reader trims; UnicodeName writes neither.
        U32((uint)(s.Length + 1));
        foreach (var c in s) U16(c);
        U16(0);
    }
    public void UnicodeName(string s)
    {
        s ??= "";
        U32((uint)s.Length);
        foreach (var c in s) U16(c);
    }

    /// <summary>Reserve a length field; returns position to patch with EndLen once the payload is written.</summary>
    public long BeginLen() { long p = Pos; U32(0); return p; }

    /// <summary>
    /// The payload is measured from just after the four-byte field. Padding zeros are added and
    /// counted in the length, so 5 bytes with padTo 4 get 3 zeros and length 8. After patching, the
    /// stream position goes back to the end.
    /// </summary>
    public void EndLen(long lenPos, int padTo = 1)
    {
        long payload = Pos - lenPos - 4;
        if (padTo > 1) { long r = payload % padTo; if (r != 0) { Zeros((int)(padTo - r)); payload += padTo - r; } }
        long end = Pos;
        _ms.Position = lenPos;
        U32((uint)payload);
        _ms.Position = end;
    }

    public byte[] ToArray() => _ms.ToArray();
    /// <summary>
    /// The stream is rewound to the start first, so it ends positioned after its last byte.
    /// </summary>
    public void CopyTo(Stream s) { _ms.Position = 0; _ms.CopyTo(s); }
}
