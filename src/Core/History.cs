/*
 * Keeps an ordered list of edit steps whose first entry stands for the opened image, with Index
 * splitting applied steps from undone ones. Push drops any undone steps before appending, then
 * trims the oldest steps after the base once the cap is exceeded. TakeUndo and TakeRedo move Index
 * by one and return the entry the caller must revert or reapply. Every change reruns UpdateFlags
 * so bound views see which step is current and which are undone.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace IxtaTor.Core;

public sealed class PixelPatch
{
    public Layer L;
    public bool IsMask;
    public Int32Rect R;
    public uint[] Before;
    public uint[] After;

    /// <summary>
    /// Copies row by row from offset (r.Y + dy) * w + r.X, so with w = 10 and a 4x2 rectangle at
    /// (2,3), src[32..35] and src[42..45] become p[0..3] and p[4..7].
    /// </summary>
    public static uint[] Extract(uint[] src, int w, Int32Rect r)
    {
        var p = new uint[r.Width * r.Height];
        for (int dy = 0; dy < r.Height; dy++)
            Array.Copy(src, (r.Y + dy) * w + r.X, p, dy * r.Width, r.Width);
        return p;
    }
    public static void Put(uint[] dst, int w, Int32Rect r, uint[] data)
    {
        for (int dy = 0; dy < r.Height; dy++)
            Array.Copy(data, dy * r.Width, dst, (r.Y + dy) * w + r.X, r.Width);
    }
}

public sealed class HistoryEntry : INotifyPropertyChanged
{
    public string Name { get; init; }
    public string Icon { get; init; } = "•";
    public DocState Before, After;      // state captured for structural ops
    public PixelPatch Patch;            // cheaper form for pixel edits

    private bool _undone, _current;
    public bool IsUndone { get => _undone; set { if (_undone != value) { _undone = value; OnChanged(); } } }
    public bool IsCurrent { get => _current; set { if (_current != value) { _current = value; OnChanged(); } } }

    public event PropertyChangedEventHandler PropertyChanged;
    void OnChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new(n));
}

public sealed class History
{
    public const int MaxEntries = 80;
    public ObservableCollection<HistoryEntry> Entries { get; } = [];
    public int Index { get; private set; }                 // entries [0, Index) are applied

    public History(string baseName)
    {
        Entries.Add(new HistoryEntry { Name = baseName, Icon = "★" });
        Index = 1;
        UpdateFlags();
    }

    /// <summary>
    /// Index never drops below 1, so the base entry cannot be undone.
    /// </summary>
    public bool CanUndo => Index > 1;
    public bool CanRedo => Index < Entries.Count;

    public void Push(HistoryEntry e)
    {
        while (Entries.Count > Index) Entries.RemoveAt(Entries.Count - 1);
        Index++; Entries.Add(e);
        // Index moves before each collection change, so views answering that change read the new
        // Index. Removal starts at 1 so the base entry stays first, and Index-- keeps Index just past
        // the same last applied entry.
        while (Entries.Count > MaxEntries) { Index--; Entries.RemoveAt(1); }
        UpdateFlags();
    }
    public HistoryEntry TakeUndo() { if (!CanUndo) return null; Index--; var e = Entries[Index]; UpdateFlags(); return e; }
    public HistoryEntry TakeRedo() { if (!CanRedo) return null; var e = Entries[Index]; Index++; UpdateFlags(); return e; }

    void UpdateFlags()
    {
        for (int i = 0; i < Entries.Count; i++)
        { Entries[i].IsUndone = i >= Index; Entries[i].IsCurrent = i == Index - 1; }
    }
}
