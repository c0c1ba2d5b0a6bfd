/*
 * Services a tool draws from the editor: the active document, fore- and background colours,
 * messages, a text canvas and change notification.
 */
namespace IxtaTor.Tools;

using System.Windows.Controls;
using System.Windows.Media;
using IxtaTor.Core;

public interface IEditorHost
{
    Document ActiveDoc { get; }
    Color Fg { get; }
    Color Bg { get; }
    void SetFg(Color c);
    void SetBg(Color c);
    void Toast(string msg);
    Canvas TextHost { get; }
    void OnToolStateChanged();
}
