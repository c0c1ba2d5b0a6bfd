/*
 * Turns the bytes of one text block into a TextSpec. It reads the transform and a descriptor,
 * takes the story text, and pulls font size, fill colour, font index and faux styles out of the
 * EngineData bytes with regular expressions. FontNames lists the names of EngineData's font set, and
 * MapPostScriptName matches the chosen name against installed WPF families. The set of installed
 * families is kept in a static field once the first lookup builds it. The matrix scale multiplies
 * the size, and the translation terms give the position.
 */
namespace IxtaTor.Core.Psd;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;

/// <summary>TySh descriptor → editable text layer.</summary>
public static class PsdText
{
    /// <summary>Installed font family names, cached on first use.</summary>
    private static HashSet<string> _families = null!;

    /// <summary>Parse one `TySh` block's bytes. The transform matrix gives absolute
    /// document coordinates.</summary>
    public static TextSpec Parse(byte[] tysh, int layerLeft, int layerTop)
    {
        // version(2) + xform(6×8) + text-version(2) + descriptor-version(4) + descriptor
        BeReader r = new(tysh);
        // Skips the leading version.
        r.U16();
        // a, b, c and d are the linear part of the matrix and tx, ty the translation, which is
        // used directly as the position.
        double a = r.F64(), b = r.F64(), c = r.F64(), d = r.F64(), tx = r.F64(), ty = r.F64();
        r.U16(); r.U32(); // version fields
        Descriptor desc = Descriptor.Read(r);

        // A missing text entry gives an empty story. Carriage returns become newlines, so
        // "Hi\rthere\r" ends as "Hi\nthere" after the trimming loop.
        string text = (desc.Str("Txt ") ?? "").Replace("\r", "\n");
        while (text.EndsWith('\n')) text = text[..^1]; // PS keeps end-of-story markers

        // pixels per text unit, from the matrix determinant's root (handles rotation).
        double scale = Math.Sqrt(Math.Abs(a * d - b * c));
        // For a matrix 2,0,0,2 the determinant is 4 and the scale is 2, and a rotation with
        // uniform scale s still gives s. Because of the square root of the absolute value, this
        // branch is taken only when the determinant is zero.
        if (scale <= 0) scale = 1;

        // These defaults stay in force when EngineData is absent or a field is not found.
        double size = 24;
        Color color = Colors.Black;
        string font = "Segoe UI";
        bool bold = false, italic = false;

        if (desc["EngineData"] is byte[] eng)
        {
            // Latin-1 maps each byte to exactly one character, so any byte sequence decodes
            // without loss.
            string? ed = Encoding.Latin1.GetString(eng);
            // Only the first /FontSize is used, parsed with the invariant culture so "12.5" reads
            // the same in any locale.
            var fsM = Regex.Match(ed, @"/FontSize\s+([\d.]+)");
            if (fsM.Success && double.TryParse(fsM.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double fv))
                size = fv;

            // Four numbers must follow; the first is ignored, and values two to four become red,
            // green and blue.
            var fillM = Regex.Match(ed, @"/FillColor\s*<<\s*/Type\s+1\s*/Values\s*\[\s*([\d.\-]+)\s+([\d.\-]+)\s+([\d.\-]+)\s+([\d.\-]+)");
            if (fillM.Success)
            {
                // Each component in 0..1 is scaled by 255, rounded and clamped, so 0.5 gives
                // 127.5, which rounds to even as 128.
                byte V(int i) => (byte)Math.Clamp(Math.Round(double.Parse(fillM.Groups[i].Value, CultureInfo.InvariantCulture) * 255), 0, 255);
                color = Color.FromRgb(V(2), V(3), V(4));
            }

            // font referenced by the first style run
            List<string> names = FontNames(eng);
            // Stays 0 when no style run is found or the index fails to parse, because TryParse
            // writes 0 on failure.
            int fi = 0;
            // The lazy match with Singleline finds the first /Font after the first /StyleRun, even
            // across line breaks.
            var runM = Regex.Match(ed, @"/StyleRun.*?/Font\s+(\d+)", RegexOptions.Singleline);
            if (runM.Success) int.TryParse(runM.Groups[1].Value, out fi);
            // An index past the list falls back to the first name not starting with "AdobeInvis".
            // If none is left, ps is null and the default font is kept.
            string? ps = fi < names.Count ? names[fi] : names.FirstOrDefault(n => !n.StartsWith("AdobeInvis"));
            if (ps is not null)
            {
                (font, bold, italic) = MapPostScriptName(ps);
            }
            // Faux flags can only switch bold or italic on, never off.
            if (Regex.IsMatch(ed, @"/FauxBold\s+true")) bold = true;
            if (Regex.IsMatch(ed, @"/FauxItalic\s+true")) italic = true;
        }

        // A 12-unit size under scale 2 becomes 24 pixels.
        size *= scale;

        // the anchor sits one line height (0.92 em) below the top of the text box
        double lineHeight = size * 0.92;
        // With size 24 the box top is 22.08 above ty, and Size is never below 1.
        return new TextSpec
        {
            Text = text, Font = font, Size = Math.Max(1, size), Bold = bold, Italic = italic, Color = color,
            X = tx, Y = ty - lineHeight,
        };
    }

