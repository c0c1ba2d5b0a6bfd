/*
 * Every tool the editor offers, from selection, painting and retouching to text, shapes and view
 * navigation.
 */
namespace IxtaTor.Tools;

public enum Tool
{
    Move,
    MarqueeRect,
    MarqueeEllipse,
    Lasso,
    PolyLasso,
    MagicWand,
    Crop,
    Eyedropper,
    SpotHeal,
    Heal,
    Brush,
    Pencil,
    Clone,
    Eraser,
    Gradient,
    Bucket,
    Blur,
    Sharpen,
    Smudge,
    Dodge,
    Burn,
    Sponge,
    Text,
    ShapeRect,
    ShapeEllipse,
    ShapeLine,
    Hand,
    Zoom,
}
