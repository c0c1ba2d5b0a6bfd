/*
 * Display names of the blend modes and their menu sections (a separator goes between groups).
 */
namespace IxtaTor.Core;

public static class BlendModeInfo
{
    public static readonly BlendMode[][] Groups =
    {
        new[] { BlendMode.Normal },
        new[] { BlendMode.Darken, BlendMode.Multiply, BlendMode.ColorBurn, BlendMode.LinearBurn },
        new[] { BlendMode.Lighten, BlendMode.Screen, BlendMode.ColorDodge, BlendMode.LinearDodge },
        new[] { BlendMode.Overlay, BlendMode.SoftLight, BlendMode.HardLight, BlendMode.VividLight, BlendMode.LinearLight, BlendMode.PinLight },
        new[] { BlendMode.Difference, BlendMode.Exclusion, BlendMode.Subtract, BlendMode.Divide },
        new[] { BlendMode.Hue, BlendMode.Saturation, BlendMode.Color, BlendMode.Luminosity },
    };

    /// <summary>"ColorBurn" reads "Color Burn".</summary>
    public static string Name(BlendMode m) => System.Text.RegularExpressions.Regex.Replace(m.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
}
