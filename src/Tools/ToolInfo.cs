/*
 * Maps each Tool value to its toolbox group, display name, icon key, usage hint and whether it
 * uses the brush size and hardness controls. Groups holds the toolbox layout as an ordered array
 * of ToolGroup entries, each with a short id, a shortcut Key and the tools it contains, and
 * GroupOf searches that array so group membership is defined in one place. Name, Icon and Hint are
 * independent switch expressions, each with a fallback for any Tool value it does not list: the
 * enum's ToString, the "more" icon key, and an empty hint. Several tools share one hint string, so
 * editing it changes the text for all of them; for example, both marquee tools use the same hint.
 * IsBrushLike is a separate fixed set, so a new painting tool must be added there before it
 * responds to size and hardness. The class holds no state other than the Groups array.
 */
using System.Linq;
using System.Windows.Input;

namespace IxtaTor.Tools;

/// <summary>Single source of truth for the tool taxonomy — name, icon, hint and which toolbox group each tool belongs to.</summary>
public static class ToolInfo
{
    /// <summary>
    /// Entries keep the order written here, and each one passes a short id, its shortcut key and
    /// the tools in that group; for example, the "blur" group on R holds Blur, Sharpen and Smudge.
    /// GroupOf calls First on this array, so a Tool missing from every group makes it throw
    /// InvalidOperationException, and a tool listed in two groups would resolve to the earlier one.
    /// As written, each tool appears in exactly one group and every key is distinct, so each tool
    /// maps to one group and each group has its own shortcut.
    /// </summary>
    public static readonly ToolGroup[] Groups =
    {
        new("move",       Key.V, new[] { Tool.Move }),
        new("marquee",    Key.M, new[] { Tool.MarqueeRect, Tool.MarqueeEllipse }),
        new("lasso",      Key.L, new[] { Tool.Lasso, Tool.PolyLasso }),
        new("wand",       Key.W, new[] { Tool.MagicWand }),
        new("crop",       Key.C, new[] { Tool.Crop }),
        new("eyedropper", Key.I, new[] { Tool.Eyedropper }),
        new("heal",       Key.J, new[] { Tool.SpotHeal, Tool.Heal }),
        new("brush",      Key.B, new[] { Tool.Brush, Tool.Pencil }),
        new("clone",      Key.S, new[] { Tool.Clone }),
        new("eraser",     Key.E, new[] { Tool.Eraser }),
        new("fill",       Key.G, new[] { Tool.Gradient, Tool.Bucket }),
        new("blur",       Key.R, new[] { Tool.Blur, Tool.Sharpen, Tool.Smudge }),
        new("dodge",      Key.O, new[] { Tool.Dodge, Tool.Burn, Tool.Sponge }),
        new("text",       Key.T, new[] { Tool.Text }),
        new("shape",      Key.U, new[] { Tool.ShapeRect, Tool.ShapeEllipse, Tool.ShapeLine }),
        new("hand",       Key.H, new[] { Tool.Hand }),
        new("zoom",       Key.Z, new[] { Tool.Zoom }),
    };

    /// <summary>The toolbox group a tool belongs to.</summary>
    public static ToolGroup GroupOf(Tool t) => Groups.First(g => g.Tools.Contains(t));

    /// <summary>Display name for options / status / menus.</summary>
    public static string Name(Tool t) => t switch
    {
        Tool.Move => "Move", Tool.MarqueeRect => "Rectangular Marquee", Tool.MarqueeEllipse => "Elliptical Marquee",
        Tool.Lasso => "Lasso", Tool.PolyLasso => "Polygonal Lasso", Tool.MagicWand => "Magic Wand", Tool.Crop => "Crop",
        Tool.Eyedropper => "Eyedropper", Tool.SpotHeal => "Spot Healing Brush", Tool.Heal => "Healing Brush",
        Tool.Brush => "Brush", Tool.Pencil => "Pencil", Tool.Clone => "Clone Stamp", Tool.Eraser => "Eraser",
        Tool.Gradient => "Gradient", Tool.Bucket => "Paint Bucket", Tool.Blur => "Blur", Tool.Sharpen => "Sharpen",
        Tool.Smudge => "Smudge", Tool.Dodge => "Dodge", Tool.Burn => "Burn", Tool.Sponge => "Sponge", Tool.Text => "Type",
        Tool.ShapeRect => "Rectangle", Tool.ShapeEllipse => "Ellipse", Tool.ShapeLine => "Line", Tool.Hand => "Hand", Tool.Zoom => "Zoom",
        _ => t.ToString()
    };

