/*
 * Reads and writes a big-endian tree of named, typed values, keeping items in stream order so a
 * parsed descriptor can be written back. Read takes a name, a class identifier and a counted run
 * of key, tag and value items, and hands each tag to ReadValue, which recurses for nested objects
 * and lists. Write walks Items and picks each tag from the value's CLR type. Identifiers in both
 * directions go through Id and WriteId.
 */
using System.IO;
using System.Text;

namespace IxtaTor.Core.Psd;

/// <summary>A keyed bag of typed values.</summary>
public sealed class Descriptor
{
    public string Name = "";
    public string ClassId = "null";
    /// <summary>
    /// Kept as an ordered list so write order matches read order. Duplicate keys are allowed, but
    /// lookups only ever see the first one.
    /// </summary>
    public readonly List<KeyValuePair<string, object>> Items = new();

    public object? this[string key]
    {
        // Linear scan. A missing key yields null, which looks the same as a stored null.
        get { foreach (var kv in Items) if (kv.Key == key) return kv.Value; return null; }
        set
        {
            // Replaces the first matching entry in place so its position is kept; otherwise the
            // pair is appended at the end.
            for (int i = 0; i < Items.Count; i++) if (Items[i].Key == key) { Items[i] = new(key, value!); return; }
            Items.Add(new(key, value!));
        }
    }

    /// <summary>
    /// Widens any numeric shape to double. A missing key or a non-numeric value such as a string
    /// returns def, so Num("x", 1) gives 1 when x is absent.
    /// </summary>
    public double Num(string key, double def = 0) => this[key] switch
    {
        int i => i, double d => d, UnitFloat u => u.Value, long l => l, _ => def
    };

    public Descriptor? Obj(string key) => this[key] as Descriptor;
    public string? Str(string key) => this[key] as string;

    static string Id(BeReader r)
    {
        // A zero length means the identifier is a four-character signature; otherwise n ASCII
        // bytes follow, capped at 4096.
        uint n = r.U32();
        if (n == 0) return r.Sig();
        if (n > 4096) throw new InvalidDataException("Descriptor key too long.");
        return Encoding.ASCII.GetString(r.Bytes(n));
    }

    public static Descriptor Read(BeReader r)
    {
        // Object initializers run in order, so Name is read before ClassId, matching the stream
        // layout.
        var d = new Descriptor { Name = r.Unicode(), ClassId = Id(r) };
        uint count = r.U32();
        // Bounds the loop so a corrupt count cannot drive an enormous number of reads.
        if (count > 100_000) throw new InvalidDataException("Descriptor too large.");
        for (uint i = 0; i < count; i++)
        {
            string key = Id(r);
            string type = r.Sig();
            d.Items.Add(new(key, ReadValue(r, type)));
        }
        return d;
    }

    /// <summary>
    /// Maps each four-character tag to a CLR shape that WriteValue later recognizes. Arguments are
    /// evaluated left to right, so for enum the type identifier is read before the value
    /// identifier.
    /// </summary>
    static object? ReadValue(BeReader r, string type) => type switch
    {
        "Objc" or "GlbO" => Read(r),
        "VlLs" => ReadList(r),
        "doub" => r.F64(),
        "UntF" => new UnitFloat(r.Sig(), r.F64()),
        "UnFl" => ReadDoubles(r),
        "TEXT" => r.Unicode(),
        "enum" => new EnumValue(Id(r), Id(r)),
        "long" => r.I32(),
        "comp" => r.I64(),
        "bool" => r.U8() != 0,
        "type" or "GlbC" => new ClassRef(r.Unicode(), Id(r)),
        "alis" or "tdta" or "Pth " => r.Bytes(r.U32()),
        "obj " => ReadRefs(r),
        "ObAr" => ReadArray(r),
        _ => throw new InvalidDataException($"Unknown descriptor type '{type}'")
    };

    static List<object?> ReadList(BeReader r)
    {
        var l = new List<object?>();
        uint n = r.U32();
        // Every element carries its own tag, so one list may mix value types.
        for (uint i = 0; i < n; i++) l.Add(ReadValue(r, r.Sig()));
        return l;
    }

    static (string Unit, double[] Values) ReadDoubles(BeReader r)
    {
        string unit = r.Sig();
        uint n = r.U32();
        var values = new List<double>();
        for (uint i = 0; i < n; i++) values.Add(r.F64());
        // Returned as a (string, double[]) tuple, the shape WriteValue matches when it writes
        // UnFl.
        return (unit, values.ToArray());
    }

