/*
 * Runs the editor's main window. The constructor wires the home screen, tool controller, canvas
 * and colour picker together and restores the saved window size. SwitchTo is the one place where
 * the active document changes: it moves event subscriptions from the old document to the new one
 * and refreshes panels, tabs, status and title. Opening sends a path to the PSD reader, the
 * project loader or a flat-image loader, and saving or exporting picks a writer by extension.
 * Ctl.FinishPending runs before every switch, save, export, return to home and close, so pending
 * tool work lands in the document it belongs to.
 */
using Microsoft.Win32;
using IxtaTor.Core;
using IxtaTor.Core.Psd;
using IxtaTor.Tools;
using IxtaTor.UI;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxtaTor;

public partial class MainWindow : Window, IEditorHost
{
    /// <summary>
    /// Open documents in tab order. The home screen reads this same collection through OpenDocs,
    /// and OpenPath searches it by file path, so a file that is already open is switched to instead
    /// of loaded twice.
    /// </summary>
    public ObservableCollection<Document> Docs { get; } = new();
    private readonly HomeView _home = new();
    /// <summary>
    /// Warnings from the PSD reader, keyed by the Document instance. Only PSD opens add an entry,
    /// and they add one even when the list is empty.
    /// </summary>
    private readonly Dictionary<Document, List<string>> _importNotes = new();
    private readonly Dictionary<ToolGroup, ToggleButton> _toolButtons = new();

    /// <summary>
    /// Starting colours are dark grey for the foreground and white for the background. The picker
    /// shows whichever one _editingBg selects.
    /// </summary>
    private Color _fg = Color.FromRgb(30, 30, 36), _bg = Colors.White;
    private readonly DispatcherTimer _opCommit = new() { Interval = TimeSpan.FromMilliseconds(450) };

