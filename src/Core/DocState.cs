/*
 * Two data holders with only public fields and no behaviour: one for a single layer's image, mask,
 * adjustment, text, style and shared properties, and one for a whole document's size, layers,
 * Active number, selection and groups.
 */
namespace IxtaTor.Core;

public sealed class LayerState
{
    // image
    public Layer L;
    public uint[] Pixels;
    /// <summary>
    /// Mask is a uint array, unlike DocState.Sel, which is a byte array of the kind Filters.Masked
    /// accepts.
    /// </summary>
    public uint[] Mask;

    // adjustment
    public AdjustmentSpec Adjustment;

    // text
    public TextSpec Text;

    // layer style
    public LayerStyle Style;

    public PsdLayerData Psd;

    // shared
    public string Name;
    public bool Visible;
    public bool Locked;
    public bool MaskEnabled;
    public bool Clipped;
    public double Opacity;
    public double Fill;
    public BlendMode Blend;
    public string Group;
    /// <summary>
    /// Each layer records its own W and H alongside the document's.
    /// </summary>
    public int W;
    public int H;
}

public sealed class DocState
{
    public int W;
    public int H;
    public LayerState[] Layers;
    public int Active;

    public byte[] Sel;

    public Dictionary<string, GroupInfo> Groups;
}
