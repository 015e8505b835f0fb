/*
 * Wraps one archive entry as a row of the listing, holding its sort keys and the formatted text
 * for each column. The constructor fixes SortSize and SortPacked once. They come from the folder
 * totals when these are given, and otherwise from the entry itself. Ratio, RatioText, RatioBar and
 * RatioVisibility are all derived from those two values. The shared Up instance is the ".." row,
 * and its IsUp flag blanks most columns.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using NeoZip.Core.Archives;

namespace NeoZip;

/// <summary>Eine Zeile im Archiv-Listing – mit allem, was die Spalten brauchen.</summary>
public sealed class EntryItem
{
    public EntryItem(ArchiveEntry entry, (long Size, long Packed)? folderSize)
    {
        Entry = entry;
        // A negative entry size counts as 0 for sorting, and a missing packed size counts as 0.
        SortSize = folderSize is { } f ? f.Size : Math.Max(0, entry.Size);
        SortPacked = folderSize is { } g ? g.Packed : entry.PackedSize ?? 0;
    }

    public ArchiveEntry Entry { get; }
    public bool IsUp { get; private init; }

    /// <summary>Sortierwerte; bei Ordnern die aufsummierten Größen.</summary>
    public long SortSize { get; }
    public long SortPacked { get; }

    public string Name => IsUp ? ".." : Entry.Name;

    /// <summary>
    /// For example, size 1000 and packed 250 give 0.75. Packed larger than size clamps to 0. A zero
    /// or negative value on either side gives 0 rather than dividing by zero.
    /// </summary>
    public double Ratio
        => SortSize <= 0 || SortPacked <= 0 ? 0
         : Math.Clamp(1.0 - (double)SortPacked / SortSize, 0, 1);

    /// <summary>
    /// A directory shows its summed size, or "&lt;DIR&gt;" when that sum is 0. A file with a
    /// negative size shows "?".
    /// </summary>
    public string SizeText
        => IsUp ? "" : Entry.IsDirectory ? (SortSize > 0 ? Fmt.Size(SortSize) : "<DIR>") : Entry.Size >= 0 ? Fmt.Size(Entry.Size) : "?";

    public string PackedText => IsUp || SortPacked <= 0 ? "" : Fmt.Size(SortPacked);
    public string RatioText => $"{Ratio:P0}";
    /// <summary>0–100, für den ScaleTransform-Balken der Ratio-Zelle.</summary>
    public double RatioBar => 100.0 * Ratio;
    public Visibility RatioVisibility
        => IsUp || SortPacked <= 0 || SortSize <= 0 ? Visibility.Hidden : Visibility.Visible;

    /// <summary>
    /// Timestamps from 1980 or earlier are left blank.
    /// </summary>
    public string DateText => Entry.Modified is { Year: > 1980 } t ? t.ToString("dd.MM.yyyy HH:mm") : "";
    /// <summary>
    /// The CRC is printed as eight uppercase hex digits and is never shown for directories.
    /// </summary>
    public string CrcText => Entry.Crc is { } c && !Entry.IsDirectory ? c.ToString("X8") : "";

    public Visibility LockVisibility => Entry.Encrypted ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Segoe-Fluent-Glyph nach Dateityp.</summary>
    public string Glyph
    {
        get
        {
            if (IsUp) return "\uE74A";                      // BackToWindow
            if (Entry.IsDirectory) return "\uE8B7";         // FolderOpen
            return Path.GetExtension(Entry.Name).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or ".svg" or ".heic" => "\uEB9F", // MatchToScreen
                ".mp3" or ".wav" or ".flac" or ".ogg" or ".m4a" => "\uE8D6",                                 // Audio
                ".mp4" or ".mkv" or ".avi" or ".mov" or ".webm" => "\uE714",                                 // Video
                ".zip" or ".7z" or ".rar" or ".tar" or ".gz" or ".zst" or ".br" or ".xz" => "\uF012",        // ZipFolder
                ".exe" or ".msi" or ".dll" or ".bat" or ".cmd" or ".ps1" => "\uE756",        // CommandPrompt
                ".pdf" => "\uEA90",
                ".cs" or ".js" or ".ts" or ".py" or ".json" or ".xml" or ".html" or ".css" or ".xaml" => "\uE943", // Code
                _ => "\uE8A5",                              // Document
            };
        }
    }

    public Brush GlyphBrush
    {
        // FindResource throws when the key is missing, so these three brush keys must exist in the
        // application resources.
        get => (Brush)Application.Current.FindResource(
            IsUp ? "TextMute" : Entry.IsDirectory ? "FolderBrush" : "TextDim");
    }

    /// <summary>
    /// IsUp has a private init, so it can be set only here, inside the class.
    /// </summary>
    public static readonly EntryItem Up = new(new ArchiveEntry("..", true, 0, null, null, null, false), null) { IsUp = true };
}
