/*
 * Builds the window's command buttons and holds its preset colours. TaskBtn returns a ghost-styled
 * button with an icon and a label for the task bar. Btn returns a Secondary- or Primary-styled
 * button for the caller to place. Both put the icon and text in a horizontal panel and make Click
 * run the given action.
 */
using Microsoft.Win32;
using IxtaTor.Core;
using IxtaTor.Tools;
using IxtaTor.UI;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace IxtaTor;

public partial class MainWindow : Window, IEditorHost
{
    // ════════════════════════════ BUTTONS ════════════════════════════════
    Button TaskBtn(string icon, string text, Action a, bool accent = false)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new Ico(icon, 15)
        {
            Margin = new Thickness(0, 0, 7, 0),
            Foreground = accent ? UIx.R<Brush>("AccentGradH") : null // uses the theme accent
        });
        // When not accented, the local null brush is removed so the icon takes its colour from the
        // button style rather than a fixed value.
        if (!accent) sp.Children[0].ClearValue(Ico.ForegroundProperty);
        sp.Children.Add(new TextBlock { Text = text, FontSize = 12 });
        var b = new Button { Content = sp, Style = UIx.R<Style>("Ghost"), Padding = new Thickness(11, 7, 12, 7) };
        b.Click += (_, _) => a();
        return b;
    }
    internal static Button Btn(string? text, string? icon, Action a, bool primary = false)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon != null)
        {
            // Icon-only buttons, where text is null, get no right margin; with a label the icon
            // keeps a 6-unit gap.
            sp.Children.Add(new Ico(icon, 14)
            {
                Margin = new Thickness(0, 0, text == null ? 0 : 6, 0),
                Foreground = primary ? Brushes.White : null
            });
            // Non-primary icons drop the local value and follow the style's foreground, while
            // primary icons stay white.
            if (!primary || icon == null) sp.Children[0].ClearValue(Ico.ForegroundProperty);
        }
        if (text != null) sp.Children.Add(new TextBlock { Text = text });
        var b = new Button
        {
            Content = sp,
            Style = UIx.R<Style>(primary ? "Primary" : "Secondary"),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        b.Click += (_, _) => a();
        return b;
    }
    /// <summary>
    /// Pairs a display name with a tint colour; the last entry holds Transparent instead of a hue.
    /// </summary>
    static readonly (string name, Color c)[] PhotoFilters =
    {
        ("Warming", Color.FromRgb(236, 138, 0)), ("Cooling", Color.FromRgb(0, 109, 255)),
        ("Sepia", Color.FromRgb(172, 122, 51)), ("Red", Color.FromRgb(234, 26, 26)),
        ("Green", Color.FromRgb(25, 201, 25)), ("Violet", Color.FromRgb(155, 60, 255)),
        ("Foreground", Colors.Transparent),
    };
    /// <summary>
    /// Six-digit RGB hex strings, written without a leading '#'.
    /// </summary>
    static readonly string[] SwatchHex =
    {"000000","FFFFFF","FF4D5E","FF9F43","FFD93D","2ED47A","38BDF8","5B8CFF","A46BFF","FF6BD6"};
}
