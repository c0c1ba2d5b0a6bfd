/*
 * A named icon element: Kind keys into the icon set, the size fixes a square box and Thickness is
 * the stroke width. Deriving from Control makes Foreground inherited, so an icon without a local
 * brush takes its colour from the button or menu around it. The icon shapes themselves are not
 * part of this tree, so the element draws a blank placeholder of its size.
 */
using System.Windows.Controls;

namespace IxtaTor.UI;

public sealed class Ico : Control
{
    public string Kind { get; set; } = "";
    public double Thickness { get; set; } = 1.6;

    public Ico() : this("", 16) { }

    public Ico(string kind, double size)
    {
        Kind = kind;
        Width = Height = size;
        Focusable = false;
        IsTabStop = false;
    }
}