    /// <summary>Key into <c>Icons</c> for this tool.</summary>
    public static string Icon(Tool t) => t switch
    {
        Tool.Move => "move", Tool.MarqueeRect => "marquee", Tool.MarqueeEllipse => "ellipse-marquee", Tool.Lasso => "lasso",
        Tool.PolyLasso => "polylasso", Tool.MagicWand => "wand", Tool.Crop => "crop", Tool.Eyedropper => "eyedropper",
        Tool.SpotHeal => "spotheal", Tool.Heal => "heal", Tool.Brush => "brush", Tool.Pencil => "pencil",
        Tool.Clone => "clone", Tool.Eraser => "eraser", Tool.Gradient => "gradient", Tool.Bucket => "bucket",
        Tool.Blur => "blur", Tool.Sharpen => "sharpen", Tool.Smudge => "smudge", Tool.Dodge => "dodge", Tool.Burn => "burn",
        Tool.Sponge => "sponge", Tool.Text => "text", Tool.ShapeRect => "rect", Tool.ShapeEllipse => "ellipse",
        Tool.ShapeLine => "line", Tool.Hand => "hand", Tool.Zoom => "zoom", _ => "more"
    };

    /// <summary>One-line instructions for the active tool.</summary>
    public static string Hint(Tool t) => t switch
    {
        Tool.Move => "Drag to move the layer or selection · Ctrl+T free transform",
        Tool.MarqueeRect or Tool.MarqueeEllipse => "Drag to select · Shift add · Alt subtract · Shift-drag constrains",
        Tool.Lasso => "Draw around an area to select it",
        Tool.PolyLasso => "Click to add points · double-click or Enter to close · Backspace removes a point",
        Tool.MagicWand => "Click to select similar colors · Shift add · Alt subtract",
        Tool.Crop => "Drag to set the crop · Enter to apply · Esc to cancel",
        Tool.Eyedropper => "Click to pick the foreground color · Alt-click for background",
        Tool.SpotHeal => "Paint over blemishes or objects — they disappear when you release",
        Tool.Heal => "Alt-click to set the source, then paint over blemishes",
        Tool.Clone => "Alt-click to set the source, then paint to clone",
        Tool.Brush or Tool.Pencil => "Paint · [ ] change size · Alt-click picks a color · Shift-click draws a straight line",
        Tool.Eraser => "Erase to transparency · [ ] change size",
        Tool.Gradient => "Drag to draw a gradient · Shift snaps to 45°",
        Tool.Bucket => "Click to fill similar colors",
        Tool.Blur or Tool.Sharpen or Tool.Smudge => "Paint to soften, crisp up or push pixels",
        Tool.Dodge or Tool.Burn or Tool.Sponge => "Paint to lighten, darken or change saturation",
        Tool.Text => "Click to place text · Ctrl+Enter to commit · Esc to cancel",
        Tool.ShapeRect or Tool.ShapeEllipse or Tool.ShapeLine => "Drag to draw a shape on a new layer · Shift constrains",
        Tool.Hand => "Drag to pan · hold Space with any tool",
        Tool.Zoom => "Click to zoom in · Alt-click to zoom out · or use the mouse wheel",
        _ => ""
    };

    /// <summary>Tools that respond to the size and hardness controls.</summary>
    public static bool IsBrushLike(Tool t) => t is Tool.SpotHeal or Tool.Heal or Tool.Brush or Tool.Pencil or Tool.Clone or Tool.Eraser
        or Tool.Blur or Tool.Sharpen or Tool.Smudge or Tool.Dodge or Tool.Burn or Tool.Sponge;
}
