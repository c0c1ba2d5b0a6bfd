/*
 * The themed modal dialog every dialog of the editor is built on: a header with the title and an
 * optional subtitle, a body the caller sets, and a footer with the caller's buttons on the right
 * and an optional panel on the left. The window has no system frame; the header drags it and
 * Escape closes it without a result. A button runs only its own action, so an action that finds
 * bad input can leave the dialog open. The statics are the stock alert, confirm, prompt and
 * save-before-closing questions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxtaTor.UI;

public class SkyDialog : Window
{
    readonly ContentControl _body = new() { Margin = new Thickness(22, 6, 22, 18) };
    readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    readonly DockPanel _footer = new() { Margin = new Thickness(22, 0, 22, 18) };

    public SkyDialog(Window owner, string title, string? subtitle)
    {
        Owner = owner;
        Title = title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = UIx.R<Brush>("Bg1");
        BorderBrush = UIx.R<Brush>("Line2");
        BorderThickness = new Thickness(1);
        Foreground = UIx.R<Brush>("Text");

        var header = new StackPanel { Margin = new Thickness(22, 18, 22, 12), Background = Brushes.Transparent };
        header.Children.Add(new TextBlock { Text = title, Style = UIx.R<Style>("H2") });
        if (!string.IsNullOrEmpty(subtitle))
            header.Children.Add(UIx.Label(subtitle, 12, "Text3"));
        header.MouseLeftButtonDown += (_, _) => DragMove();
        DockPanel.SetDock(header, Dock.Top);

        DockPanel.SetDock(_buttons, Dock.Right);
        _footer.Children.Add(_buttons);
        DockPanel.SetDock(_footer, Dock.Bottom);

        var root = new DockPanel();
        root.Children.Add(header);
        root.Children.Add(_footer);
        root.Children.Add(_body);
        Content = root;
        // Escape leaves DialogResult unset, which ShowDialog reports as false.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
    }

    public UIElement Body { set => _body.Content = value; }

    /// <summary>The button added with isDefault; Enter presses it.</summary>
    public Button? DefaultButton { get; private set; }

    public void AddButton(string text, bool isDefault, Action onClick)
    {
        var b = new Button
        {
            Content = text, IsDefault = isDefault, MinWidth = 84, Margin = new Thickness(8, 0, 0, 0),
            Style = UIx.R<Style>(isDefault ? "Primary" : "Secondary")
        };
        b.Click += (_, _) => onClick();
        if (isDefault) DefaultButton = b;
        _buttons.Children.Add(b);
    }

    /// <summary>Fills the footer's left side, beside the buttons.</summary>
    public void AddFooterLeft(UIElement e) => _footer.Children.Add(e);

    static TextBlock Message(string message) => new()
    {
        Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 440, FontSize = 13, Foreground = UIx.R<Brush>("Text2")
    };

    public static void Alert(Window owner, string title, string message)
    {
        var d = new SkyDialog(owner, title, null);
        // A long report scrolls instead of growing past the screen.
        d.Body = new ScrollViewer { Content = Message(message), MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        d.AddButton("OK", true, () => d.DialogResult = true);
        d.ShowDialog();
    }

    /// <summary>True when the first (yes) button was chosen.</summary>
    public static bool Confirm(Window owner, string title, string message, string yesText, string noText)
    {
        var d = new SkyDialog(owner, title, null) { Body = Message(message) };
        d.AddButton(noText, false, () => d.DialogResult = false);
        d.AddButton(yesText, true, () => d.DialogResult = true);
        return d.ShowDialog() == true;
    }

    /// <summary>The entered text, or null when cancelled.</summary>
    public static string? Prompt(Window owner, string title, string label, string initialText)
    {
        var d = new SkyDialog(owner, title, null);
        var box = new TextBox { Text = initialText, Width = 320, Margin = new Thickness(0, 6, 0, 0) };
        var body = new StackPanel();
        body.Children.Add(UIx.Label(label, 12, "Text3"));
        body.Children.Add(box);
        d.Body = body;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton("OK", true, () => d.DialogResult = true);
        d.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return d.ShowDialog() == true ? box.Text : null;
    }

    /// <summary>Closing the prompt without a choice counts as Cancel.</summary>
    public static SaveChoice AskSave(Window owner, string docTitle)
    {
        var d = new SkyDialog(owner, "Save changes?", null) { Body = Message($"Save the changes to “{docTitle}” before closing?") };
        var r = SaveChoice.Cancel;
        d.AddButton("Don't save", false, () => { r = SaveChoice.DontSave; d.DialogResult = true; });
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton("Save", true, () => { r = SaveChoice.Save; d.DialogResult = true; });
        d.ShowDialog();
        return r;
    }
}
