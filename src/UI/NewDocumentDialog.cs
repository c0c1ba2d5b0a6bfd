/*
 * Builds a modal dialog that collects a new document's name, pixel size and background colour,
 * returning them as a NewDocResult, or null on cancel. Preset and clipboard sizes become toggle
 * cards in a scrolling wrap panel. Clicking a card writes its size into the width and height
 * boxes, whose TextChanged handlers redraw a scaled preview and a megapixel label. The Create
 * button validates those boxes, fills the captured result variable and closes the dialog. The file
 * also declares adjustment parameter definitions built by factory methods, and a value context
 * whose lookups fall back to zero.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Media;

namespace IxtaTor.UI;
public static class NewDocumentDialog
{
    public record Preset(string Name, string Group, int W, int H);
    public static readonly Preset[] Presets =
    {
        new("Full HD","Screen",1920,1080), new("4K UHD","Screen",3840,2160),
        new("YouTube Thumbnail","Social",1280,720), new("Instagram Post","Social",1080,1080),
        new("Instagram Portrait","Social",1080,1350), new("Story / Reel","Social",1080,1920),
        new("X / Twitter Header","Social",1500,500), new("Desktop Wallpaper","Screen",2560,1440),
        new("A4 Print (300 ppi)","Print",2480,3508), new("Photo 6×4 (300 ppi)","Print",1800,1200),
        new("Icon 1024","Design",1024,1024), new("Banner","Design",1200,400),
    };

    // Thumbnail of an aspect ratio, scaled into a `box` square
    public static Border PresetThumb(int w, int h, double box, bool highlight = false)
    {
        // k fits the longer side to the box. For example, 1920×1080 in a 120 box gives k = 0.0625,
        // so the thumbnail is 120×67.5.
        double k = box / Math.Max(w, h);
        // The 10-pixel floor keeps extreme ratios visible. A 20000×1 size would otherwise be drawn
        // under one pixel high.
        return new Border { Width = Math.Max(10, w * k), Height = Math.Max(10, h * k),
            CornerRadius = new CornerRadius(4),
            Background = highlight ? UIx.R<Brush>("AccentGrad") : new LinearGradientBrush(Color.FromRgb(43, 49, 62), Color.FromRgb(29, 33, 42), 45),
            BorderBrush = UIx.R<Brush>("Line2"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    public static NewDocResult Show(Window owner, Color fg, int? clipW = null, int? clipH = null)
    {
        var d = new SkyDialog(owner, "New document", "Pick a preset or set a custom size");
        NewDocResult result = null;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(560) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });

        var wrap = new WrapPanel { ItemWidth = 136, ItemHeight = 132 };
        grid.Children.Add(new ScrollViewer { Content = wrap, Height = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var right = new StackPanel { }; Grid.SetColumn(right, 2); grid.Children.Add(right);

        var name = new TextBox { Text = "Untitled" };
        var wbox = new TextBox { Text = "1920" };
        var hbox = new TextBox { Text = "1080" };
        // Set by the segment group's callback and read only by Create. Indices 0 to 2 map to
        // white, black and transparent, and any other index maps to the fg argument.
        int bgIndex = 0;
        right.Children.Add(UIx.Label("Name", 12, "Text3")); name.Margin = new Thickness(0, 6, 0, 14); right.Children.Add(name);
        var dims = new Grid();
        dims.ColumnDefinitions.Add(new ColumnDefinition()); dims.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        dims.ColumnDefinitions.Add(new ColumnDefinition());
        var leftCol = new StackPanel(); leftCol.Children.Add(UIx.Label("Width (px)", 12, "Text3"));
        wbox.Margin = new Thickness(0, 6, 0, 0); leftCol.Children.Add(wbox);
        var rightCol = new StackPanel(); rightCol.Children.Add(UIx.Label("Height (px)", 12, "Text3"));
        hbox.Margin = new Thickness(0, 6, 0, 0); rightCol.Children.Add(hbox); Grid.SetColumn(rightCol, 2);
        dims.Children.Add(leftCol); dims.Children.Add(rightCol);
        right.Children.Add(dims);

        // preview + dims label
        var preview = new Border { Height = 150, Margin = new Thickness(0, 18, 0, 0), CornerRadius = new CornerRadius(12),
            Background = UIx.R<Brush>("Bg0") };
        right.Children.Add(preview);
        var dimsLbl = UIx.Label("", 12, "Text3"); dimsLbl.HorizontalAlignment = HorizontalAlignment.Center; dimsLbl.Margin = new Thickness(0, 8, 0, 0);
        right.Children.Add(dimsLbl);

        right.Children.Add(new Border { Height = 14 });
        right.Children.Add(UIx.Label("Background", 12, "Text3"));
        var segbg = UIx.SegGroup(new (object,string?)[]{("White",null),("Black",null),("Transparent",null),("Color","Foreground color")},
            0, i => bgIndex = i);
        segbg.Margin = new Thickness(0, 6, 0, 0); segbg.HorizontalAlignment = HorizontalAlignment.Left;
        right.Children.Add(segbg);

        void UpdatePreview()
        {
            // Non-numeric, zero or negative input leaves the previous preview and label in place
            // rather than clearing them.
            if (int.TryParse(wbox.Text, out var w) && int.TryParse(hbox.Text, out var h) && w > 0 && h > 0)
            {
                preview.Child = PresetThumb(w, h, 120, true);
                // The double cast keeps the product from overflowing int. For example, 1920×1080
                // gives 2.0736 and shows as "2.1 MP".
                dimsLbl.Text = $"{w} × {h} px  ·  {w * (double)h / 1e6:0.0} MP";
            }
        }
        wbox.TextChanged += (_, _) => UpdatePreview();
        hbox.TextChanged += (_, _) => UpdatePreview();

        var cards = new List<System.Windows.Controls.Primitives.ToggleButton>();
        void AddCard(string title, string sub, int w, int h)
        {
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            var thumb = new Border { Height = 70, Child = PresetThumb(w, h, 58) };
            content.Children.Add(thumb);
            content.Children.Add(new TextBlock { Text = title, Foreground = UIx.R<Brush>("Text"), FontSize = 12,
                FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 6, 0, 0) });
            content.Children.Add(new TextBlock { Text = sub, Foreground = UIx.R<Brush>("Text3"), FontSize = 11, TextAlignment = TextAlignment.Center });
            var tb = new System.Windows.Controls.Primitives.ToggleButton { Content = content,
                Style = UIx.R<Style>("Secondary"), Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(8, 10, 8, 10), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            tb.Click += (_, _) =>
            {
                // Rechecks only the clicked card, so the cards act as a single-choice group.
                // Clicking an already checked card leaves it checked instead of toggling it off.
                foreach (var c in cards) c.IsChecked = c == tb;
                wbox.Text = w.ToString(); hbox.Text = h.ToString();
                // The name is replaced only while it is still the default or a preset name, so a
                // name the user typed survives preset changes. The clipboard card resets the name
                // to "Untitled" rather than using its own title.
                if (name.Text == "Untitled" || Presets.Any(p => p.Name == name.Text)) name.Text = title == "Clipboard" ? "Untitled" : title;
            };
            // A double-click raises Click on the dialog's default button, if there is one, so
            // choosing a card and confirming takes one gesture.
            tb.MouseDoubleClick += (_, _) => d.DefaultButton?.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            cards.Add(tb);
            wrap.Children.Add(tb);
        }
        // The clipboard card is added only when both dimensions are supplied. Because it is added
        // first, it becomes cards[0].
        if (clipW is int cw && clipH is int ch) AddCard("Clipboard", $"{cw} × {ch}", cw, ch);
        foreach (var p in Presets) AddCard(p.Name, $"{p.W} × {p.H}", p.W, p.H);

        // Selects the first card and loads matching sizes into the boxes: the clipboard size when
        // given, otherwise the first preset's.
        if (cards.Count > 0) { cards[0].IsChecked = true; wbox.Text = (clipW ?? Presets[0].W).ToString(); hbox.Text = (clipH ?? Presets[0].H).ToString(); }
        // Draws the initial preview directly, whether or not the text assignments above raised
        // TextChanged.
        UpdatePreview();

        d.Body = grid;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton("Create", true, () =>
        {
            // Each side must be between 1 and 20000, and the area must not exceed 300 million. For
            // example, 20000×20000 (400 million) is rejected even though both sides are in range.
            // The long cast keeps the product exact.
            if (!int.TryParse(wbox.Text, out var w) || !int.TryParse(hbox.Text, out var h) || w < 1 || h < 1 || w > 20000 || h > 20000 || (long)w * h > 300_000_000)
            { SkyDialog.Alert(d, "Invalid size", "Width and height must be between 1 and 20000 pixels."); return; }
            // Index 3, the "Color" segment, uses the fg colour the caller passed in.
            var bg = bgIndex switch { 0 => Colors.White, 1 => Colors.Black, 2 => Colors.Transparent, _ => fg };
            // A blank name falls back to "Untitled", and other names are trimmed.
            result = new NewDocResult { Name = string.IsNullOrWhiteSpace(name.Text) ? "Untitled" : name.Text.Trim(), Width = w, Height = h, Background = bg };
            d.DialogResult = true;
        });
        // Closing or cancelling leaves result unset, so the caller receives null.
        return d.ShowDialog() == true ? result : null;
    }
}

/// <summary>
/// Describes one adjustment control. S leaves Kind at its default value, while C, Ch and Curve set
/// it explicitly. Every kind stores its default in the numeric Def field.
/// </summary>
public sealed class AdjustParam
{
    public string Key, Label;
    public ParamKind Kind;
    public double Min = 0, Max = 100, Def = 0;
    public int Decimals;
    public string Suffix = "";
    public string[] Choices;
    public static AdjustParam S(string key, string label, double min, double max, double def, int decimals = 0, string suffix = "")
        => new() { Key = key, Label = label, Min = min, Max = max, Def = def, Decimals = decimals, Suffix = suffix };
    /// <summary>
    /// The boolean default is stored as 1 or 0 so that AdjustContext.B can read it with a 0.5
    /// threshold.
    /// </summary>
    public static AdjustParam C(string key, string label, bool def) => new() { Key = key, Label = label, Kind = ParamKind.Check, Def = def ? 1 : 0 };
    /// <summary>
    /// Def holds the index into choices.
    /// </summary>
    public static AdjustParam Ch(string key, string label, int def, params string[] choices) => new() { Key = key, Label = label, Kind = ParamKind.Choice, Def = def, Choices = choices };
    /// <summary>
    /// Only the key and kind are set, so Min, Max and Def keep their field initialisers.
    /// </summary>
    public static AdjustParam Curve(string key) => new() { Key = key, Kind = ParamKind.Curve };
}
public sealed class AdjustContext
{
    /// <summary>
    /// Values keyed by AdjustParam.Key.
    /// </summary>
    public Dictionary<string, double> V = new();
    /// <summary>
    /// Missing keys read as 0 instead of throwing, so an unset check reads as false.
    /// </summary>
    public double this[string k] => V.TryGetValue(k, out var v) ? v : 0;
    /// <summary>
    /// Treats any value of 0.5 or more as on. This matches C storing 1 and 0.
    /// </summary>
    public bool B(string k) => this[k] >= 0.5;
    public CurvesEditor Curves;
}
