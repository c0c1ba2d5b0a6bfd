/*
 * Kinds of control for editing a parameter: slider, checkbox, choice list or curve.
 */
namespace IxtaTor.UI;

public enum ParamKind
{
    Slider,
    Check,
    Choice,
    Curve,
}
