/*
 * Builds the home screen as a two-column grid: a fixed sidebar with branding, new/open buttons,
 * navigation and a tip card, next to a scrolling main column. The view performs no work itself;
 * the host assigns the public delegate fields, and each click invokes the matching one if it is
 * set. The constructor builds only the sidebar, so the main column stays empty until Refresh is
 * called. Refresh rebuilds the main column each time: the hero banner, cards for the open
 * documents, preset cards and the recent list from AppStore. Removing a recent entry calls Refresh
 * again, and every card shares the Hover lift animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using IxtaTor.Core;

namespace IxtaTor.UI;

/// <summary>
/// The branded landing screen —
/// hero banner, "continue editing" cards for open tabs and the recent files list.
/// </summary>
public sealed class HomeView : Grid
{
    /// <summary>
    /// Every handler calls these with ?.Invoke, so a callback the host leaves unassigned makes its
    /// button do nothing.
    /// </summary>
    public Action? NewDoc, Open, Shortcuts, About;
    public Action<int, int, string>? NewPreset;
    public Action<string>? OpenRecent;
    public Action<Document>? ResumeDoc;
    /// <summary>
    /// Queried on every Refresh. If it is null or returns null, the "Continue editing" section is
    /// left out.
    /// </summary>
    public Func<IEnumerable<Document>>? OpenDocs;

    /// <summary>
    /// Main-column content. Only Refresh fills it, and it starts empty.
    /// </summary>
    readonly StackPanel _main = new() { Margin = new Thickness(44, 34, 44, 40) };

    public HomeView()
    {
        // The sidebar is fixed at 258 wide. The second column has the default star width, so it
        // takes all the remaining width.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(258) });
        ColumnDefinitions.Add(new ColumnDefinition());

        // The sidebar is built once here, and Refresh never touches it.
        Children.Add(BuildSidebar());

        var scroll = new ScrollViewer { Content = _main, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        SetColumn(scroll, 1);
        Children.Add(scroll);
    }

    /// <summary>
    /// Shorthand that forwards resource lookups by key to UIx.R.
    /// </summary>
    static T R<T>(string k) where T : class => UIx.R<T>(k);

    UIElement BuildSidebar()
    {
        var dock = new DockPanel { Margin = new Thickness(20, 26, 20, 20) };
        var panel = new StackPanel();
        // The brand, buttons and nav are docked to the top. The version line and tip card docked
        // to the bottom below share the rest of the DockPanel.
        DockPanel.SetDock(panel, Dock.Top);
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 26) };
        brand.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")), Width = 40, Height = 40 });
        var brandText = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(new TextBlock { Text = "Sky Photo", FontFamily = R<FontFamily>("DisplayFont"), FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = R<Brush>("Text") });
        brandText.Children.Add(new TextBlock { Text = "IxtaTor", FontSize = 11.5, Foreground = R<Brush>("Text3") });
        brand.Children.Add(brandText);
        panel.Children.Add(brand);

        var newBtn = new Button
        {
            Style = R<Style>("Primary"), HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(14, 11, 14, 11),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = {
                new Ico("plus", 16) { Foreground = Brushes.White, Margin = new Thickness(0, 0, 8, 0) },
                new TextBlock { Text = "New file", FontSize = 13.5 } } }
        };
        newBtn.Click += (_, _) => NewDoc?.Invoke();
        panel.Children.Add(newBtn);
        var openBtn = new Button
        {
            Style = R<Style>("Secondary"), HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 10, 0, 22),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = {
                new Ico("folder", 16) { Margin = new Thickness(0, 0, 8, 0) },
                new TextBlock { Text = "Open…", FontSize = 13.5 } } }
        };
        openBtn.Click += (_, _) => Open?.Invoke();
        panel.Children.Add(openBtn);

        panel.Children.Add(NavItem("home", "Home", true, null));
        panel.Children.Add(NavItem("keyboard", "Keyboard shortcuts", false, () => Shortcuts?.Invoke()));
        panel.Children.Add(NavItem("info", "About Sky Photo", false, () => About?.Invoke()));
        dock.Children.Add(panel);

        // bottom tip card
        var tip = new Border
        {
            Background = R<Brush>("Bg2"), CornerRadius = new CornerRadius(14), Padding = new Thickness(14),
            BorderBrush = R<Brush>("Line"), BorderThickness = new Thickness(1)
        };
        var tipPanel = new StackPanel();
        tipPanel.Children.Add(new TextBlock { Text = "Pro tip", FontWeight = FontWeights.SemiBold, Foreground = R<Brush>("Text"), FontSize = 12.5 });
        tipPanel.Children.Add(new TextBlock { Text = "Drag images or Photoshop PSDs onto the window to open them — layers, masks and adjustment layers stay editable.", TextWrapping = TextWrapping.Wrap, Foreground = R<Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0), LineHeight = 17 });
        tip.Child = tipPanel;
        DockPanel.SetDock(tip, Dock.Bottom);
        var version = new TextBlock { Text = "Version 1.1.0", Foreground = R<Brush>("Text3"), FontSize = 11, Margin = new Thickness(4, 12, 0, 0) };
        DockPanel.SetDock(version, Dock.Bottom);
        // Bottom-docked children stack upward in the order they are added. Adding the version
        // first puts it at the very bottom, with the tip card just above it.
        dock.Children.Add(version);
        dock.Children.Add(tip);

        // filler
        dock.Children.Add(new Border());
        // Only the top and right edges get a border line, which separates the sidebar from the
        // main column.
        return new Border { Background = R<Brush>("Bg1"), BorderBrush = R<Brush>("Line"), BorderThickness = new Thickness(0, 1, 1, 0), Child = dock };
    }

    /// <summary>
    /// Builds a nav row as a ToggleButton so that its checked state can show the highlight.
    /// </summary>
    UIElement NavItem(string icon, string text, bool selected, Action? click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Children = {
            new Ico(icon, 16) { Margin = new Thickness(0, 0, 12, 0) },
            new TextBlock { Text = text, FontSize = 13 } } };
        var b = new System.Windows.Controls.Primitives.ToggleButton
        {
            Content = content,
            Style = R<Style>("Ghost"), HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 9, 12, 9), IsChecked = selected, Margin = new Thickness(0, 0, 0, 3)
        };
        // A click on a ToggleButton flips IsChecked. Resetting it to the fixed selected value
        // keeps Home highlighted and the others plain, whatever is clicked. Home passes a null
        // action, so clicking it only resets the highlight.
        b.Click += (_, _) => { b.IsChecked = selected; click?.Invoke(); };
        return b;
    }

    public void Refresh()
    {
        // Clearing first lets Refresh run any number of times without duplicating sections.
        _main.Children.Clear();
        _main.Children.Add(BuildHero());

        // ToList takes one snapshot, so the count in the subtitle and the cards built below come
        // from the same list.
        var docs = OpenDocs?.Invoke()?.ToList() ?? new List<Document>();
        if (docs.Count > 0)
        {
            _main.Children.Add(SectionTitle("Continue editing", $"{docs.Count} open"));
            var wrap = new WrapPanel();
            foreach (var d in docs)
                wrap.Children.Add(FileCard(d.Thumbnail, d.TabTitle, $"{d.Width} × {d.Height}  ·  {d.Layers.Count} layer{(d.Layers.Count == 1 ? "" : "s")}",
                    "OPEN", () => ResumeDoc?.Invoke(d)));
            _main.Children.Add(wrap);
        }

        _main.Children.Add(SectionTitle("Start something new"));
        var presets = new WrapPanel();
        // Only the first eight presets are shown.
        foreach (var p in NewDocumentDialog.Presets.Take(8))
            presets.Children.Add(PresetCard(p));
        _main.Children.Add(presets);

        var recent = AppStore.GetRecent();
        // When the list is empty the subtitle is null, so SectionTitle draws only the heading.
        _main.Children.Add(SectionTitle("Recent", recent.Count > 0 ? $"{recent.Count} file{(recent.Count == 1 ? "" : "s")}" : null));
        if (recent.Count == 0)
        {
            var empty = new Border
            {
                CornerRadius = new CornerRadius(18), BorderBrush = R<Brush>("Line2"), BorderThickness = new Thickness(1.5),
                Padding = new Thickness(30), Background = R<Brush>("Bg1"), Margin = new Thickness(0, 0, 20, 0)
            };
            var emptyContent = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            emptyContent.Children.Add(new Ico("image", 40) { Foreground = R<Brush>("Text3"), Thickness = 1.3, HorizontalAlignment = HorizontalAlignment.Center });
            emptyContent.Children.Add(new TextBlock { Text = "No recent files yet", Style = R<Style>("H2"), FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 4) });
            emptyContent.Children.Add(new TextBlock { Text = "Files you open or save will show up here with a preview.", Foreground = R<Brush>("Text3"), HorizontalAlignment = HorizontalAlignment.Center });
            empty.Child = emptyContent;
            _main.Children.Add(empty);
            // The placeholder takes the place of the file list, so nothing further is built.
            return;
        }

        var files = new WrapPanel();
        foreach (var r in recent)
        {
            // The menu and click lambdas all capture this per-entry path.
            var path = r.Path;
            var menu = new ContextMenu();
            menu.Items.Add(UIx.Item("Open", () => OpenRecent?.Invoke(path), null, "folder"));
            menu.Items.Add(UIx.Item("Show in Explorer", () =>
            {
                // Passes /select with the path in quotes so that paths with spaces still work. Any
                // exception from starting the process is swallowed, and the item then does
                // nothing.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            }, null, "image"));
            menu.Items.Add(new Separator());
            // Refresh rebuilds the whole main column after the removal, including the hero, so the
            // greeting is recomputed as well.
            menu.Items.Add(UIx.Item("Remove from recent", () => { AppStore.RemoveRecent(path); Refresh(); }, null, "close"));
            files.Children.Add(FileCard(r.Thumb, r.Name, r.Info, r.Kind, () => OpenRecent?.Invoke(path), menu));
        }
        _main.Children.Add(files);
    }

    // ---------------------------------------------------------------- pieces
    UIElement BuildHero()
    {
        // ClipToBounds only clips to a square-cornered rectangle. The rounded clip is set on
        // SizeChanged below.
        var g = new Grid { Height = 210, Margin = new Thickness(0, 0, 20, 34), ClipToBounds = true };
        var bg = new Border
        {
            CornerRadius = new CornerRadius(24),
            Background = new LinearGradientBrush(Color.FromRgb(22, 27, 46), Color.FromRgb(28, 20, 48), 0)
        };
        g.Children.Add(bg);
        // soft glow orbs
        var orbs = new Canvas { ClipToBounds = true };
        // Draws a circle with a radial fade from the color to full transparency. The opacity op
        // maps to alpha bytes by truncation, for example .35 × 255 = 89.25 becomes 89, and .40
        // becomes 102.
        void Orb(double x, double y, double s, Color c, double op)
        {
            var e = new System.Windows.Shapes.Ellipse { Width = s, Height = s,
                Fill = new RadialGradientBrush(Color.FromArgb((byte)(op * 255), c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B)) };
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y);
            orbs.Children.Add(e);
        }
        // The orbs use fixed coordinates, some negative and some far to the right, so their parts
        // outside the banner are cut off by the clipping.
        Orb(-80, -120, 420, Color.FromRgb(56, 189, 248), .35);
        Orb(520, -60, 380, Color.FromRgb(91, 140, 255), .35);
        Orb(900, -40, 420, Color.FromRgb(164, 107, 255), .40);
        g.Children.Add(orbs);
        // The clip is rebuilt at the current size with radius 24, matching the CornerRadius. This
        // keeps the orbs from showing past the rounded corners.
        g.SizeChanged += (_, _) => g.Clip = new RectangleGeometry(new Rect(0, 0, g.ActualWidth, g.ActualHeight), 24, 24);
        // Added after the orbs, this faint white outline (alpha 40) is drawn on top of them.
        g.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(24),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), BorderThickness = new Thickness(1),
        });

        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(40, 0, 40, 0) };
        col.Children.Add(new TextBlock { Text = Greeting(), Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), FontSize = 13, Margin = new Thickness(0, 0, 0, 6) });
        col.Children.Add(new TextBlock { Text = "Create something stunning.", Style = R<Style>("H1"), FontSize = 34 });
        col.Children.Add(new TextBlock { Text = "Edit photos, design thumbnails and paint — layers, live adjustments and pro tools in one fast editor.",
            Foreground = new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)), FontSize = 13.5, Margin = new Thickness(0, 8, 0, 18), TextWrapping = TextWrapping.Wrap, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left });
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        var bNew = new Button { Content = "New document", Style = R<Style>("Primary") };
        bNew.Click += (_, _) => NewDoc?.Invoke();
        var bOpen = new Button { Content = "Open image", Style = R<Style>("Secondary"), Margin = new Thickness(10, 0, 0, 0), Background = Brushes.Transparent };
        bOpen.Click += (_, _) => Open?.Invoke();
        btns.Children.Add(bNew); btns.Children.Add(bOpen);
        col.Children.Add(btns);

        g.Children.Add(col);
        return g;
    }

    static string Greeting()
    {
        // The greeting uses the local clock hour. Hours 0–4 give "Working late?", 5–11 morning,
        // 12–17 afternoon and 18–23 evening. For example, 17:59 has hour 17 and gives "Good
        // afternoon".
        var h = DateTime.Now.Hour;
        if (h < 5) return "Working late?";
        if (h < 12) return "Good morning";
        if (h < 18) return "Good afternoon";
        return "Good evening";
    }

    static UIElement SectionTitle(string t, string? sub = null)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 14) };
        p.Children.Add(new TextBlock { Text = t, Style = R<Style>("H2") });
        // Bottom alignment with a 2-unit bottom margin lines the smaller subtitle up near the
        // heading's baseline.
        if (sub != null) p.Children.Add(new TextBlock { Text = sub, Foreground = R<Brush>("Text3"), FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 2) });
        return p;
    }

    UIElement PresetCard(NewDocumentDialog.Preset p)
    {
        // The preview comes from NewDocumentDialog.PresetThumb, using the preset's own width and
        // height.
        var thumbHost = new Border { Height = 92, CornerRadius = new CornerRadius(12), Background = R<Brush>("Bg0"), Child = NewDocumentDialog.PresetThumb(p.W, p.H, 64) };
        var stack = new StackPanel();
        stack.Children.Add(thumbHost);
        stack.Children.Add(new TextBlock { Text = p.Name, Foreground = R<Brush>("Text"), FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 10, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        stack.Children.Add(new TextBlock { Text = $"{p.W} × {p.H}  ·  {p.Group}", Foreground = R<Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(2, 2, 0, 0) });
        var card = new Button { Content = stack, Style = R<Style>("Secondary"), Width = 170, Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(10), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Passes the preset's size and name to the host, which creates the document.
        card.Click += (_, _) => NewPreset?.Invoke(p.W, p.H, p.Name);
        Hover(card);
        return card;
    }

    /// <summary>
    /// Used for both open documents (badge "OPEN", no menu) and recent files (badge from the
    /// entry's Kind, with a context menu).
    /// </summary>
    static UIElement FileCard(BitmapSource? thumb, string name, string info, string badge, Action open, ContextMenu? menu = null)
    {
        var stack = new StackPanel();
        var previewHost = new Grid { Height = 150 };
        // The checkerboard is added first, so transparent pixels and the empty bands left by
        // Uniform stretching show through as a checker pattern.
        previewHost.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = UIx.Checker(8, true) });
        if (thumb != null)
            previewHost.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = new ImageBrush(thumb) { Stretch = Stretch.Uniform } });
        else
            previewHost.Children.Add(new Ico("image", 32) { Foreground = R<Brush>("Text3"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });

        // A null or empty badge adds no label.
        if (!string.IsNullOrEmpty(badge))
            previewHost.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 10, 11, 15)), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = badge, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = R<Brush>("Text2") }
            });
        stack.Children.Add(previewHost);
        stack.Children.Add(new TextBlock { Text = name, Foreground = R<Brush>("Text"), FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 10, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        stack.Children.Add(new TextBlock { Text = info, Foreground = R<Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(2, 2, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis });

        var b = new Button
        {
            Content = stack, Style = R<Style>("Secondary"),
            Width = 236, Margin = new Thickness(0, 0, 16, 16), Padding = new Thickness(8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ContextMenu = menu,
            ToolTip = name
        };
        // A left click runs the open action. Right-click shows the context menu instead, when one
        // is given.
        b.Click += (_, _) => open();
        Hover(b);
        return b;
    }

    static void Hover(FrameworkElement e)
    {
        // Each element gets its own TranslateTransform, which replaces any RenderTransform it
        // already had.
        var tt = new TranslateTransform();
        e.RenderTransform = tt;
        // The animations have no From value, so they start from the current offset. Leaving the
        // card mid-lift reverses smoothly from wherever it is, rising 3 units in 140 ms and
        // settling back in 180 ms.
        e.MouseEnter += (_, _) => tt.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-3, TimeSpan.FromMilliseconds(140)) { EasingFunction = new CubicEase() });
        e.MouseLeave += (_, _) => tt.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase() });
    }
}
