/*
 * Builds and refreshes the tool palette and the colour well in code, not markup. When the active
 * tool in Ctl.Tool changes, OnToolChanged makes the tool's group remember it, then refreshes every
 * palette button's checked state, icon and tooltip and the option-bar name, icon and hint.
 * ShowToolFlyout writes a chosen tool into both the group and Ctl.Tool. The colour well shares
 * _fg, _bg and _editingBg with the Picker, so every change to them is followed by UpdateColorWell
 * or a Picker.SetColor call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using IxtaTor.UI;
using IxtaTor.Tools;

namespace IxtaTor;

public partial class MainWindow : Window, IEditorHost
{
    /// <summary>
    /// Rebuilds the whole tooltip from the group's current tool each time it is called, so it stays
    /// correct after the group's tool changes. The key shortcut appears as a small badge beside the
    /// name, and the "hold or right-click" line is added only when the group has more than one
    /// tool.
    /// </summary>
    static void UpdateToolTip(ToggleButton b, ToolGroup g)
    {
        var sp = new StackPanel();
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(new TextBlock { Text = ToolInfo.Name(g.Current), FontWeight = FontWeights.SemiBold });
        top.Children.Add(new Border { Background = UIx.R<Brush>("Bg4"), CornerRadius = new CornerRadius(4), Padding = new Thickness(5,0,5,0), Margin = new Thickness(8,0,0,0), Child = new TextBlock { Text = g.Key.ToString(), FontSize = 11 } });
        sp.Children.Add(top);
        sp.Children.Add(new TextBlock { Text = ToolInfo.Hint(g.Current), Foreground = UIx.R<Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(0,3,0,0), MaxWidth = 260, TextWrapping = TextWrapping.Wrap });
        if (g.Tools.Length > 1) sp.Children.Add(new TextBlock { Text = "Hold or right-click for more", Foreground = UIx.R<Brush>("Text3"), FontSize = 11, Margin = new Thickness(0,3,0,0), FontStyle = FontStyles.Italic });
        b.ToolTip = sp;
        ToolTipService.SetPlacement(b, PlacementMode.Right);
        ToolTipService.SetInitialShowDelay(b, 450);
    }

    /// <summary>
    /// Lists every tool in the group and checks the item that matches the active tool. Choosing an
    /// item sets the group's remembered tool first and then Ctl.Tool.
    /// </summary>
    void ShowToolFlyout(ToolGroup g, ToggleButton b)
    {
        var cm = new ContextMenu { PlacementTarget = b, Placement = PlacementMode.Right };
        foreach (var t in g.Tools) { var tool = t;
            cm.Items.Add(UIx.Item(ToolInfo.Name(t), () => { g.Current = tool; Ctl.Tool = tool; }, g.Key.ToString(), ToolInfo.Icon(t), Ctl.Tool == t)); }
        cm.IsOpen = true;
    }

    /// <summary>
    /// Marking the group's Current before the loop makes each button show the last tool used in its
    /// group, not the group's first tool.
    /// </summary>
    void OnToolChanged()
    {
        var t = Ctl.Tool;
        var grp = ToolInfo.GroupOf(t);
        grp.Current = t;
        foreach (var (g, b) in _toolButtons)
        {
            // Compares by reference, so only the one button whose group object owns the active
            // tool stays checked.
            b.IsChecked = ReferenceEquals(g, grp);
            if (b.Content is Ico ic) ic.Kind = ToolInfo.Icon(g.Current);
            UpdateToolTip(b, g);
        }
        OptToolIcon.Kind = ToolInfo.Icon(t);
        OptToolName.Text = ToolInfo.Name(t);
        StatusHint.Text = ToolInfo.Hint(t);
        BuildOptions();
    }

    /// <summary>
    /// Places two 28-pixel swatches in a 46-pixel grid so they overlap, with foreground at top-left
    /// and background at bottom-right. Clicking a swatch chooses which colour the Picker edits and
    /// loads that colour into it.
    /// </summary>
    void BuildColorWell()
    {
        var col = new Grid { Width = 46, Height = 46 };
        _bgSwatch = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8), BorderBrush = UIx.R<Brush>("Line2"), BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Background color" };
        _fgSwatch = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8), BorderBrush = Brushes.White, BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Foreground color", Effect = UIx.R<System.Windows.Media.Effects.Effect>("ShadowSmall") };
        _fgSwatch.MouseLeftButtonDown += (_, _) => { _editingBg = false; Picker.SetColor(_fg); UpdateColorWell(); };
        _bgSwatch.MouseLeftButtonDown += (_, _) => { _editingBg = true; Picker.SetColor(_bg); UpdateColorWell(); };
        col.Children.Add(_bgSwatch); col.Children.Add(_fgSwatch);
        ColorWell.Children.Add(col);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        var sw = new Button { Style = UIx.R<Style>("IconBtn"), Width = 22, Height = 22, Content = new Ico("swap", 13), ToolTip = "Swap colors (X)" };
        // After the swap the Picker reloads the slot being edited. For example, with red
        // foreground, blue background and foreground selected, the Picker then shows blue.
        sw.Click += (_, _) => { var t = _fg; SetFg(_bg); SetBg(t); Picker.SetColor(_editingBg ? _bg : _fg); };
        var rst = new Button { Style = UIx.R<Style>("IconBtn"), Width = 22, Height = 22, ToolTip = "Default colors (D)" };
        var dg = new Grid { Width = 12, Height = 12 };
        dg.Children.Add(new System.Windows.Shapes.Rectangle { Width=8,Height=8,Fill=Brushes.White, HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom});
        dg.Children.Add(new System.Windows.Shapes.Rectangle { Width=8,Height=8,Fill=Brushes.Black,Stroke=Brushes.White,StrokeThickness=1, HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top});
        rst.Content = dg;
        // Resets to black foreground and white background, then re-syncs the Picker in the same
        // way as the swap button.
        rst.Click += (_, _) => { SetFg(Colors.Black); SetBg(Colors.White); Picker.SetColor(_editingBg ? _bg : _fg); };
        row.Children.Add(rst); row.Children.Add(sw);
        ColorWell.Children.Add(row);
        UpdateColorWell();
    }
    /// <summary>
    /// Marks the swatch being edited with a white border and raises it to the top through z-order,
    /// so it is drawn over the other swatch.
    /// </summary>
    void UpdateColorWell()
    {
        // Returns early if this runs before BuildColorWell has created the swatches.
        if (_fgSwatch == null) return;
        _fgSwatch.Background = new SolidColorBrush(_fg);
        _bgSwatch!.Background = new SolidColorBrush(_bg);
        _fgSwatch.BorderBrush = _editingBg ? UIx.R<Brush>("Line2") : Brushes.White;
        _bgSwatch.BorderBrush = _editingBg ? Brushes.White : UIx.R<Brush>("Line2");
        Panel.SetZIndex(_fgSwatch, _editingBg ? 0 : 1);
        Panel.SetZIndex(_bgSwatch, _editingBg ? 1 : 0);
    }
}