    /// <summary>Font names from EngineData's font list, in index order.</summary>
    private static List<string> FontNames(byte[] eng)
    {
        List<string> list = new();
        // /Name (...) entries each with a PS name; collect them in order. Style run font indices
        // count within the first /FontSet array, so the scan starts there (the kinsoku and style
        // sheet sets before it hold names too) and stops where that array closes.
        byte[] anchor = Encoding.ASCII.GetBytes("/Name (");
        int start = eng.AsSpan().IndexOf(Encoding.ASCII.GetBytes("/FontSet")), depth = 0;
        // Scans byte by byte for "/Name (" and reads up to the first unescaped ')'. A backslash
        // makes the next byte literal, so "\)" stays inside the name.
        for (int i = Math.Max(0, start); i + anchor.Length < eng.Length; i++)
        {
            if (eng[i] == '[') depth++;
            else if (eng[i] == ']' && --depth == 0 && start >= 0) break;
            bool hit = true;
            for (int k = 0; k < anchor.Length && hit; k++) if (eng[i + k] != anchor[k]) hit = false;
            if (!hit) continue;
            int j = i + anchor.Length;
            List<byte> name = new();
            while (j < eng.Length)
            {
                byte c = eng[j];
                if (c == '\\' && j + 1 < eng.Length) { name.Add(eng[j + 1]); j += 2; continue; }
                if (c == ')') break;
                name.Add(c); j++;
            }
            byte[] nb = name.ToArray();
            // A leading FE FF marks UTF-16 big-endian text after the two marker bytes; anything
            // else is read as Latin-1.
            string ps = nb.Length >= 2 && nb[0] == 0xFE && nb[1] == 0xFF
                ? Encoding.BigEndianUnicode.GetString(nb, 2, nb.Length - 2)
                : Encoding.Latin1.GetString(nb);
            list.Add(ps.TrimEnd('\0'));
            // Resumes after the closing parenthesis, since the loop's i++ moves past it.
            i = j;
        }
        return list;
    }

    /// <summary>Map a PostScript font name to an installed WPF family + weight/style.</summary>
    public static (string family, bool bold, bool italic) MapPostScriptName(string ps)
    {
        // Built once and matched case-insensitively against WPF family sources.
        _families ??= new HashSet<string>(Fonts.SystemFontFamilies.Select(f => f.Source), StringComparer.OrdinalIgnoreCase);
        // Weight and style come only from substrings, so "Arial-BlackItalic" gives bold and
        // italic.
        bool bold = ps.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            || ps.Contains("Black", StringComparison.OrdinalIgnoreCase)
            || ps.Contains("Heavy", StringComparison.OrdinalIgnoreCase);
        bool italic = ps.Contains("Italic", StringComparison.OrdinalIgnoreCase)
            || ps.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        // "ArialMT-Bold" gives stem "ArialMT", which trimming reduces to "Arial".
        string stem = ps.Split('-')[0];
        if (stem.EndsWith("MT")) stem = stem[..^2];
        if (stem.EndsWith("PS")) stem = stem[..^2];
        // Inserts a space at each lower-to-upper change, so "TimesNewRoman" becomes "Times New
        // Roman".
        string split = Regex.Replace(stem, "(?<=[a-z])(?=[A-Z])", " ");
        // Tries the stem, the spaced form, then the spaced form without " Pro", so "MinionPro" can
        // match "Minion".
        foreach (string c in new[] { stem, split, split.Replace(" Pro", "") })
            if (_families.Contains(c)) return (c, bold, italic);
        return ("Segoe UI", bold, italic);
    }
}
