/*
 * Builds a modal dialog that asks for a new canvas width and height, one of nine anchor positions
 * and a fill choice for any added area, and returns them as a tuple, or null if the user cancels.
 * The locals ax, ay and fill are captured by the anchor and fill handlers and read only when Apply
 * runs. Apply checks the two text boxes before it closes the dialog, so an invalid size keeps the
 * dialog open.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using static IxtaTor.UI.UIx;

namespace IxtaTor.UI;

public static class CanvasSizeDialog
{
    /// <summary>
    /// Returns AX and AY as the 0–2 column and row of the chosen anchor cell, and Fill as the index
    /// of the chosen fill option; w0 and h0 prefill the size boxes.
    /// </summary>
    public static (int W, int H, int AX, int AY, int Fill)? Show(Window owner, int w0, int h0)
    {
        var d = new SkyDialog(owner, "Canvas size", "Add or remove space around the image");
        var body = new System.Windows.Controls.StackPanel { Width = 340 };
        var wb = new System.Windows.Controls.TextBox { Text = w0.ToString() };
        var hb = new System.Windows.Controls.TextBox { Text = h0.ToString() };
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var leftCol = new System.Windows.Controls.StackPanel();
        leftCol.Children.Add(Label("Width (px)"));
        wb.Margin = new Thickness(0, 6, 0, 0);
        leftCol.Children.Add(wb);
        var rightCol = new System.Windows.Controls.StackPanel();
        rightCol.Children.Add(Label("Height (px)"));
        hb.Margin = new Thickness(0, 6, 0, 0);
        rightCol.Children.Add(hb);
        System.Windows.Controls.Grid.SetColumn(rightCol, 2);
        grid.Children.Add(leftCol);
        grid.Children.Add(rightCol);
        body.Children.Add(grid);

        body.Children.Add(new System.Windows.Controls.TextBlock { Text = "Anchor", Foreground = R<Brush>("Text3"), FontSize = 12, Margin = new Thickness(0, 16, 0, 6) });
        // The anchor starts at the centre cell (1,1), which matches the button checked at creation
        // below.
        int ax = 1, ay = 1;
        var anchorGrid = new UniformGrid { Rows = 3, Columns = 3, Width = 114, Height = 114, HorizontalAlignment = HorizontalAlignment.Left };
        var anchors = new List<ToggleButton>();
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
            {
                // A for loop has one col and one row shared by every pass, so without these copies
                // every handler would see 3,3; each copy pins its own cell.
                int cellCol = col, cellRow = row;
                var btn = new ToggleButton { Style = R<Style>("Secondary"), Margin = new Thickness(2), Padding = new Thickness(0),
                    IsChecked = col == 1 && row == 1,
                    Content = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = R<Brush>("Text2") } };
                // A ToggleButton flips itself before Click fires, so clicking the checked cell
                // would uncheck it; this loop re-checks the clicked button and clears the rest,
                // which keeps exactly one checked.
                btn.Click += (_, _) => { foreach (var o in anchors) o.IsChecked = o == btn; ax = cellCol; ay = cellRow; };
                anchors.Add(btn);
                anchorGrid.Children.Add(btn);
            }
        body.Children.Add(anchorGrid);

        body.Children.Add(new System.Windows.Controls.TextBlock { Text = "New area", Foreground = R<Brush>("Text3"), FontSize = 12, Margin = new Thickness(0, 16, 0, 6) });
        // Fill follows the option order: 0 Transparent, 1 Background color, 2 White, 3 Black; 0
        // matches the initial selection passed to SegGroup.
        int fill = 0;
        var fillSeg = SegGroup([("Transparent", null), ("Background color", null), ("White", null), ("Black", null)], 0, i => fill = i);
        fillSeg.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(fillSeg);

        d.Body = body;
        (int W, int H, int AX, int AY, int Fill)? res = null;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton("Apply", true, () =>
        {
            // Both boxes must parse and lie in 1..20000; for example "0" or "25000" shows the
            // alert and leaves res null.
            if (int.TryParse(wb.Text, out int nw) && int.TryParse(hb.Text, out int nh) && nw > 0 && nh > 0 && nw <= 20000 && nh <= 20000)
            {
                res = (nw, nh, ax, ay, fill);
                d.DialogResult = true;
            }
            else SkyDialog.Alert(d, "Invalid size", "Enter a size between 1 and 20000 pixels.");
        });
        // Only a successful Apply sets both res and DialogResult true, so Cancel or closing the
        // window returns null.
        return d.ShowDialog() == true ? res : null;
    }
}
