/*
 * Kinds of brush stroke: painting, erasing, repair and retouching.
 */
namespace IxtaTor.Core;

public enum StrokeKind
{
    Paint,
    Pencil,
    Erase,
    Clone,
    Heal,
    SpotHeal,
    Blur,
    Sharpen,
    Smudge,
    Dodge,
    Burn,
    Sponge,
}
