using System;
using System.Windows;
using System.Windows.Media;
using static IxtaTor.UI.UIx;

namespace IxtaTor.UI;

public static class InfoDialogs
{
    public static void Shortcuts(Window owner)
    {
        var d = new SkyDialog(owner, "Keyboard shortcuts", "Work faster in Sky Photo");
        (string, string)[] all =
        {
            ("V", "Move"), ("M", "Marquee (Shift+M cycles)"), ("L", "Lasso"), ("W", "Magic Wand"), ("C", "Crop"), ("I", "Eyedropper"),
            ("J", "Spot Healing / Healing Brush"), ("B", "Brush / Pencil"), ("S", "Clone Stamp"), ("E", "Eraser"), ("G", "Gradient / Bucket"),
            ("R", "Blur / Sharpen / Smudge"), ("O", "Dodge / Burn / Sponge"), ("T", "Type"), ("U", "Shapes"), ("H / Space", "Hand"), ("Z", "Zoom"),
            ("[  ]", "Brush size"), ("Shift [  ]", "Brush hardness"), ("1 – 0", "Tool opacity"), ("X", "Swap colors"), ("D", "Default colors"),
            ("Ctrl Z", "Undo"), ("Ctrl Shift Z / Ctrl Y", "Redo"), ("Ctrl N / O / S", "New / Open / Save"), ("Ctrl Shift S", "Save as"), ("Ctrl Alt E", "Export"),
            ("Ctrl T", "Free transform"), ("Ctrl A / D", "Select all / Deselect"), ("Ctrl Shift I", "Invert selection"), ("Ctrl J", "Duplicate layer"),
            ("Ctrl Shift N", "New layer"), ("Ctrl E", "Merge down"), ("Ctrl Shift E", "Merge visible"), ("Ctrl G", "Put layer in a group"), ("Ctrl Alt G", "Clipping mask"),
            ("Shift F5", "Content-Aware Fill"), ("Shift click mask", "Disable mask"), ("Ctrl C / X / V", "Copy / Cut / Paste"), ("Delete", "Clear selection"),
            ("Alt Backspace", "Fill with foreground"), ("Ctrl L", "Levels"), ("Ctrl M", "Curves"), ("Ctrl U", "Hue / Saturation"), ("Ctrl B", "Color balance"),
            ("Ctrl I", "Invert"), ("Ctrl Shift U", "Desaturate"), ("Ctrl + / –", "Zoom in / out"), ("Ctrl 0", "Fit on screen"), ("Ctrl 1", "100%"), ("Tab", "Hide panels")
        };
        // A UniformGrid fills row by row, so entries alternate columns: entry 0 goes left, entry 1
        // right, and entry 2 starts the next row on the left.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Width = 640 };
        foreach (var (k, v) in all)
        {
            var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 18, 8) };
            var chip = new System.Windows.Controls.Border { Background = R<Brush>("Bg3"), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3), BorderBrush = R<Brush>("Line2"), BorderThickness = new Thickness(1),
                Child = new System.Windows.Controls.TextBlock { Text = k, FontSize = 11.5, Foreground = R<Brush>("Text") } };
            // A DockPanel lets its last child fill the space left over, so the key chip is docked
            // right and added first, and the description added after it takes the rest of the row.
            System.Windows.Controls.DockPanel.SetDock(chip, System.Windows.Controls.Dock.Right);
            row.Children.Add(chip);
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = v, Foreground = R<Brush>("Text2"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
            grid.Children.Add(row);
        }
        // MaxHeight caps the list at 520 px and lets it scroll, so the long table does not stretch
        // the dialog past the screen.
        d.Body = new System.Windows.Controls.ScrollViewer { Content = grid, MaxHeight = 520, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        // Close is the default button and is the only way to end the dialog besides closing the
        // window.
        d.AddButton("Close", true, () => d.DialogResult = true);
        d.ShowDialog();
    }

    public static void About(Window owner)
    {
        // A null subtitle is passed because the body itself shows the name and version.
        var d = new SkyDialog(owner, "About", null);
        var body = new System.Windows.Controls.StackPanel { Width = 380, HorizontalAlignment = HorizontalAlignment.Center };
        // The pack URI loads the logo from the application's own resources instead of a file on
        // disk.
        var logo = new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")), Width = 88, Height = 88, Margin = new Thickness(0, 4, 0, 14) };
        body.Children.Add(logo);
        body.Children.Add(new System.Windows.Controls.TextBlock { Text = "IxtaTor", Style = R<Style>("H1"), HorizontalAlignment = HorizontalAlignment.Center, FontSize = 26 });
        body.Children.Add(new System.Windows.Controls.TextBlock { Text = "Sky Photo editor · version 1.1.0", Foreground = R<Brush>("Text3"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 16) });
        body.Children.Add(new System.Windows.Controls.TextBlock { Text = "A fast, layered photo editor with 28 tools, layer masks, adjustment layers, clipping masks, editable text, content-aware healing, 23 blend modes and full Photoshop PSD open/save — built natively for Windows in C# / WPF.", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = R<Brush>("Text2"), FontSize = 12.5, LineHeight = 19 });
        body.Children.Add(new System.Windows.Controls.TextBlock { Text = "© 2026 Sky", Foreground = R<Brush>("Text3"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0), FontSize = 11.5 });
        d.Body = body;
        d.AddButton("Close", true, () => d.DialogResult = true);
        d.ShowDialog();
    }
}
