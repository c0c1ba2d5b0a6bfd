/*
 * Asks for a new image size, keeping three text fields (width, height, percent) in step and
 * returning the accepted size, or null on cancel. Each field's change handler recomputes the
 * others from the starting w0 and h0, never from the other fields' current text. A shared flag
 * stops the writes one handler makes from firing the other handlers. Only the width and height
 * fields are validated on Apply; the percent field just drives them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace IxtaTor.UI;

/// <summary>Image Size dialog with aspect link and a percent shortcut.</summary>
public static class ImageSizeDialog
{
    /// <summary>Returns the chosen (width, height), or null when cancelled.</summary>
    public static (int W, int H)? Show(Window owner, int w0, int h0,
        string title = "Image size", string subtitle = "Resample every layer")
    {
        var d = new SkyDialog(owner, title, subtitle);
        var body = new StackPanel { Width = 340 };
        var wb = new TextBox { Text = w0.ToString() };
        var hb = new TextBox { Text = h0.ToString() };
        var pb = new TextBox { Text = "100" };
        var link = new ToggleButton { Content = new Ico("link", 16), Style = UIx.R<Style>("IconBtn"), IsChecked = true, ToolTip = "Keep proportions", Margin = new Thickness(8, 18, 8, 0) };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var leftCol = new StackPanel(); leftCol.Children.Add(UIx.Label("Width (px)", 12, "Text3"));
        wb.Margin = new Thickness(0, 6, 0, 0); leftCol.Children.Add(wb);
        var rightCol = new StackPanel(); rightCol.Children.Add(UIx.Label("Height (px)", 12, "Text3"));
        hb.Margin = new Thickness(0, 6, 0, 0); rightCol.Children.Add(hb);
        Grid.SetColumn(link, 1); Grid.SetColumn(rightCol, 2);
        grid.Children.Add(leftCol); grid.Children.Add(link); grid.Children.Add(rightCol);
        body.Children.Add(grid);

        var scaleCol = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        scaleCol.Children.Add(UIx.Label("Scale (%)", 12, "Text3"));
        pb.Margin = new Thickness(0, 6, 0, 0); scaleCol.Children.Add(pb);
        body.Children.Add(scaleCol);
        var current = UIx.Label($"Current: {w0} × {h0} px", 12, "Text3");
        current.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(current);

        // updating flag avoids feedback loops between the three fields
        bool updating = false;
        // Unparsable text, such as an empty or half-typed entry, leaves the other fields as they
        // are.
        wb.TextChanged += (_, _) =>
        {
            if (updating || !int.TryParse(wb.Text, out int nw)) return;
            updating = true;
            // With the link on, height follows the original ratio, e.g. w0 1000, h0 500, typing
            // 300 gives 150; it never drops below 1.
            if (link.IsChecked == true) hb.Text = Math.Max(1, (int)Math.Round(nw * (double)h0 / w0)).ToString();
            // Percent follows width even when unlinked, with at most one decimal and invariant
            // formatting so the percent handler could parse it back.
            pb.Text = (nw * 100.0 / w0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            updating = false;
        };
        hb.TextChanged += (_, _) =>
        {
            if (updating || !int.TryParse(hb.Text, out int nh)) return;
            updating = true;
            // Unlike the width handler, percent is only updated here when linked, since it tracks
            // width.
            if (link.IsChecked == true)
            {
                wb.Text = Math.Max(1, (int)Math.Round(nh * (double)w0 / h0)).ToString();
                pb.Text = (nh * 100.0 / h0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            updating = false;
        };
        pb.TextChanged += (_, _) =>
        {
            // Invariant parsing means a period is the decimal separator; zero or negative percents
            // are ignored.
            if (updating || !double.TryParse(pb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double p) || p <= 0) return;
            updating = true;
            // Percent always sets both sides, whatever the link, e.g. 50% of 1000×500 gives
            // 500×250, each at least 1.
            wb.Text = Math.Max(1, (int)Math.Round(w0 * p / 100.0)).ToString();
            hb.Text = Math.Max(1, (int)Math.Round(h0 * p / 100.0)).ToString();
            updating = false;
        };

        d.Body = body;
        (int W, int H)? res = null;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton("Apply", true, () =>
        {
            // Each side must be from 1 to 20000; otherwise the dialog stays open and an alert
            // explains the range.
            if (int.TryParse(wb.Text, out int nw) && int.TryParse(hb.Text, out int nh) && nw > 0 && nh > 0 && nw <= 20000 && nh <= 20000)
            {
                res = (nw, nh);
                d.DialogResult = true;
            }
            else SkyDialog.Alert(d, "Invalid size", "Enter a size between 1 and 20000 pixels.");
        });
        // res is only set on a valid Apply, so Cancel or closing the window yields null.
        return d.ShowDialog() == true ? res : null;
    }
}
