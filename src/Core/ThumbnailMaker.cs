/*
 * Small previews of straight-alpha images for the tab strip, the layer rows and the navigator: a
 * box-filtered copy that fits maxSide, left transparent (the callers draw their own checkerboard).
 */
using System.Windows.Media.Imaging;

namespace IxtaTor.Core;

public static class ThumbnailMaker
{
    /// <summary>freeze: hand out a frozen bitmap, usable from any thread.</summary>
    public static BitmapSource Make(uint[] px, int w, int h, int maxSide, bool freeze)
    {
        var small = ImageIO.MakeThumbPixels(px, w, h, maxSide, out int tw, out int th);
        var bmp = ImageIO.ToBitmapSource(small, tw, th);
        if (freeze && !bmp.IsFrozen) bmp.Freeze();
        return bmp;
    }
}
