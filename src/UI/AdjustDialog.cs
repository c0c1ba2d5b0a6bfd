/*
 * Builds an image-adjustment dialog from a list of parameter descriptions and runs it modally in
 * one of two ways. BuildParams turns each parameter into a control that writes its value into the
 * shared context's V dictionary and restarts a debounce timer. Footer adds the preview toggle, a
 * reset button that runs every collected reset action, and a status line. In Show each timer tick
 * filters the untouched original pixels on a background task and masks the result by the
 * selection; in ShowLayer each tick rebuilds the layer's adjustment spec instead. Both put the
 * original back on cancel and, on apply, record an undo step captured before any preview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using IxtaTor.Core;

namespace IxtaTor.UI;

/// <summary>
/// Multi-control dialog with two modes:
///  • GLOBAL — applied to the active layer, masked by the selection.
///  • LAYER — builds an adjustment layer (non-destructive, editable later).
/// Controls are described as data; everything wires up preview + reset.
/// </summary>
public static class AdjustDialog
{
    /// <summary>
    /// Each control writes into ctx.V under its parameter key, then calls schedule, and adds to
    /// resets an action that returns the control to its default. histSrc feeds the curve editor's
    /// histogram and curve seeds its points; either may be null.
    /// </summary>
    static void BuildParams(StackPanel body, IList<AdjustParam> ps, AdjustContext ctx, Action schedule,
        List<Action> resets, uint[]? histSrc, IList<Point>? curve)
    {
        foreach (var p in ps)
        {
            switch (p.Kind)
            {
                case ParamKind.Slider:
                {
                    var (row, s) = UIx.SliderRow(p.Label, p.Min, p.Max, p.Def,
                        v => { ctx.V[p.Key] = v; schedule(); }, p.Decimals, p.Suffix, 340);
                    body.Children.Add(row);
                    resets.Add(() => s.Value = p.Def);
                    break;
                }
                case ParamKind.Check:
                {
                    // A default of 0.5 or more starts the box checked; the stored value is always
                    // 1 or 0.
                    var cb = new CheckBox { Content = p.Label, IsChecked = p.Def >= .5, Margin = new Thickness(0, 2, 0, 12) };
                    cb.Click += (_, _) => { ctx.V[p.Key] = cb.IsChecked == true ? 1 : 0; schedule(); };
                    body.Children.Add(cb);
                    resets.Add(() => { cb.IsChecked = p.Def >= .5; ctx.V[p.Key] = p.Def; });
                    break;
                }
                case ParamKind.Choice:
                {
                    if (!string.IsNullOrEmpty(p.Label))
                        body.Children.Add(new TextBlock { Text = p.Label, Foreground = UIx.R<Brush>("Text2"), FontSize = 12.5, Margin = new Thickness(0, 0, 0, 6) });
                    var wp = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
                    var toggles = new List<ToggleButton>();
                    // A Choice parameter must have non-null Choices; the default is truncated to
                    // an index, so Def 2.0 checks the third button.
                    for (int i = 0; i < p.Choices!.Length; i++)
                    {
                        // A per-iteration copy is needed because the for-loop variable is shared,
                        // so capturing i directly would give every button the final count.
                        int idx = i;
                        var t = new ToggleButton
                        {
                            Content = p.Choices[i], Style = UIx.R<Style>("Secondary"),
                            Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 6, 6),
                            IsChecked = i == (int)p.Def, FontSize = 12
                        };
                        // Clicking a ToggleButton flips it, so this re-checks the clicked one and
                        // unchecks the rest, making the row act as a radio group even when the
                        // checked button is clicked again.
                        t.Click += (_, _) => { foreach (var o in toggles) o.IsChecked = ReferenceEquals(o, t); ctx.V[p.Key] = idx; schedule(); };
                        toggles.Add(t);
                        wp.Children.Add(t);
                    }
                    body.Children.Add(wp);
                    resets.Add(() => { for (int i = 0; i < toggles.Count; i++) toggles[i].IsChecked = i == (int)p.Def; ctx.V[p.Key] = p.Def; });
                    break;
                }
                case ParamKind.Curve:
                {
                    var ce = new CurvesEditor
                    {
                        Width = 340, Height = 300, Margin = new Thickness(0, 0, 0, 10),
                        Histogram = histSrc != null ? Adjustments.LumaHistogram(histSrc) : null
                    };
                    // A curve with fewer than two points is ignored and the editor keeps its own
                    // starting points.
                    if (curve != null && curve.Count >= 2) { ce.Points.Clear(); ce.Points.AddRange(curve); }
                    ce.Changed += schedule;
                    // The editor itself is handed to the context, so the filter or spec builder
                    // reads its live points.
                    ctx.Curves = ce;
                    body.Children.Add(ce);
                    body.Children.Add(new TextBlock
                    {
                        Text = "Click to add a point · drag to shape · right-click to remove",
                        Foreground = UIx.R<Brush>("Text3"), FontSize = 11, Margin = new Thickness(0, 0, 0, 10)
                    });
                    resets.Add(ce.Reset);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Reads ActualWidth, so it must run after layout, which is why it is called from Loaded.
    /// Places the dialog 330 pixels in from the owner's right edge and 110 below its top; for a
    /// maximized owner the work area is used instead, since Left and Top then report the restored
    /// position.
    /// </summary>
    static void PlaceBeside(SkyDialog d, Window owner)
    {
        if (owner == null) return;
        d.Left = owner.Left + owner.ActualWidth - d.ActualWidth - 330;
        d.Top = owner.Top + 110;
        if (owner.WindowState == WindowState.Maximized)
        { d.Left = SystemParameters.WorkArea.Right - d.ActualWidth - 330; d.Top = SystemParameters.WorkArea.Top + 110; }
    }

    static (CheckBox cb, TextBlock status) Footer(SkyDialog d, List<Action> resets, Action schedule)
    {
        var status = UIx.Label("", 11.5, "Text3");
        var cb = new CheckBox { Content = "Preview", IsChecked = true };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(cb);
        var reset = new Button { Content = "Reset", Style = UIx.R<Style>("Ghost"), Margin = new Thickness(10, 0, 0, 0) };
        // Runs every control's reset, then schedules a single preview for the combined defaults.
        reset.Click += (_, _) => { foreach (var r in resets) r(); schedule(); };
        panel.Children.Add(reset);
        status.Margin = new Thickness(10, 0, 0, 0);
        panel.Children.Add(status);
        d.AddFooterLeft(panel);
        return (cb, status);
    }

    /// <summary>Global dialog.</summary>
    public static bool Show(Window owner, Document doc, string title, string subtitle,
        IList<AdjustParam> ps, Func<AdjustContext, uint[], int, int, uint[]> fn, string icon = "◑")
    {
        var layer = doc.ActiveLayer;
        if (layer == null) return false;
        // Kept for the whole dialog: every preview filters from these pixels, and cancel or
        // preview-off puts them back.
        var original = layer.Target;
        int w = layer.Width, h = layer.Height;
        var sel = doc.Selection;
        // Captured before any preview touches the layer, so the recorded step undoes back to the
        // pre-dialog pixels.
        var undo = doc.Capture();
        var ctx = new AdjustContext();
        // Starting at each default ensures the first preview finds every key in V.
        foreach (var p in ps) ctx.V[p.Key] = p.Def;

        var d = new SkyDialog(owner, layer.EditMask ? title + " (mask)" : title, subtitle);
        d.WindowStartupLocation = WindowStartupLocation.Manual;
        var body = new StackPanel { Width = 340 };
        bool preview = true;
        int version = 0;
        // Debounce: every change restarts the 45 ms timer, so a burst of slider moves yields one
        // render.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
        var resets = new List<Action>();
        BuildParams(body, ps, ctx, () => { timer.Stop(); timer.Start(); }, resets, original, null);
        var (previewCb, status) = Footer(d, resets, () => { timer.Stop(); timer.Start(); });
        previewCb.Click += (_, _) => { preview = previewCb.IsChecked == true; timer.Stop(); timer.Start(); };
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            // Each tick takes a new number; a render that finishes after a newer tick, or after
            // the dialog is hidden, is dropped.
            int thisVersion = ++version;
            if (!preview)
            {
                layer.SetTarget(original, false);
                doc.RenderAll();
                return;
            }
            status.Text = "Rendering…";
            // Values and curve points are copied so edits made while the task runs cannot change
            // its input: the task reads a detached editor, not the one the user drags.
            var snapshot = new AdjustContext { V = new Dictionary<string, double>(ctx.V) };
            if (ctx.Curves != null) { snapshot.Curves = new CurvesEditor(); snapshot.Curves.Points.Clear(); snapshot.Curves.Points.AddRange(ctx.Curves.Points); }
            uint[] r;
            // Filter and selection mask both run off the UI thread; an exception shows in the
            // status line and leaves the last preview in place.
            try { r = await Task.Run(() => Filters.Masked(original, fn(snapshot, original, w, h), sel)); }
            catch (Exception ex) { status.Text = "Error: " + ex.Message; return; }
            if (thisVersion != version || !d.IsVisible) return;
            layer.SetTarget(r, true);
            doc.RenderAll();
            status.Text = "";
        };
        var ok = false;
        d.Body = body;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        d.AddButton("Apply", true, () => { ok = true; d.DialogResult = true; });
        d.Loaded += (_, _) => { PlaceBeside(d, owner); timer.Stop(); timer.Start(); };
        d.ShowDialog();
        timer.Stop();
        // Bumping the counter after close makes any render still in flight discard its result.
        version++;
        if (ok)
        {
            var snapshot = new AdjustContext { V = new Dictionary<string, double>(ctx.V), Curves = ctx.Curves };
            // Recomputed synchronously from the final values rather than reusing the last preview,
            // which may be stale or switched off.
            layer.SetTarget(Filters.Masked(original, fn(snapshot, original, w, h), sel), true);
            doc.RenderAll();
            layer.RefreshThumbnail(56);
            doc.RefreshThumbnail();
            // Trailing ellipses or dots are stripped for the history name, so "Levels…" becomes
            // "Levels", plus " (mask)" when the mask is being edited.
            doc.Record(title.TrimEnd('…', '.') + (layer.EditMask ? " (mask)" : ""), undo, icon);
            return true;
        }
        // Cancel or close: the untouched pixels go back and the version bump has already stopped
        // late previews.
        layer.SetTarget(original, false);
        doc.RenderAll();
        return false;
    }

    /// <summary>
    /// Layer mode: the adjustment is stored ON the layer (non-destructive). Used both for
    /// "New Adjustment Layer" and for editing an existing one. <paramref name="build"/> maps
    /// the current control values to the layer's AdjustmentSpec; <paramref name="curve"/> is
    /// the starting curve for tone dialogs (null to start blank).
    /// </summary>
    public static bool ShowLayer(Window owner, Document doc, Layer layer, string subtitle,
        IList<AdjustParam> ps, Func<AdjustContext, AdjustmentSpec> build, IList<Point>? curve, bool isNew)
    {
        // The existing spec is kept to restore on cancel or when preview is off; its Title also
        // names the dialog, so it must be non-null.
        var original = layer.Adjustment;
        var undo = doc.Capture();
        var ctx = new AdjustContext();
        foreach (var p in ps) ctx.V[p.Key] = p.Def;

        var d = new SkyDialog(owner, original.Title, subtitle ?? "Adjustment layer — non-destructive, edit any time");
        d.WindowStartupLocation = WindowStartupLocation.Manual;
        var body = new StackPanel { Width = 340 };
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        var resets = new List<Action>();
        bool preview = true;
        // The flattened document supplies the histogram, and the given curve seeds the editor.
        BuildParams(body, ps, ctx, () => { timer.Stop(); timer.Start(); }, resets, doc.Flat, curve);
        var (previewCb, _) = Footer(d, resets, () => { timer.Stop(); timer.Start(); });
        previewCb.Click += (_, _) => { preview = previewCb.IsChecked == true; timer.Stop(); timer.Start(); };
        // Runs on the UI thread with no version check, since building a spec is immediate and
        // rendering uses the layer's current state.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            layer.Adjustment = preview ? build(ctx) : original;
            // Hide the layer entirely while "showing original" (Off really shows the original).
            bool v = layer.Visible;
            if (!preview) layer.Visible = false;
            doc.RenderAll();
            // Put back right after the render so the layer's own visibility flag is unchanged once
            // the preview is drawn.
            layer.Visible = v;
        };
        d.Body = body;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        var ok = false;
        d.AddButton(isNew ? "Create" : "Apply", true, () => { ok = true; d.DialogResult = true; });
        d.Loaded += (_, _) => { PlaceBeside(d, owner); timer.Stop(); timer.Start(); };
        d.ShowDialog();
        timer.Stop();
        if (ok)
        {
            // Rebuilt from the final values, because a preview-off tick may have left the original
            // spec in place.
            layer.Adjustment = build(ctx);
            doc.RenderAll();
            doc.RefreshThumbnail();
            // History name depends on mode, e.g. "New Curves Layer" when creating, "Edit Curves"
            // when editing.
            doc.Record(isNew ? "New " + layer.Adjustment!.Title + " Layer" : "Edit " + layer.Adjustment!.Title, undo, "◑");
            return true;
        }
        // Restore (in case the preview had left layer.Adjustment = build(ctx)).
        layer.Adjustment = original;
        doc.RenderAll();
        return false;
    }
}
