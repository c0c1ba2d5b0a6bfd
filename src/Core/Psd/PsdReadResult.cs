/*
 * What PsdReader.Read hands back: the header fields of the file, the flattened composite, the
 * document built from the layer records and the import notes that ShowPsdInfo lists. In
 * composite-only mode (placing a PSD as a layer) no document is built and Doc stays null.
 */
namespace IxtaTor.Core.Psd;

public sealed class PsdReadResult
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Depth { get; set; }
    public int ColorMode { get; set; }
    // 1 for PSD, 2 for PSB.
    public int Version { get; set; }
    public int Channels { get; set; }
    public int LayerRecordCount { get; set; }

    /// <summary>The merged image; null when the file has none that can be used.</summary>
    public uint[]? Composite { get; set; }

    /// <summary>The layered document; null in composite-only mode.</summary>
    public Document Doc { get; set; } = null!;

    /// <summary>Import notes: what did not come in exactly as it was.</summary>
    public List<string> Warnings { get; } = new();
}