    public MainWindow()
    {
        InitializeComponent();
        // Ctl is created before the canvas gets it and before the Build calls and OnToolChanged
        // run, since those use Ctl.
        Ctl = new ToolController(this) { Canvas = Canvas };
        Canvas.Ctl = Ctl;
        Ctl.ToolChanged += OnToolChanged;
        _home.NewDoc = () => NewDocument();
        // Presets from the home screen always get a white background; only NewDocument offers a
        // choice.
        _home.NewPreset = (w, h, n) => CreateDocument(w, h, n, Colors.White);
        _home.Open = OpenFiles;
        _home.OpenRecent = OpenPath;
        _home.ResumeDoc = d => { SwitchTo(d); ShowEditor(); };
        _home.Shortcuts = () => InfoDialogs.Shortcuts(this);
        _home.About = () => InfoDialogs.About(this);
        _home.OpenDocs = () => Docs;
        HomeHost.Content = _home;

        // Each render restarts this timer. Thumbnails and the navigator are therefore refreshed
        // once, 320 ms after the last render, not on every stroke.
        _thumbTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        _thumbTimer.Tick += (_, _) => { _thumbTimer.Stop(); RefreshThumbsAndNavigator(); };
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2400) };
        // After 2400 ms with no new toast, the toast fades to transparent over 260 ms.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ToastPanel.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(260))); };

        BuildMenu();
        BuildToolbar();
        BuildColorWell();
        BuildPanels();
        BuildTaskBar();

        Canvas.ViewChanged += OnViewChanged;
        Canvas.CursorMoved += OnCursorMoved;
        // The picker edits the colour that _editingBg selects. updatePicker is false so the colour
        // is not pushed back into the picker that just raised it.
        Picker.ColorChanged += c => { if (_editingBg) SetBg(c, updatePicker: false); else SetFg(c, updatePicker: false); };
        Picker.SetColor(_fg);

        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
        // If the window loses focus while space is held, the key-up never reaches this window.
        // Clearing SpaceHeld here keeps the canvas from staying in pan mode.
        Deactivated += (_, _) => { if (Ctl.SpaceHeld) { Ctl.SpaceHeld = false; Canvas.UpdateCursor(); } };
        StateChanged += (_, _) => UpdateChromeMargin();
        Loaded += OnLoaded;
        Closing += OnClosing;
        DragEnter += OnDragOver;
        DragOver += OnDragOver;
        DragLeave += (_, _) => DropOverlay.Visibility = Visibility.Collapsed;
        Drop += OnDrop;

        // Stored sizes are clamped to MinWidth and MinHeight, so a zero or tiny saved size still
        // opens a usable window.
        var s = AppStore.Settings;
        Width = Math.Max(MinWidth, s.WindowWidth);
        Height = Math.Max(MinHeight, s.WindowHeight);
        if (s.Maximized) WindowState = WindowState.Maximized;
        ShowHome();
        OnToolChanged();
        UpdateTitle();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Applied once here as well, because a maximized state restored in the constructor also
        // needs the smaller margin once the window exists.
        UpdateChromeMargin();
        // Each startup file goes through OpenPath. Duplicates switch instead of reloading, and a
        // file that fails shows its own alert without stopping the rest.
        foreach (var f in App.StartupFiles) OpenPath(f);
        // Queued at ApplicationIdle so the self test starts only after the window has finished
        // loading and rendering.
        if (App.SelfTest) Dispatcher.BeginInvoke(new Action(RunSelfTest), DispatcherPriority.ApplicationIdle);
    }

    #region IEditorHost

    public Document? ActiveDoc => _active;
    public Color Fg => _fg;
    public Color Bg => _bg;
    public Canvas TextHost => TextLayer;

    /// <summary>
    /// The public setters always sync the picker; the private overloads let the picker's own change
    /// event skip that.
    /// </summary>
    public void SetFg(Color c) => SetFg(c, true);
    public void SetBg(Color c) => SetBg(c, true);

    private void SetFg(Color c, bool updatePicker)
    {
        _fg = c;
        // The picker follows the foreground only while it is not editing the background.
        // ApplyTextStyle passes the new colour on to active text.
        if (updatePicker && !_editingBg) Picker.SetColor(c);
        UpdateColorWell();
        Ctl.ApplyTextStyle();
    }

    private void SetBg(Color c, bool updatePicker)
    {
        _bg = c;
        if (updatePicker && _editingBg) Picker.SetColor(c);
        UpdateColorWell();
    }

    public void Toast(string msg)
    {
        ToastText.Text = msg;
        // Starting a new animation replaces a running fade-out, so a toast that arrives while
        // fading comes back to full opacity. Restarting the timer gives it a full 2400 ms again.
        ToastPanel.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
        _toastTimer.Stop(); _toastTimer.Start();
    }

    /// <summary>
    /// A tool's state change rebuilds the options bar and redraws the canvas, which may show tool
    /// overlays.
    /// </summary>
    public void OnToolStateChanged() { BuildOptions(); Canvas.InvalidateVisual(); }

    #endregion

    #region Chrome

    /// <summary>
    /// The borderless window is sized to the work area, but WindowChrome only asks WM_NCCALCSIZE
    /// to keep the top edge inside it, so a maximized window overlaps the screen by
    /// the resize-frame + top-padding amount — hiding native window controls and pushing the
    /// top/right edges past the monitor. Shrink the chrome by exactly that overlap when
    /// maximized so it fits the screen, and restore it when un-maximized.
    /// </summary>
    private void UpdateChromeMargin()
    {
        if (WindowState == WindowState.Maximized)
        {
            // This fallback stays if the DPI lookup or the system-metric call throws, because the
            // catch leaves overlap untouched.
            double overlap = 7; // fallback: padded border, no resize handles
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                // d is the window's DPI as an integer. At 150 % scaling DpiScaleX is 1.5, so d is
                // 144; the cast truncates any fraction.
                uint d = (uint)(96 * dpi.DpiScaleX);
                int frame = GetSystemMetricsForDpi(32, d)   // SM_CXFRAME
                          + GetSystemMetricsForDpi(92, d);  // SM_CXPADDEDBORDER
                // The metrics come back in physical pixels and are converted to device-independent
                // units. For example, a frame plus padded border of 12 px at 1.5 scale gives a
                // margin of 8.
                overlap = frame / dpi.DpiScaleX;
            }
            catch { }
            // The same overlap is used on all four sides, and the maximize glyph switches to the
            // restore icon.
            RootGrid.Margin = new Thickness(overlap);
            MaxIcon.Kind = "win-restore";
        }
        else
        {
            RootGrid.Margin = new Thickness(0);
            MaxIcon.Kind = "win-max";
        }
    }

    private void OnMinClick(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal; the StateChanged handler then adjusts the margin and
    /// icon.
    /// </summary>
    private void OnMaxClick(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnCloseClick(object s, RoutedEventArgs e) => Close();

    private void OnHomeClick(object s, RoutedEventArgs? e)
    {
        // The home button acts as a toggle. From home it returns to the editor only when a
        // document is active; otherwise it shows home.
        if (HomeHost.Visibility == Visibility.Visible && _active != null) ShowEditor();
        else ShowHome();
    }
    private void OnUndoClick(object s, RoutedEventArgs e) => Undo();
    private void OnRedoClick(object s, RoutedEventArgs e) => Redo();
    private void OnExportClick(object s, RoutedEventArgs e) => ExportDoc();
    private void OnZoomInClick(object s, RoutedEventArgs e) => Canvas.ZoomStep(true);
    private void OnZoomOutClick(object s, RoutedEventArgs e) => Canvas.ZoomStep(false);

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Pending tool work is committed to its document before the dirty flags below are checked.
        Ctl.FinishPending();
        // A snapshot is walked. Each dirty document is brought into view before the prompt.
        // Cancel, or a save that fails or is declined, aborts the whole close, and documents
        // already saved stay saved.
        foreach (var d in Docs.ToList())
        {
            if (!d.IsDirty) continue;
            SwitchTo(d); ShowEditor();
            var r = SkyDialog.AskSave(this, d.Title);
            if (r == SaveChoice.Cancel) { e.Cancel = true; return; }
            if (r == SaveChoice.Save && !SaveDoc(d)) { e.Cancel = true; return; }
        }
        var s = AppStore.Settings;
        s.Maximized = WindowState == WindowState.Maximized;
        // Size is recorded only in the normal state, so closing while maximized keeps the last
        // restored size for the next start.
        if (WindowState == WindowState.Normal) { s.WindowWidth = Width; s.WindowHeight = Height; }
        AppStore.SaveSettings();
    }

    #endregion

    #region Home / editor switching

    private void ShowHome()
    {
        // Pending tool work is finished before the editor is hidden, and the home list is
        // refreshed so recent files and open documents are current.
        Ctl.FinishPending();
        _home.Refresh();
        HomeHost.Visibility = Visibility.Visible;
        Editor.Visibility = Visibility.Collapsed;
        ExportBtn.Visibility = Visibility.Collapsed;
        UndoBtn.Visibility = RedoBtn.Visibility = Visibility.Collapsed;
        UpdateTitle();
    }

    private void ShowEditor()
    {
        HomeHost.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Visible;
        ExportBtn.Visibility = _active != null ? Visibility.Visible : Visibility.Collapsed;
        UndoBtn.Visibility = RedoBtn.Visibility = Visibility.Visible;
        // The empty hint and the export button both depend only on whether a document is active.
        EmptyHint.Visibility = _active == null ? Visibility.Visible : Visibility.Collapsed;
        UpdateTitle();
        Canvas.Focus();
    }

    private void UpdateTitle()
    {
        if (_active != null && Editor.Visibility == Visibility.Visible)
        {
            // For example: "photo.png  ·  1920 × 1080  ·  " followed by the document's zoom text.
            TitleText.Text = $"{_active.TabTitle}  ·  {_active.Width} × {_active.Height}  ·  {_active.ZoomText}";
            Title = _active.Title + " — IxtaTor";
        }
        else { TitleText.Text = "IxtaTor"; Title = "IxtaTor"; }
        // Undo and redo state is updated even on the home screen, where the buttons are hidden, so
        // it is already right when the editor returns.
        UndoBtn.IsEnabled = _active?.History.CanUndo ?? false;
        RedoBtn.IsEnabled = _active?.History.CanRedo ?? false;
    }

    private void AddDocument(Document d)
    {
        Docs.Add(d);
        // Layer thumbnails are built before the switch, so the panels bound in SwitchTo show them
        // at once.
        d.RefreshAllLayerThumbs();
        SwitchTo(d);
        ShowEditor();
    }

    private void SwitchTo(Document d)
    {
        // Switching to the document already active only rebuilds tabs. Running the full path would
        // subscribe the same handlers a second time.
        if (ReferenceEquals(_active, d)) { RebuildTabs(); return; }
        Ctl.FinishPending();   // close over the OLD document before we switch
        if (_active != null)
        {
            // Unsubscribing stops a background document's renders and history changes from driving
            // this window's panels, title and thumbnails.
            _active.Rendered -= OnDocRendered;
            _active.StructureChanged -= OnDocStructure;
            _active.PropertyChanged -= OnDocProperty;
            _active.History.Entries.CollectionChanged -= OnHistoryChanged;
        }
        _active = d;
        if (d != null)
        {
            d.Rendered += OnDocRendered;
            d.StructureChanged += OnDocStructure;
            d.PropertyChanged += OnDocProperty;
            d.History.Entries.CollectionChanged += OnHistoryChanged;
        }
        Canvas.Doc = d;
        Ctl.OnDocumentSwitched();
        BindPanels();
        RebuildTabs();
        RefreshThumbsAndNavigator();
        RebuildTaskBar();
        EmptyHint.Visibility = d == null ? Visibility.Visible : Visibility.Collapsed;
        ExportBtn.Visibility = (d != null && Editor.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
        UpdateStatus();
        UpdateTitle();
    }

    /// <summary>
    /// A render only restarts the thumbnail debounce; the dirty rectangle is not used.
    /// </summary>
    private void OnDocRendered(Int32Rect r) { _thumbTimer.Stop(); _thumbTimer.Start(); }
    /// <summary>
    /// Structure changes update status, title and task bar at once, while thumbnails wait for the
    /// debounce.
    /// </summary>
    private void OnDocStructure() { UpdateStatus(); UpdateTitle(); RebuildTaskBar(); _thumbTimer.Stop(); _thumbTimer.Start(); }
    private void OnDocProperty(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties matter here; any other change is ignored.
        switch (e.PropertyName)
        {
            case nameof(Document.TabTitle): UpdateTitle(); break;
            case nameof(Document.ActiveLayer): SyncLayerSelection(); break;
            case nameof(Document.HasSelection): RebuildTaskBar(); break;
        }
    }
    private void OnHistoryChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    { UpdateTitle(); SyncHistorySelection(); }

    #endregion

    #region Documents

    private void CreateDocument(int w, int h, string name, Color bg)
    {
        var d = Document.CreateBlank(w, h, name, bg);
        AddDocument(d);
    }

    public void NewDocument()
    {
        int? cw = null, ch = null;
        // The clipboard image's pixel size is offered to the dialog as a suggestion. Any clipboard
        // error is swallowed, so the dialog opens without a suggestion.
        try { if (Clipboard.ContainsImage()) { var img = Clipboard.GetImage(); if (img != null) { cw = img.PixelWidth; ch = img.PixelHeight; } } } catch { }
        var r = NewDocumentDialog.Show(this, _fg, cw, ch);
        // A null result means the dialog was cancelled, and no document is created.
        if (r != null) CreateDocument(r.Width, r.Height, r.Name, r.Background);
    }

    public void OpenFiles()
    {
        var dlg = new OpenFileDialog { Filter = "All supported|*.skyphoto;*.psd;*.psb;*.png;*.jpg;*.jpeg;*.jfif;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.ico;*.jxr;*.wdp" +
                "|Sky Photo project (*.skyphoto)|*.skyphoto|Photoshop (*.psd, *.psb)|*.psd;*.psb|Images|*.png;*.jpg;*.jpeg;*.jfif;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic;*.ico|All files|*.*",
            Multiselect = true, Title = "Open" };
        if (!string.IsNullOrEmpty(AppStore.Settings.LastFolder) && Directory.Exists(AppStore.Settings.LastFolder)) dlg.InitialDirectory = AppStore.Settings.LastFolder;
        if (dlg.ShowDialog(this) != true) return;
        // Only the folder of the first selected file is remembered for the next dialog.
        AppStore.Settings.LastFolder = Path.GetDirectoryName(dlg.FileNames[0]);
        foreach (var f in dlg.FileNames) OpenPath(f);
    }

    public void OpenPath(string path)
    {
        // The match is on the exact path string, ignoring case, so two different spellings of one
        // file are not treated as the same document.
        var existing = Docs.FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (existing != null) { SwitchTo(existing); ShowEditor(); return; }
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            Document doc;
            List<string>? psdNotes = null;
            if (ImageIO.IsPsd(path))
            {
                var r = PsdReader.Read(path);
                // The PSD reader returns the document together with its warnings; the file path is
                // set before the composite is rendered.
                doc = r.Doc; doc.FilePath = path; doc.RenderAll(); psdNotes = r.Warnings;
            }
            else if (Path.GetExtension(path).Equals(".skyphoto", StringComparison.OrdinalIgnoreCase))
            {
                doc = ImageIO.LoadProject(path); doc.RenderAll();
            }
            else
            {
                var (px, w, h) = ImageIO.LoadPixels(path);
                // A flat image becomes a document with a single layer named "Background", which is
                // also made the active layer.
                doc = new Document(w, h, Path.GetFileNameWithoutExtension(path), "Open");
                var lay = new Layer("Background", w, h, px);
                doc.Layers.Add(lay); doc.ActiveLayer = lay;
                doc.FilePath = path; doc.RenderAll();
            }
            // Every branch ends with the file name, extension included, as title and with the
            // document marked clean.
            doc.Title = Path.GetFileName(path); doc.IsDirty = false;
            if (psdNotes != null) _importNotes[doc] = psdNotes;
            AddDocument(doc);
            AppStore.AddRecent(path, doc.Width, doc.Height, doc.Flat);
            // The note count picks the plural: 1 gives "1 note", 3 gives "3 notes". A PSD with no
            // notes reports its layer count instead, and other files show no toast.
            if (psdNotes != null && psdNotes.Count > 0) Toast($"Photoshop file opened — {psdNotes.Count} note{(psdNotes.Count == 1 ? "" : "s")} (File ▸ Photoshop compatibility)");
            else if (psdNotes != null) Toast($"Photoshop file opened — {doc.Layers.Count} editable layers");
        }
        catch (Exception ex)
        {
            // A file that failed is dropped from the recent list, and the home screen is refreshed
            // so its entry disappears there too.
            AppStore.RemoveRecent(path);
            SkyDialog.Alert(this, "Couldn't open file", Path.GetFileName(path) + "\n\n" + ex.Message);
            if (HomeHost.Visibility == Visibility.Visible) _home.Refresh();
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Returns true only when a file was written. Returns false for a null document, a cancelled
    /// dialog, a declined prompt or an error; OnClosing relies on this to decide whether to close.
    /// </summary>
    public bool SaveDoc(Document? d, bool saveAs = false)
    {
        if (d == null) return false;
        Ctl.FinishPending();
        var path = d.FilePath;
        // .skyphoto and .psd keep layers. A .psb path is always sent through Save As, so it is
        // never overwritten in place.
        bool wasProject = path != null && (Path.GetExtension(path).Equals(".skyphoto", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".psd", StringComparison.OrdinalIgnoreCase));
        if (path != null && Path.GetExtension(path).Equals(".psb", StringComparison.OrdinalIgnoreCase)) saveAs = true;
        bool wasFlat = path != null && !wasProject;
        if (saveAs || path == null)
        {
            var dlg = new SaveFileDialog { Filter = "Sky Photo project (*.skyphoto)|*.skyphoto|Photoshop document (*.psd)|*.psd|PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg|TIFF image (*.tif)|*.tif|Bitmap (*.bmp)|*.bmp",
                FileName = Path.GetFileNameWithoutExtension(d.Title), Title = "Save as", AddExtension = true };
            if (!string.IsNullOrEmpty(AppStore.Settings.LastFolder) && Directory.Exists(AppStore.Settings.LastFolder)) dlg.InitialDirectory = AppStore.Settings.LastFolder;
            if (dlg.ShowDialog(this) != true) return false;
            path = dlg.FileName; AppStore.Settings.LastFolder = Path.GetDirectoryName(path);
        }
        else if (wasFlat && d.Layers.Count > 1)
        {
            if (SkyDialog.Confirm(this, "Keep your layers?", $"“{Path.GetFileName(path)}” can't store layers. Save as a Sky Photo project instead to keep them editable?", "Save as project", "Flatten & save"))
                return SaveDoc(d, saveAs: true);
        }
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            if (Path.GetExtension(path).Equals(".skyphoto", StringComparison.OrdinalIgnoreCase))
            {
                ImageIO.SaveProject(d, path);
            }
            else if (Path.GetExtension(path).Equals(".psd", StringComparison.OrdinalIgnoreCase))
            {
                // Declining the styles prompt returns false, so no file is written and the
                // document stays dirty.
                if (d.Layers.Any(l => l.Style?.Enabled == true) &&
                    !SkyDialog.Confirm(this, "PSD layer styles", "Effects will be baked into their individual layers. Save a .skyphoto project to keep styles editable.", "Save PSD", "Cancel")) return false;
                PsdWriter.Save(d, path);
            }
            else ImageIO.SaveImage(path, d.Flat, d.Width, d.Height, AppStore.Settings.JpegQuality);
            // After a successful save the document points at the new path, its title and tab
            // change, and it counts as clean.
            d.FilePath = path; d.Title = Path.GetFileName(path); d.IsDirty = false;
            AppStore.AddRecent(path, d.Width, d.Height, d.Flat);
            Toast("Saved " + Path.GetFileName(path));
            RebuildTabs();
            return true;
        }
        catch (Exception ex) { SkyDialog.Alert(this, "Couldn't save", ex.Message); return false; }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Export writes a copy: the document's path, title and dirty flag are never changed here.
    /// </summary>
    public void ExportDoc()
    {
        if (!RequireDoc()) return;
        Ctl.FinishPending();
        var doc = _active!;
        var opts = ExportDialog.Show(this, doc);
        if (opts == null) return;
        // Any format not listed falls back to PNG.
        string ext = opts.Format switch { "PSD" => ".psd", "JPG" => ".jpg", "TIFF" => ".tif", "BMP" => ".bmp", "GIF" => ".gif", _ => ".png" };
        var dlg = new SaveFileDialog { Filter = $"{opts.Format} image (*{ext})|*{ext}", FileName = Path.GetFileNameWithoutExtension(doc.Title) + ext, Title = "Export", AddExtension = true };
        if (!string.IsNullOrEmpty(AppStore.Settings.LastFolder) && Directory.Exists(AppStore.Settings.LastFolder)) dlg.InitialDirectory = AppStore.Settings.LastFolder;
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // PSD export ignores the scale option, does not add to recent files, and returns early
            // after its toast.
            if (opts.Format == "PSD")
            {
                if (doc.Layers.Any(l => l.Style?.Enabled == true) &&
                    !SkyDialog.Confirm(this, "PSD layer styles", "Effects will be baked into their individual layers. Keep a .skyphoto project for editable styles.", "Export PSD", "Cancel")) return;
                PsdWriter.Save(doc, dlg.FileName);
                AppStore.Settings.LastFolder = Path.GetDirectoryName(dlg.FileName);
                Toast($"Exported layered PSD — {doc.Layers.Count} layers");
                return;
            }
            uint[] px = doc.Flat; int w = doc.Width, h = doc.Height;
            // Scale is applied only when it differs from 1 by more than 0.001. For example, 1920 ×
            // 1080 at 0.5 becomes 960 × 540, and a tiny scale still yields at least 1 × 1.
            if (Math.Abs(opts.Scale - 1.0) > 0.001)
            {
                int nw = Math.Max(1, (int)Math.Round(w * opts.Scale));
                int nh = Math.Max(1, (int)Math.Round(h * opts.Scale));
                px = Transforms.Resize(px, w, h, nw, nh);
                w = nw; h = nh;
            }
            // Quality comes from the export dialog, not from the JPEG setting used by SaveDoc.
            ImageIO.SaveImage(dlg.FileName, px, w, h, opts.Quality);
            AppStore.Settings.LastFolder = Path.GetDirectoryName(dlg.FileName);
            // The recent list gets the exported file with its output size and scaled pixels.
            AppStore.AddRecent(dlg.FileName, w, h, px);
            Toast("Exported " + Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex) { SkyDialog.Alert(this, "Export failed", ex.Message); }
        finally { Mouse.OverrideCursor = null; }
    }

    #endregion
}
