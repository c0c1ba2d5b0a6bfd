/*
 * Persists user settings and the recently-opened list as JSON, with PNG thumbnails, in a folder
 * under the application-data directory. Load replaces the default Settings with the saved file,
 * and every read or write swallows errors, falling back to defaults or an empty list. The recent
 * list is read from disk on each call, filtered to files that still exist, sorted newest first and
 * capped at 24. AddRecent rewrites that list and the thumbnail, which is keyed by a hash of the
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace IxtaTor.Core;

/// <summary>
/// The JsonIgnore properties are computed for display and are not written to recent.json.
/// </summary>
public sealed class RecentItem
{
    public string? Path { get; set; }
    public DateTime LastOpened { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// These assume Path is set, as it is on every entry AddRecent creates.
    /// </summary>
    [JsonIgnore] public string Name => System.IO.Path.GetFileName(Path!);
    [JsonIgnore] public string Info => $"{Width} × {Height}  ·  {Ago(LastOpened)}";
    /// <summary>
    /// Each read calls GetCachedThumb, which loads the image from disk again.
    /// </summary>
    [JsonIgnore] public BitmapSource? Thumb => AppStore.GetCachedThumb(Path!);
    [JsonIgnore] public string Kind => System.IO.Path.GetExtension(Path!).TrimStart('.').ToUpperInvariant();
    /// <summary>
    /// Compares against local time, matching the DateTime.Now stored by AddRecent. An entry 90
    /// minutes old shows "1 h ago", and from 7 days on the date is shown instead.
    /// </summary>
    private static string Ago(DateTime t)
    {
        var ts = DateTime.Now - t;
        if (ts.TotalMinutes < 1) return "just now";
        if (ts.TotalHours < 1) return $"{(int)ts.TotalMinutes} min ago";
        if (ts.TotalDays < 1) return $"{(int)ts.TotalHours} h ago";
        if (ts.TotalDays < 7) return $"{(int)ts.TotalDays} d ago";
        return t.ToString("MMM d, yyyy");
    }
}

/// <summary>
/// These initial values apply on first run and to any property missing from settings.json, since
/// the deserializer keeps initializer values.
/// </summary>
public sealed class AppSettings
{
    public string? LastFolder { get; set; }
    public List<string>? Swatches { get; set; }
    public bool ShowRulersHint { get; set; } = true;
    public int JpegQuality { get; set; } = 92;
    public double WindowWidth { get; set; } = 1600;
    public double WindowHeight { get; set; } = 960;
    public bool Maximized { get; set; } = true;
}

public static class AppStore
{
    public static string Dir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxtaTor");
    static string ThumbDir => Path.Combine(Dir, "thumbs");
    static string RecentFile => Path.Combine(Dir, "recent.json");
    static string SettingsFile => Path.Combine(Dir, "settings.json");
    public static AppSettings Settings { get; private set; } = new();

    public static void Load()
    {
        try
        {
            Directory.CreateDirectory(ThumbDir);
            // A missing or unreadable file leaves the defaults, and a JSON null also yields fresh
            // settings.
            if (File.Exists(SettingsFile)) Settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new();
        }
        catch { Settings = new(); }
    }

    public static void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static List<RecentItem> GetRecent()
    {
        // Entries whose files no longer exist are dropped here. AddRecent and RemoveRecent write
        // this filtered list back, so stale entries disappear at the next write.
        try { return File.Exists(RecentFile) ? (JsonSerializer.Deserialize<List<RecentItem>>(File.ReadAllText(RecentFile)) ?? new()).Where(r => File.Exists(r.Path)).OrderByDescending(r => r.LastOpened).Take(24).ToList() : new(); }
        catch { return new(); }
    }

    public static void AddRecent(string path, int w, int h, uint[]? flat)
    {
        try
        {
            Directory.CreateDirectory(ThumbDir);
            var list = GetRecent();
            // Matching ignores case, in line with ThumbPath lowercasing the path before hashing.
            list.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, new RecentItem { Path = path, LastOpened = DateTime.Now, Width = w, Height = h });
            File.WriteAllText(RecentFile, JsonSerializer.Serialize(list.Take(24).ToList(), new JsonSerializerOptions { WriteIndented = true }));
            if (flat != null)
            {
                // Only called when pixels are supplied; otherwise any earlier thumbnail file is
                // left as it is.
                var bgra = ImageIO.MakeThumbPixels(flat, w, h, 360, out int tw, out int th);
                File.WriteAllBytes(ThumbPath(path), ImageIO.EncodePng(bgra, tw, th));
            }
        }
        catch { }
    }

    public static void RemoveRecent(string path)
    {
        try
        {
            var list = GetRecent(); list.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
            File.WriteAllText(RecentFile, JsonSerializer.Serialize(list));
        }
        catch { }
    }

    /// <summary>
    /// Empties the recent list; cached thumbnails stay until AddRecent overwrites them.
    /// </summary>
    public static void ClearRecent()
    {
        try { File.WriteAllText(RecentFile, JsonSerializer.Serialize(new List<RecentItem>())); }
        catch { }
    }

    static string ThumbPath(string path)
    {
        // The cache name is the first 16 hex characters of the SHA-1 of the lowercased path, so
        // differently cased spellings of one path share a thumbnail.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant())));
        return Path.Combine(ThumbDir, hash[..16] + ".png");
    }

    public static BitmapSource? GetCachedThumb(string path)
    {
        try
        {
            var t = ThumbPath(path);
            if (File.Exists(t))
            {
                var bi = new BitmapImage();
                // Loading with OnLoad from an in-memory copy means the file is not held open.
                // Freeze lets the image be used from other threads.
                bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = new MemoryStream(File.ReadAllBytes(t)); bi.EndInit(); bi.Freeze();
                return bi;
            }
            // With no cached PNG, a thumbnail is decoded from the image file itself. Any exception
            // returns null.
            return ImageIO.LoadThumbnail(path, 360); // fall back to live decode thumb
        }
        catch { return null; }
    }
}
