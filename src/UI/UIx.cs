/*
 * Builds themed WPF option-bar pieces from code: labels, dividers, sliders paired with editable
 * value boxes, radio-like segmented groups, dropdown buttons, menu items, cards and a tiled
 * checkerboard brush. Every colour and style is looked up by resource key through R, so the look
 * comes from the application's resources rather than from these helpers. The slider builders keep
 * a slider and its text box in step in both directions: dragging rewrites the box, and typing then
 * pressing Enter or leaving the box parses, clamps and writes back. Controls that callers must
 * reach later are stored in the container's Tag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IxtaTor.Core;

namespace IxtaTor.UI
{
    // Small helpers shared by the option bar, dialogs and panels
    public static class UIx
    {
        /// <summary>
        /// Returns null when the key is missing from the application resources or the resource is
        /// not a T, so callers get a null brush or style instead of an exception.
        /// </summary>
        public static T R<T>(string key) where T : class => Application.Current.TryFindResource(key) as T;

        public static TextBlock Label(string t, double size = 12, string brush = "Text2", FontWeight? weight = null)
            => new TextBlock { Text = t, FontSize = size, Foreground = R<Brush>(brush), VerticalAlignment = VerticalAlignment.Center, FontWeight = weight ?? FontWeights.Normal };

        public static Border VDivider() => new Border
        { Width = 1, Height = 22, Background = R<Brush>("Line2"), Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };

        // Labelled slider with a live value box; the inner slider is kept in the panel's Tag
        public static FrameworkElement OptSlider(string label, double min, double max, double value,
            Action<double> onChange, string suffix = "", int decimals = 0, double width = 110, Func<double, double>? toDisplay = null)
        {
            // A missing transform means the box shows the raw slider value.
            toDisplay ??= v => v;
            var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            p.Children.Add(Label(label, 12, "Text3"));
            var s = new Slider { Minimum = min, Maximum = max, Value = value, Width = width, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox
            {
                Width = 52,
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = 12,
                Text = Fmt(toDisplay(value), decimals) + suffix,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            bool updating = false;
            // The box is reformatted before onChange runs, so the callback already sees the box
            // showing the new value.
            s.ValueChanged += (_, e) => { if (updating) return; updating = true; box.Text = Fmt(toDisplay(e.NewValue), decimals) + suffix; updating = false; onChange(e.NewValue); };
            void Commit()
            {
                // The suffix is removed before parsing, so "45%" parses as 45; an empty suffix
                // skips Replace.
                var t = (string.IsNullOrEmpty(suffix) ? box.Text : box.Text.Replace(suffix, "")).Trim();
                // Invariant culture is tried first so "1.5" always works, and the current culture
                // is the fallback for input such as "1,5".
                if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var dv) ||
                    double.TryParse(t, out dv))
                {
                    double raw = dv;
                    // The transform is treated as identity when it maps 0 to 0 and 1 to 1;
                    // otherwise the typed number is a display value that has to be mapped back to
                    // the raw range.
                    if (toDisplay(1) != 1 || toDisplay(0) != 0)
                    {
                        // inverse transform: find nearest raw by sampling
                        double best = min, bestDist = double.MaxValue;
                        // The transform is never inverted directly; 401 evenly spaced raw values
                        // are sampled and the one whose display is closest wins, for example min
                        // 0, max 1, v=>v*100 and input 37 gives step 0.0025 and raw 0.37.
                        for (int i = 0; i <= 400; i++)
                        {
                            double r = min + (max - min) * i / 400.0;
                            double d = Math.Abs(toDisplay(r) - dv);
                            if (d < bestDist) { bestDist = d; best = r; }
                        }
                        raw = best;
                    }
                    // Out-of-range input is clamped, so typing 500 on a 0–100 slider sets 100, and
                    // setting Value raises ValueChanged, which runs onChange.
                    s.Value = Math.Clamp(raw, min, max);
                }
                // This also runs when parsing fails, so invalid text is replaced by the current
                // slider value.
                box.Text = Fmt(toDisplay(s.Value), decimals) + suffix;
            }
            // Clearing focus also raises LostKeyboardFocus, so Commit runs a second time on the
            // text it has just formatted.
            box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Commit(); System.Windows.Input.Keyboard.ClearFocus(); e.Handled = true; } };
            box.LostKeyboardFocus += (_, _) => Commit();
            p.Children.Add(s); p.Children.Add(box);
            // Callers read the slider back from Tag to change its value later.
            p.Tag = s;
            return p;
        }

        /// <summary>
        /// decimals 0 uses format "0", which rounds to a whole number; decimals 2 uses "0.00", so
        /// 3.14159 becomes "3.14" with a dot in every culture, and that is the form the parser
        /// tries first.
        /// </summary>
        static string Fmt(double v, int decimals) => v.ToString(decimals == 0 ? "0" : "0." + new string('0', decimals),
            System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Lays out the label and value box on the first row and a full-width slider below them,
        /// then returns the grid and the slider so the caller can drive the value directly.
        /// </summary>
        public static (FrameworkElement panel, Slider slider) SliderRow(string label, double min, double max, double value,
            Action<double> onChange, int decimals = 0, string suffix = "", double width = 340)
        {
            var grid = new Grid { Width = width, Margin = new Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var lbl = Label(label, 12.5, "Text2");
            grid.Children.Add(lbl);

            var box = new TextBox
            {
                Width = 64,
                Padding = new Thickness(6, 3, 6, 3),
                FontSize = 12,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Text = Fmt(value, decimals) + suffix,
                Margin = new Thickness(0, 0, 0, 4)
            };
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);

            var s = new Slider { Minimum = min, Maximum = max, Value = value, Margin = new Thickness(0, 2, 0, 0) };
            // Small whole-number ranges snap to integer ticks, for example 0–10 stops only at 0,
            // 1, 2 and so on; wider or fractional ranges move freely.
            if (max - min <= 20 && decimals == 0) { s.TickFrequency = 1; s.IsSnapToTickEnabled = true; }
            Grid.SetRow(s, 1); Grid.SetColumnSpan(s, 2);
            grid.Children.Add(s);

            bool updating = false;
            // The box shows the plain value here, with no display transform.
            s.ValueChanged += (_, e) => { if (updating) return; updating = true; box.Text = Fmt(e.NewValue, decimals) + suffix; updating = false; onChange(e.NewValue); };
            void Commit()
            {
                var t = (string.IsNullOrEmpty(suffix) ? box.Text : box.Text.Replace(suffix, "")).Trim();
                if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ||
                    double.TryParse(t, out v))
                    s.Value = Math.Clamp(s.IsSnapToTickEnabled ? Math.Round(v) : v, min, max);
                box.Text = Fmt(s.Value, decimals) + suffix;
            }
            // Unlike OptSlider, Enter keeps focus in the box, so the focus-loss commit only runs
            // when the user leaves.
            box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Commit(); e.Handled = true; } };
            box.LostKeyboardFocus += (_, _) => Commit();
            // double-click label resets to default (set by caller via value)
            var def = value;
            // Setting Value raises ValueChanged only when the value actually changes, and that
            // updates the box and calls onChange.
            lbl.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) s.Value = def; };
            lbl.ToolTip = "Double-click to reset";
            return (grid, s);
        }

        // Segmented control from a list of items
        public static ToggleButton Seg(object content, bool isChecked, Action onClick, string? tip = null)
        {
            // The look comes entirely from the "Segment" style resource.
            var b = new ToggleButton { Content = content, IsChecked = isChecked, Style = R<Style>("Segment"), ToolTip = tip };
            b.Click += (_, _) => onClick();
            return b;
        }

        // Segmented control that behaves like a radio group: exactly one item checked.
        // Returns the group container; children are ToggleButtons, whose list is kept in Tag.
        public static Border SegGroup(IEnumerable<(object content, string? tip)> items, int selected, Action<int> onSelect)
        {
            // Builds a row of toggle buttons wrapped in a rounded border where a click checks only
            // the clicked item and reports its index.
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var list = new List<ToggleButton>();
            int i = 0;
            foreach (var (content, tip) in items)
            {
                // Copies the counter so each click handler keeps its own index rather than the
                // final value of i.
                int idx = i++;
                // Declared before assignment so the lambda can refer to its own button, and it is
                // set before any click can run the lambda.
                ToggleButton? me = null;
                me = Seg(content, idx == selected, () =>
                {
                    // A ToggleButton flips its own state before Click, so clicking the selected
                    // item would uncheck it; this loop checks it again and unchecks all the
                    // others.
                    foreach (var b in list) b.IsChecked = b == me;
                    onSelect(idx);
                }, tip);
                list.Add(me); sp.Children.Add(me);
            }
            // Tag holds the button list so callers can change the selection without raising
            // onSelect.
            var border = new Border
            {
                Child = sp, Background = R<Brush>("Bg0"), CornerRadius = new CornerRadius(9), Padding = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0), Tag = list
            };
            return border;
        }

        /// <summary>
        /// The menu is rebuilt by build on every click, so its items reflect current state when it
        /// opens.
        /// </summary>
        public static Button DropButton(string text, Func<ContextMenu> build, double minWidth = 120)
        {
            var tb = new TextBlock
            {
                Text = text, VerticalAlignment = VerticalAlignment.Center,
                Foreground = R<Brush>("Text")
            };
            var inner = new DockPanel { LastChildFill = true, MinWidth = minWidth - 20 };
            var arrow = new Ico("chev-down", 14) { Margin = new Thickness(8, 0, 0, 0) };
            // The arrow is docked right and added first, and because LastChildFill is set, the
            // label added last takes the remaining width.
            DockPanel.SetDock(arrow, Dock.Right);
            inner.Children.Add(arrow);
            inner.Children.Add(tb);
            var btn = new Button
            {
                Content = inner, Style = R<Style>("Secondary"),
                Padding = new Thickness(10, 4, 8, 4), HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center, Tag = tb
            };
            // Placement below the button is set before IsOpen so the menu opens in that position.
            btn.Click += (_, _) => { var m = build(); m.PlacementTarget = btn; m.Placement = PlacementMode.Bottom; m.IsOpen = true; };
            return btn;
        }

        public static void SetDropText(Button b, string text)
        {
            // Does nothing for a button whose Tag is not a TextBlock, that is, a button not made
            // by DropButton.
            if (b.Tag is TextBlock tb) tb.Text = text;
        }

        public static MenuItem Item(string header, Action? click, string? gesture = null, string? icon = null, bool isChecked = false)
        {
            // InputGestureText only shows the shortcut text; it binds no key.
            var mi = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsChecked = isChecked };
            if (icon != null) mi.Icon = new Ico(icon, 15);
            if (click != null) mi.Click += (_, _) => click();
            return mi;
        }

        // Card surface for the Start screen
        public static Border Card(UIElement child, double radius = 12, string bg = "Bg2") => new Border
        {
            Child = child, Background = R<Brush>(bg), CornerRadius = new CornerRadius(radius),
            BorderBrush = R<Brush>("Line"), BorderThickness = new Thickness(1)
        };

        public static ImageBrush Checker(double cell = 8, bool dark = true)
        {
            // build a small tiled checker pattern as an ImageBrush from 2x2 pixels
            var px = new uint[4];
            // The two colours form a diagonal 2x2 pattern; each uint is read as a Bgra32 pixel.
            uint a = dark ? 0xFF2A2E38u : 0xFFFFFFFFu, b = dark ? 0xFF20232Bu : 0xFFD4D8DFu;
            px[0] = a; px[1] = b; px[2] = b; px[3] = a;
            // The stride of 8 bytes is 2 pixels × 4 bytes per pixel.
            var bmp = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null, px, 8);
            bmp.Freeze();
            // An absolute viewport of cell*2 stretches each source pixel to cell×cell units, so
            // cell 8 gives a 16×16 tile with 8-unit squares.
            var br = new ImageBrush(bmp) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, cell * 2, cell * 2), ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
            // Nearest-neighbour scaling keeps the squares hard-edged instead of blurring the
            // 2-pixel source.
            RenderOptions.SetBitmapScalingMode(br, BitmapScalingMode.NearestNeighbor);
            // Freezing makes the brush immutable so it can be shared between elements and threads.
            br.Freeze();
            return br;
        }
    }
}
