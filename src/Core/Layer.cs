/*
 * One layer of a document: its pixels, an optional grey mask, its blend and display properties,
 * and what it stands for beyond pixels (adjustment, text, style, PSD source). Pixel and mask
 * arrays are adopted by reference and handed out live, because history snapshots, strokes and
 * undo patches all work on the very arrays the layer holds. Target is the array edits go to: the
 * mask while EditMask is set and a mask exists, else the pixels. Changes reach the layers panel
 * through PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace IxtaTor.Core;

public sealed class Layer : INotifyPropertyChanged
{
    private string _name;
    private uint[] _pixels;
    private uint[]? _mask;
    private bool _visible = true, _locked, _clipped, _maskEnabled = true, _editMask, _active;
    private double _opacity = 1, _fill = 1;
    private BlendMode _blend = BlendMode.Normal;
    private string? _group = "";
    private AdjustmentSpec? _adjustment;
    private TextSpec? _text;
    private LayerStyle? _style;
    private BitmapSource? _thumb, _maskThumb;

    /// <summary>px null (adjustment layers) gives transparent pixels of the given size.</summary>
    public Layer(string name, int w, int h, uint[]? px = null)
    {
        _name = name; Width = w; Height = h;
        _pixels = px ?? new uint[w * h];
    }

    /// <summary>255 reveals, 0 hides.</summary>
    public static uint[] NewMask(int w, int h, byte value)
    {
        var m = new uint[w * h];
        Array.Fill(m, Masks.Gray(value));
        return m;
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public uint[] Pixels => _pixels;
    public uint[]? Mask => _mask;
    public bool HasMask => _mask != null;

    public void SetPixels(uint[] px, int w, int h) { _pixels = px; Width = w; Height = h; }

    /// <summary>null removes the mask.</summary>
    public void SetMask(uint[]? mask)
    {
        _mask = mask;
        if (mask == null) EditMask = false;
        OnChanged(nameof(Mask)); OnChanged(nameof(HasMask));
    }

    public uint[] Target => _editMask && _mask != null ? _mask : _pixels;

    /// <summary>Puts buf in Target's place: true for new content, false when the untouched original goes back.</summary>
    public void SetTarget(uint[] buf, bool changed)
    {
        if (_editMask && _mask != null) _mask = buf; else _pixels = buf;
    }

    public string Name { get => _name; set { _name = value; OnChanged(); } }
    public bool Visible { get => _visible; set { _visible = value; OnChanged(); } }
    public bool Locked { get => _locked; set { _locked = value; OnChanged(); } }
    public bool Clipped { get => _clipped; set { _clipped = value; OnChanged(); } }
    public bool MaskEnabled { get => _maskEnabled; set { _maskEnabled = value; OnChanged(); } }
    public bool EditMask { get => _editMask; set { _editMask = value; OnChanged(); } }
    public bool IsActive { get => _active; set { _active = value; OnChanged(); } }
    /// <summary>0–1.</summary>
    public double Opacity { get => _opacity; set { _opacity = value; OnChanged(); } }
    /// <summary>0–1: the content's opacity under its effects.</summary>
    public double Fill { get => _fill; set { _fill = value; OnChanged(); } }
    public BlendMode Blend { get => _blend; set { _blend = value; OnChanged(); OnChanged(nameof(BlendName)); } }
    public string BlendName => BlendModeInfo.Name(_blend);
    /// <summary>'/'-joined group path; "" is no group.</summary>
    public string? Group { get => _group; set { _group = value; OnChanged(); } }

    public AdjustmentSpec? Adjustment { get => _adjustment; set { _adjustment = value; OnChanged(); OnChanged(nameof(IsAdjustment)); OnChanged(nameof(AdjustIcon)); } }
    public bool IsAdjustment => _adjustment != null;
    public bool IsAdjustmentLike => IsAdjustment || Psd?.UnrenderedAdjustment == true;
    public string? AdjustIcon => _adjustment?.Icon;
    public TextSpec? Text { get => _text; set { _text = value; OnChanged(); OnChanged(nameof(IsText)); } }
    public bool IsText => _text != null;
    public LayerStyle? Style { get => _style; set { _style = value; OnChanged(); } }
    public PsdLayerData? Psd { get; set; }

    /// <summary>The row's pixel and mask thumbnails.</summary>
    public BitmapSource? Thumb { get => _thumb; private set { _thumb = value; OnChanged(); } }
    public BitmapSource? MaskThumb { get => _maskThumb; private set { _maskThumb = value; OnChanged(); } }

    public void RefreshThumbnail(int size = 56)
    {
        Thumb = ThumbnailMaker.Make(_pixels, Width, Height, size, true);
        MaskThumb = _mask == null ? null : ThumbnailMaker.Make(_mask, Width, Height, size, true);
    }

    /// <summary>Tells the panel that derived details (kind, style, group state) changed.</summary>
    public void NotifyInfo() => OnChanged(string.Empty);

    /// <summary>Deep copy of pixels and mask; Text and Adjustment stay the same (immutable) objects.</summary>
    public Layer CloneDeep(string? name = null) => new(name ?? _name, Width, Height, (uint[])_pixels.Clone())
    {
        _mask = (uint[]?)_mask?.Clone(),
        _visible = _visible, _locked = _locked, _clipped = _clipped, _maskEnabled = _maskEnabled, _editMask = _editMask,
        _opacity = _opacity, _fill = _fill, _blend = _blend, _group = _group,
        _adjustment = _adjustment, _text = _text, _style = _style,
        Psd = Psd?.CloneForCopy(), _thumb = _thumb, _maskThumb = _maskThumb,
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
