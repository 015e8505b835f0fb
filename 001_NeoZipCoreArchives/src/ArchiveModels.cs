namespace NeoZip.Core.Archives;

/// <summary>Ein Eintrag innerhalb eines Archivs.</summary>
public sealed record ArchiveEntry(
    string Path,               // immer mit "/" als Trenner, relativ, ohne führenden Slash
    bool IsDirectory,
    long Size,                 // unkomprimierte Größe in Bytes
    long? PackedSize,          // komprimierte Größe, falls bekannt
    DateTime? Modified,
    uint? Crc,
    bool Encrypted)
{
    /// <summary>
    /// Both split at the last "/": "a/b/c.txt" gives Name "c.txt" and Parent "a/b". A top-level
    /// entry has Parent "".
    /// </summary>
    public string Name => Path.Contains('/') ? Path[(Path.LastIndexOf('/') + 1)..] : Path;
    public string Parent => Path.Contains('/') ? Path[..Path.LastIndexOf('/')] : "";
}

/// <summary>Fortschrittsmeldung aus einer laufenden Operation.</summary>
public sealed record ArchiveProgress(
    string Phase,              // "Packen" / "Entpacken" / "Prüfen"
    string Current,            // gerade bearbeitete Datei
    long DoneBytes,
    long TotalBytes,           // 0, wenn unbekannt
    int DoneFiles,
    int TotalFiles)            // 0, wenn unbekannt
{
    /// <summary>0–1; 0, wenn weder Bytes noch Dateien bekannt sind.</summary>
    public double Fraction => TotalBytes > 0 ? Math.Clamp((double)DoneBytes / TotalBytes, 0, 1)
        : TotalFiles > 0 ? (double)DoneFiles / TotalFiles : 0;
}

/// <summary>Ergebnis einer Operation: wieviel geschafft, welche Dateien übersprungen wurden.</summary>
public sealed class ArchiveResult
{
    public int Files { get; set; }
    public int Directories { get; set; }
    public long Bytes { get; set; }
    public List<string> Skipped { get; } = new();     // Dateien, die wegen Zugriff/Zugriffsrecht fehlten
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Only Errors count here; skipped files do not make the result fail.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}

/// <summary>Was beim Entpacken passiert, wenn am Ziel schon eine gleichnamige Datei liegt.</summary>
public enum OverwriteMode
{
    /// <summary>Automatisch umbenennen: "Datei (2).txt".</summary>
    Rename,
    /// <summary>Vorhandene Datei ersetzen.</summary>
    Overwrite,
    /// <summary>Vorhandene Datei behalten, aus dem Archiv nichts tun.</summary>
    Skip,
    /// <summary>Nur ersetzen, wenn im Archiv ein neueres Änderungsdatum steht.</summary>
    IfNewer,
}

/// <summary>
/// Settings for one extraction; init-only, so they cannot change once built.
/// </summary>
public sealed class ExtractOptions
{
    /// <summary>
    /// The default is Rename, so existing files are kept unless another mode is chosen.
    /// </summary>
    public OverwriteMode Overwrite { get; init; } = OverwriteMode.Rename;

    /// <summary>Passwort für verschlüsselte Archive; null = keins.</summary>
    public string? Password { get; init; }

    /// <summary>Filter: welche Eintragspfade (mit "/") übernommen werden. null = alles.</summary>
    public Func<string, bool>? Include { get; init; }

    public bool KeepTimes { get; init; } = true;

    /// <summary>Basis zur Anzeige — der Pfad, gegen den die Eintragspfade aufgelöst werden.</summary>
    public string? BasePath { get; init; }
}

/// <summary>Einstellungen für ein neues Archiv.</summary>
public sealed class PackOptions
{
    public ArchiveKind Kind { get; init; }
    public PackLevel Level { get; init; }
    /// <summary>Worker-Threads für zstd; 0 oder weniger = einer je Prozessor.</summary>
    public int Threads { get; init; }
}
