/*
 * Services a tool draws from the editor: the active document, fore- and background colours,
 * messages, a text canvas, change notification and the document-wide crop.
 */
namespace IxtaTor.Tools;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxtaTor.Core;

public interface IEditorHost
{
    Document? ActiveDoc { get; }
    Color Fg { get; }
    Color Bg { get; }
    void SetFg(Color c);
    void SetBg(Color c);
    void Toast(string msg);
    Canvas TextHost { get; }
    void OnToolStateChanged();
    /// <summary>Crops every layer and the canvas to r as one undo step (the crop tool's apply).</summary>
    void CropTo(Int32Rect r);
}
