/*
 * Shows a modal export dialog with a flattened thumbnail on the left and format, quality and scale
 * controls on the right. The controls fill an ExportOptions that is returned on Export, or null
 * otherwise. The format selector's handler shows or hides the quality and scale rows and rewrites
 * the note. The scale slider recomputes the output-size label. After Export the chosen quality is
 * saved to settings, so the next dialog starts from it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using IxtaTor.Core;
using static IxtaTor.UI.UIx;

namespace IxtaTor.UI;

/// <summary>
/// Format holds one of the names offered in the dialog, Quality is shown only for JPG, and Scale
/// multiplies both sides of the image.
/// </summary>
public sealed class ExportOptions
{
    public string Format = "PNG";
    public int Quality = 92;
    public double Scale = 1.0;      // percent / 100
}

public static class ExportDialog
{
    public static ExportOptions? Show(Window owner, Document doc)
    {
        var d = new SkyDialog(owner, "Export", "Save a flattened copy of your image");
        // Quality starts from the stored setting instead of the field default.
        var opt = new ExportOptions { Quality = AppStore.Settings.JpegQuality };
        var body = new System.Windows.Controls.Grid();
        body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(340) });
        body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(24) });
        body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(300) });

        // Preview
        var thumb = ImageIO.ToBitmapSource(ImageIO.MakeThumbPixels(doc.Flat, doc.Width, doc.Height, 680, out var tw, out var th), tw, th);
        var prev = new System.Windows.Controls.Image { Source = thumb, Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 300 };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(prev, System.Windows.Media.BitmapScalingMode.HighQuality);
        // The checker background lets transparent areas of the flattened preview show.
        var previewCard = new System.Windows.Controls.Border { Background = Checker(8, true), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = prev, Height = 320 };
        body.Children.Add(previewCard);

        // Options
        var right = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.Grid.SetColumn(right, 2);
        body.Children.Add(right);

        // Format
        right.Children.Add(Label("Format"));
        var formats = new[] { "PNG", "JPG", "PSD", "TIFF", "BMP", "GIF" };
        // These are declared nullable because the format handler below captures them before they
        // are created.
        FrameworkElement? qualityRow = null;
        FrameworkElement? scaleRow = null;
        System.Windows.Controls.TextBlock? noteText = null;
        var dims = Label("", 12, "Text2");
        // Initial index 0 selects PNG, which matches opt.Format, and the quality row starts hidden
        // to fit.
        var seg = SegGroup(formats.Select(f => ((object)f, (string?)null)), 0, i =>
        {
            opt.Format = formats[i];
            if (qualityRow != null) qualityRow.Visibility = opt.Format == "JPG" ? Visibility.Visible : Visibility.Collapsed;
            if (scaleRow != null) scaleRow.Visibility = opt.Format == "PSD" ? Visibility.Collapsed : Visibility.Visible;
            if (noteText != null) noteText.Text = opt.Format == "PSD" ? "PSD keeps every layer, mask, adjustment layer, blend mode and group — Photoshop opens it fully editable." : "Layers are flattened. JPG and BMP fill transparency with white. To keep layers, choose PSD or use File ▸ Save (.skyphoto).";
        });
        seg.Margin = new Thickness(0, 6, 0, 18);
        seg.HorizontalAlignment = HorizontalAlignment.Left;
        right.Children.Add(seg);

        void UpdateDims()
        {
            // For example, a 1920×1080 image at 150% gives 2880 × 1620 px; Math.Max keeps each
            // side at least 1 px when a tiny image is scaled to 10%.
            dims.Text = $"{Math.Max(1, (int)Math.Round(doc.Width * opt.Scale))} × {Math.Max(1, (int)Math.Round(doc.Height * opt.Scale))} px";
        }

        qualityRow = SliderRow("Quality", 10, 100, opt.Quality, v => opt.Quality = (int)v, 0, "", 300).Item1;
        qualityRow.Visibility = Visibility.Collapsed;
        right.Children.Add(qualityRow);
        // The slider runs in percent from 10 to 400, and the value is divided by 100 to get the
        // factor in opt.Scale.
        scaleRow = SliderRow("Scale", 10, 400, 100, v => { opt.Scale = v / 100; UpdateDims(); }, 0, "%", 300).Item1;
        right.Children.Add(scaleRow);

        right.Children.Add(Label("Output size"));
        dims.Margin = new Thickness(0, 4, 0, 0);
        right.Children.Add(dims);
        UpdateDims();

        right.Children.Add(noteText = new System.Windows.Controls.TextBlock { Text = "Layers are flattened. JPG and BMP fill transparency with white. To keep layers, choose PSD or use File ▸ Save (.skyphoto).", TextWrapping = TextWrapping.Wrap, Foreground = R<System.Windows.Media.Brush>("Text3"), FontSize = 11.5, Margin = new Thickness(0, 18, 0, 0) });

        d.Body = body;
        bool ok = false;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton("Export…", true, () => { ok = true; d.DialogResult = true; });
        // The dialog result is ignored; only the Export button sets ok.
        d.ShowDialog();
        if (ok)
        {
            // Quality is saved only after Export, and even when the chosen format is not JPG.
            AppStore.Settings.JpegQuality = opt.Quality;
            AppStore.SaveSettings();
        }
        return ok ? opt : null;
    }
}