    /// <summary>Each reference item keeps its form key, so the writer can tell "prop" from "name" and "Idnt" from "indx".</summary>
    static List<(string Form, object Value)> ReadRefs(BeReader r)
    {
        var l = new List<(string Form, object Value)>();
        uint n = r.U32();
        for (uint i = 0; i < n; i++)
        {
            string t = r.Sig();
            // The third element of the three-string tuple differs on the wire: it is an identifier
            // for prop but Unicode text for name.
            l.Add((t, t switch
            {
                "prop" => (Name: r.Unicode(), ClassId: Id(r), KeyId: Id(r)),
                "Clss" => (object)new ClassRef(r.Unicode(), Id(r)),
                "Enmr" => (Name: r.Unicode(), ClassId: Id(r), TypeId: Id(r), ValueId: Id(r)),
                "rele" => (Name: r.Unicode(), ClassId: Id(r), r.I32()),
                "Idnt" or "indx" => r.I32(),
                "name" => (Name: r.Unicode(), ClassId: Id(r), r.Unicode()),
                _ => throw new InvalidDataException("Unknown reference type " + t)
            }));
        }
        return l;
    }

    static Descriptor ReadArray(BeReader r)
    {
        // A leading 32-bit value is read and discarded before the descriptor body.
        r.U32();
        var d = new Descriptor { Name = r.Unicode(), ClassId = Id(r) };
        uint n = r.U32();
        for (uint i = 0; i < n; i++) { string key = Id(r), typePrefix = r.Sig(); d.Items.Add(new(key, ReadValue(r, typePrefix))); }
        return d;
    }

    static void WriteId(BeWriter w, string id)
    {
        // Four-character ids take the short form, a zero length then the signature. A
        // seven-character key such as textKey is written instead as length 7 followed by its
        // bytes.
        if (id.Length == 4) { w.U32(0); w.Sig(id); }
        else { var b = Encoding.ASCII.GetBytes(id); w.U32((uint)b.Length); w.Bytes(b); }
    }

    public void Write(BeWriter w)
    {
        w.Unicode(Name);
        WriteId(w, ClassId);
        w.U32((uint)Items.Count);
        // Items are written in list order, mirroring Read.
        foreach (var (key, v) in Items)
        {
            WriteId(w, key);
            WriteValue(w, v);
        }
    }

    static void WriteValue(BeWriter w, object? v)
    {
        // Dispatches on runtime type. A null or unrecognized value falls through to default and
        // throws.
        switch (v)
        {
            case Descriptor d: w.Sig("Objc"); d.Write(w); break;
            case double d: w.Sig("doub"); w.F64(d); break;
            case UnitFloat u: w.Sig("UntF"); w.Sig(u.Unit); w.F64(u.Value); break;
            case string s: w.Sig("TEXT"); w.Unicode(s); break;
            case EnumValue e: w.Sig("enum"); WriteId(w, e.Type); WriteId(w, e.Value); break;
            case int i: w.Sig("long"); w.I32(i); break;
            case bool b: w.Sig("bool"); w.U8((byte)(b ? 1 : 0)); break;
            case byte[] b: w.Sig("tdta"); w.U32((uint)b.Length); w.Bytes(b); break;
            case List<object?> l: w.Sig("VlLs"); w.U32((uint)l.Count); foreach (object? i in l) WriteValue(w, i); break;
            // The cast keeps the bits, so negative values round-trip through the unsigned write.
            case long l: w.Sig("comp"); w.U64((ulong)l); break;
            // Matches the tuple shape that ReadDoubles returns.
            case ValueTuple<string, double[]> u: w.Sig("UnFl"); w.Sig(u.Item1); w.U32((uint)u.Item2.Length); foreach (double x in u.Item2) w.F64(x); break;
            case ClassRef c: w.Sig("type"); w.Unicode(c.Name); WriteId(w, c.ClassId); break;
            case List<(string Form, object Value)> l: w.Sig("obj "); w.U32((uint)l.Count); foreach (var (form, r) in l) WriteRef(w, form, r); break;
            default: throw new NotSupportedException("Cannot write descriptor value " + v?.GetType().Name);
        }
    }

    static void WriteRef(BeWriter w, string form, object v)
    {
        // The form signature comes before the payload, whose layout is chosen by the value's tuple
        // shape.
        w.Sig(form);
        switch (v)
        {
            case int i: w.I32(i); break;
            case ClassRef c: w.Unicode(c.Name); WriteId(w, c.ClassId); break;
            // A name, an identifier and a trailing int is the shape ReadRefs builds for rele.
            case ValueTuple<string, string, int> t: w.Unicode(t.Item1); WriteId(w, t.Item2); w.I32(t.Item3); break;
            // A name followed by three identifiers is the shape ReadRefs builds for Enmr.
            case ValueTuple<string, string, string, string> t: w.Unicode(t.Item1); WriteId(w, t.Item2); WriteId(w, t.Item3); WriteId(w, t.Item4); break;
            case ValueTuple<string, string, string> t:
                w.Unicode(t.Item1); WriteId(w, t.Item2);
                if (form == "name") w.Unicode(t.Item3); else WriteId(w, t.Item3);
                break;
        }
    }
}
