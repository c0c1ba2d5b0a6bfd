/*
 * What the new-document dialog hands back: the document's name, pixel size and background colour
 * (Transparent for a transparent background).
 */
using System.Windows.Media;

namespace IxtaTor.UI;

public sealed class NewDocResult
{
    public string Name { get; set; } = "Untitled";
    public int Width { get; set; }
    public int Height { get; set; }
    public Color Background { get; set; }
}
