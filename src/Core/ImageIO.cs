/*
 * Image files, clipboard bitmaps and thumbnails, through WPF's own encoders and decoders. Pixels
 * are straight-alpha 0xAARRGGBB, which in memory is exactly the Bgra32 layout. Also the .skyphoto
 * project: a zip holding the document's history snapshot (Document.Capture) as JSON beside each
 * layer's raw pixel and mask words, read back through Document.Restore, so a reopened project
 * composites exactly as it was saved. The format never looks at the file's extension.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IxtaTor.Core.Psd;

namespace IxtaTor.Core;

public static class ImageIO
{
    public static BitmapSource ToBitmapSource(uint[] px, int w, int h)
        => BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);

    /// <summary>A box-filtered copy that fits maxSide (never enlarged).</summary>
    public static uint[] MakeThumbPixels(uint[] px, int w, int h, int maxSide, out int tw, out int th)
    {
        double s = Math.Min(1.0, (double)maxSide / Math.Max(w, h));
        tw = Math.Max(1, (int)Math.Round(w * s)); th = Math.Max(1, (int)Math.Round(h * s));
        var o = new uint[tw * th];
        for (int y = 0; y < th; y++)
        {
            int y0 = y * h / th, y1 = Math.Max(y0 + 1, (y + 1) * h / th);
            for (int x = 0; x < tw; x++)
            {
                int x0 = x * w / tw, x1 = Math.Max(x0 + 1, (x + 1) * w / tw);
                // Channels are weighted by alpha, so transparent pixels lend no colour.
                long a = 0, r = 0, g = 0, b = 0, n = 0;
                for (int yy = y0; yy < y1; yy++)
                    for (int xx = x0; xx < x1; xx++)
                    {
                        uint p = px[yy * w + xx]; int pa = Px.A(p);
                        a += pa; r += Px.R(p) * pa; g += Px.G(p) * pa; b += Px.B(p) * pa; n++;
                    }
                o[y * tw + x] = a == 0 ? 0 : Px.Pack((int)(a / n), (int)(r / a), (int)(g / a), (int)(b / a));
            }
        }
        return o;
    }

    public static bool IsPsd(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".psd" or ".psb";

    /// <summary>Any image WPF can decode, or a Photoshop file's merged image.</summary>
    public static (uint[] px, int w, int h) LoadPixels(string path)
    {
        if (IsPsd(path))
        {
            var (px, w, h) = PsdReader.ReadComposite(path);
            // A file whose merged image is missing or not to be trusted is composited from its layers.
            if (px == null) { var d = PsdReader.Read(path).Doc; d.RenderAll(); px = d.Flat; }
            return (px, w, h);
        }
        using var s = File.OpenRead(path);
        return LoadPixels(s);
    }

    public static (uint[] px, int w, int h) LoadPixels(Stream s)
        => FromBitmapSource(BitmapDecoder.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]);

    public static (uint[] px, int w, int h) FromBitmapSource(BitmapSource b)
    {
        if (b.Format != PixelFormats.Bgra32) b = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
        int w = b.PixelWidth, h = b.PixelHeight;
        var px = new uint[w * h];
        b.CopyPixels(px, w * 4, 0);
        return (px, w, h);
    }

    public static byte[] EncodePng(uint[] px, int w, int h)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(ToBitmapSource(px, w, h)));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Decodes the file straight at thumbnail size (never enlarged); frozen.</summary>
    public static BitmapSource? LoadThumbnail(string path, int maxSide)
    {
        // The bytes are read once, so the file is not held open; the header gives the size, which
        // decides whether the width or the height is the side to reduce.
        var bytes = File.ReadAllBytes(path);
        var f = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        var bi = new BitmapImage();
        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = new MemoryStream(bytes);
        if (f.PixelWidth >= f.PixelHeight) bi.DecodePixelWidth = Math.Min(maxSide, f.PixelWidth);
        else bi.DecodePixelHeight = Math.Min(maxSide, f.PixelHeight);
        bi.EndInit(); bi.Freeze();
        return bi;
    }

    /// <summary>A flat image, its encoder chosen by extension (PNG for any other); quality is the JPEG quality.</summary>
    public static void SaveImage(string path, uint[] px, int w, int h, int quality)
    {
        BitmapEncoder enc = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" or ".jfif" => new JpegBitmapEncoder { QualityLevel = quality },
            ".tif" or ".tiff" => new TiffBitmapEncoder(),
            ".bmp" => new BmpBitmapEncoder(),
            ".gif" => new GifBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        // JPG and BMP keep no transparency, so the image is laid on white first.
        if (enc is JpegBitmapEncoder or BmpBitmapEncoder) px = Array.ConvertAll(px, p => Px.Over(0xFFFFFFFFu, p, 1));
        enc.Frames.Add(BitmapFrame.Create(ToBitmapSource(px, w, h)));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    // ----- The .skyphoto project -----

    /// <summary>
    /// The snapshot's public fields go out as they are; null ones (the Layer objects, the arrays
    /// stored beside the JSON, a missing adjustment or selection) are left out. Colours are
    /// packed ARGB numbers.
    /// </summary>
    private static readonly JsonSerializerOptions ProjectJson = new()
    {
        IncludeFields = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Converters = { new ColorJson() }
    };

    public static void SaveProject(Document d, string path)
    {
        var s = d.Capture();
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        for (int i = 0; i < s.Layers.Length; i++)
        {
            // Capture's LayerState objects are fresh copies, so clearing their fields here leaves
            // the document untouched.
            var ls = s.Layers[i];
            WriteWords(zip, $"{i}.pixels", ls.Pixels);
            if (ls.Mask != null) WriteWords(zip, $"{i}.mask", ls.Mask);
            ls.L = null!; ls.Pixels = null!; ls.Mask = null!;
        }
        using var js = zip.CreateEntry("document.json").Open();
        JsonSerializer.Serialize(js, s, ProjectJson);
    }

    public static Document LoadProject(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        DocState s;
        using (var js = zip.GetEntry("document.json")!.Open()) s = JsonSerializer.Deserialize<DocState>(js, ProjectJson)!;
        for (int i = 0; i < s.Layers.Length; i++)
        {
            var ls = s.Layers[i];
            ls.Pixels = ReadWords(zip, $"{i}.pixels", ls.W * ls.H)!;
            ls.Mask = ReadWords(zip, $"{i}.mask", ls.W * ls.H)!;
            ls.L = new Layer(ls.Name, ls.W, ls.H, ls.Pixels);
        }
        // Restore, as undo uses it, puts back every layer property, the groups, the selection and
        // the active layer, then renders.
        var doc = new Document(s.W, s.H, Path.GetFileNameWithoutExtension(path), "Open");
        doc.Restore(s);
        doc.FilePath = path;
        return doc;
    }

    private static void WriteWords(ZipArchive zip, string name, uint[] a)
    {
        using var s = zip.CreateEntry(name).Open();
        s.Write(MemoryMarshal.AsBytes(a.AsSpan()));
    }

    /// <summary>null when the entry is absent (a layer without a mask).</summary>
    private static uint[]? ReadWords(ZipArchive zip, string name, int n)
    {
        if (zip.GetEntry(name) is not { } e) return null;
        var a = new uint[n];
        using var s = e.Open();
        s.ReadExactly(MemoryMarshal.AsBytes(a.AsSpan()));
        return a;
    }

    private sealed class ColorJson : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => Px.ToColor(r.GetUInt32());
        public override void Write(Utf8JsonWriter w, Color c, JsonSerializerOptions o) => w.WriteNumberValue(Px.FromColor(c));
    }
}
