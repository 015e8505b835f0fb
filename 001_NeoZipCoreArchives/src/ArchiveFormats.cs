namespace NeoZip.Core.Archives;

/// <summary>Welche Archivformate das Programm erkennt und erzeugt.</summary>
/// <remarks>RAR and Unknown are never written: creating or updating them throws.</remarks>
public enum ArchiveKind
{
    Unknown,
    Zip,
    SevenZip,
    /// <summary>.tar.zst — Standard seit Windows 11 24H2 und Ubuntu 24.04.</summary>
    TarZst,
    /// <summary>.tar.br — Brotli ist stark bei Textdaten und im Web üblich.</summary>
    TarBr,
    /// <summary>.tar.gz — der Klassiker unter Linux/macOS.</summary>
    TarGz,
    /// <summary>.tar.xz — unter Linux üblich, sehr klein, aber langsam.</summary>
    TarXz,
    /// <summary>.tar.bz2 — Windows kann dieses Format selbst nicht öffnen.</summary>
    TarBz2,
    /// <summary>Einfaches .tar ohne Kompression — schnell, aber groß.</summary>
    Tar,
    /// <summary>Eine einzelne Datei, mit zstd komprimiert.</summary>
    Zstd,
    /// <summary>Eine einzelne Datei, mit Brotli komprimiert.</summary>
    Brotli,
    /// <summary>Eine einzelne Datei, mit gzip komprimiert.</summary>
    GZip,
    /// <summary>Eine einzelne Datei, mit xz komprimiert.</summary>
    Xz,
    /// <summary>Eine einzelne Datei, mit bzip2 komprimiert.</summary>
    BZip2,
    /// <summary>RAR-Archiv.</summary>
    Rar,
}

/// <summary>
/// Maps each ArchiveKind to its extension, display name and hint, and detects the kind from the
/// file name plus the leading bytes.
/// </summary>
public static class ArchiveFormats
{
    /// <summary>Einzeldatei-Kompression (kein Behälter dafür).</summary>
    public static bool IsSingleFile(ArchiveKind k) => k is ArchiveKind.Zstd or ArchiveKind.Brotli
        or ArchiveKind.GZip or ArchiveKind.Xz or ArchiveKind.BZip2;

    /// <summary>Alle Kombinationen mit .tar als Inhalt.</summary>
    public static bool IsTar(ArchiveKind k) => k is ArchiveKind.TarZst or ArchiveKind.TarBr
        or ArchiveKind.TarGz or ArchiveKind.TarXz or ArchiveKind.TarBz2 or ArchiveKind.Tar;

    /// <summary>Welche Formate beim Anlegen angeboten werden (in dieser Reihenfolge).</summary>
    public static readonly ArchiveKind[] Creatable =
    [
        ArchiveKind.Zip, ArchiveKind.SevenZip, ArchiveKind.TarZst, ArchiveKind.TarBr,
        ArchiveKind.TarGz, ArchiveKind.Tar, ArchiveKind.Zstd, ArchiveKind.Brotli, ArchiveKind.GZip,
    ];

    /// <summary>
    /// Unknown and any unlisted value give "", so SuggestName then returns just the base name.
    /// </summary>
    public static string Extension(ArchiveKind k) => k switch
    {
        ArchiveKind.Zip      => ".zip",
        ArchiveKind.SevenZip => ".7z",
        ArchiveKind.TarZst   => ".tar.zst",
        ArchiveKind.TarBr    => ".tar.br",
        ArchiveKind.TarGz    => ".tar.gz",
        ArchiveKind.TarXz    => ".tar.xz",
        ArchiveKind.TarBz2   => ".tar.bz2",
        ArchiveKind.Tar      => ".tar",
        ArchiveKind.Zstd     => ".zst",
        ArchiveKind.Brotli   => ".br",
        ArchiveKind.GZip     => ".gz",
        ArchiveKind.Xz       => ".xz",
        ArchiveKind.BZip2    => ".bz2",
        ArchiveKind.Rar      => ".rar",
        _ => "",
    };

    public static string DisplayName(ArchiveKind k) => k switch
    {
        ArchiveKind.Zip      => "ZIP",
        ArchiveKind.SevenZip => "7z",
        ArchiveKind.TarZst   => "TAR + zstd",
        ArchiveKind.TarBr    => "TAR + Brotli",
        ArchiveKind.TarGz    => "TAR + gzip",
        ArchiveKind.TarXz    => "TAR + xz",
        ArchiveKind.TarBz2   => "TAR + bzip2",
        ArchiveKind.Tar      => "TAR",
        ArchiveKind.Zstd     => "zstd (eine Datei)",
        ArchiveKind.Brotli   => "Brotli (eine Datei)",
        ArchiveKind.GZip     => "gzip (eine Datei)",
        ArchiveKind.Xz       => "xz (eine Datei)",
        ArchiveKind.BZip2    => "bzip2 (eine Datei)",
        ArchiveKind.Rar      => "RAR",
        _ => "unbekannt",
    };

    /// <summary>Kurzer Erklärungstext für die Formatauswahl.</summary>
    public static string Hint(ArchiveKind k) => k switch
    {
        ArchiveKind.Zip      => "Öffnet jedes System ohne Zusatzprogramm.",
        ArchiveKind.SevenZip => "Sehr klein (LZMA2), etwas langsamer. Öffnen mit 7-Zip, NanaZip oder NeoZip.",
        ArchiveKind.TarZst   => "Sehr schnell bei guter Kompression (zstd). Ideal für große Datenmengen.",
        ArchiveKind.TarBr    => "Brotli: sehr gute Kompression für Texte und Web-Dateien.",
        ArchiveKind.TarGz    => "Klassiker unter Linux/macOS.",
        ArchiveKind.Tar      => "Nur zusammenfassen, nicht komprimieren.",
        ArchiveKind.Zstd     => "Eine einzelne Datei mit zstd komprimieren.",
        ArchiveKind.Brotli   => "Eine einzelne Datei mit Brotli komprimieren.",
        ArchiveKind.GZip     => "Eine einzelne Datei mit gzip komprimieren.",
        _ => "",
    };

    // ---------------------------------------------------------------- erkennen

    /// <summary>Erkennt das Format an Signatur und Endung.</summary>
    public static ArchiveKind Detect(string path)
    {
        // Lowercased here, and the span overload lowercases again, so callers of that overload may
        // pass any case.
        string name = Path.GetFileName(path).ToLowerInvariant();
        // 262 is enough for the tar check: the "ustar" marker starts at offset 257 and is 5 bytes
        // long.
        var head = new byte[262];
        int read;
        try
        {
            using var fs = File.OpenRead(path);
            // A short file gives fewer bytes; only the bytes actually read are passed on.
            read = fs.Read(head);
        }
        catch (IOException) { read = 0; }
        // After an IOException the head is empty, so detection falls back to the name alone.
        return Detect(name, head.AsSpan(0, read));
    }

    /// <summary>Erkennt das Format nur aus Dateinamen und den ersten Bytes.</summary>
    public static ArchiveKind Detect(string fileName, ReadOnlySpan<byte> headSpan)
    {
        string name = fileName.ToLowerInvariant();
        // Copied to an array because the local functions below cannot capture a span.
        byte[] head = headSpan.ToArray();

        bool Starts(byte[] sig) => head.Length >= sig.Length && head.AsSpan(0, sig.Length).SequenceEqual(sig);
        // Short forms .tzst, .tgz, .txz, .tbz2 and .tbz count as tar with the matching
        // compression.
        bool TarName(string ext) => name.EndsWith(".tar" + ext) || (ext == ".zst" && name.EndsWith(".tzst"))
            || (ext == ".gz" && name.EndsWith(".tgz"))
            || (ext == ".xz" && name.EndsWith(".txz")) || (ext == ".bz2" && (name.EndsWith(".tbz2") || name.EndsWith(".tbz")));

        // Signaturen sind eindeutiger als der Name — daher zuerst.
        if (Starts([0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C])) return ArchiveKind.SevenZip;
        if (Starts([0x50, 0x4B, 0x03, 0x04]) || Starts([0x50, 0x4B, 0x05, 0x06])) return ArchiveKind.Zip;
        if (Starts([0x52, 0x61, 0x72, 0x21, 0x1A, 0x07])) return ArchiveKind.Rar;
        // A compressed stream gives no sign that it holds a tar, so the name decides: "a.tar.zst"
        // gives TarZst and "a.zst" gives Zstd.
        if (Starts([0x28, 0xB5, 0x2F, 0xFD])) return TarName(".zst") ? ArchiveKind.TarZst : ArchiveKind.Zstd;
        if (Starts([0x1F, 0x8B])) return TarName(".gz") ? ArchiveKind.TarGz : ArchiveKind.GZip;
        if (Starts([0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00])) return TarName(".xz") ? ArchiveKind.TarXz : ArchiveKind.Xz;
        if (Starts([0x42, 0x5A, 0x68])) return TarName(".bz2") ? ArchiveKind.TarBz2 : ArchiveKind.BZip2;

        // TAR hat keine Anfangssignatur, aber "ustar" bei Offset 257.
        if (head.Length >= 262 && head.AsSpan(257, 5).SequenceEqual("ustar"u8)) return ArchiveKind.Tar;

        // Brotli is recognised only by name. ".tar.br" must be tested before ".br", because it
        // also ends with ".br".
        if (name.EndsWith(".tar.br") || name.EndsWith(".tbr")) return ArchiveKind.TarBr;
        if (name.EndsWith(".br")) return ArchiveKind.Brotli;
        // A ".tar" name without the ustar marker still counts as tar.
        if (name.EndsWith(".tar")) return ArchiveKind.Tar;

        // Reached when neither a signature nor a name matches, for example an empty head with an
        // unknown extension.
        return ArchiveKind.Unknown;
    }

    /// <summary>Einzeldatei-Name ohne Kompressionsendung, für Single-File-Behälter.</summary>
    public static string InnerName(string archivePath)
    {
        // Strips the first matching compression extension, ignoring case: "Bericht.txt.GZ" gives
        // "Bericht.txt".
        string n = Path.GetFileName(archivePath);
        foreach (var ext in new[] { ".zst", ".br", ".gz", ".xz", ".bz2" })
        {
            // The length check stops a name like ".gz" from becoming empty. It takes the
            // ".entpackt" fallback instead.
            if (n.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && n.Length > ext.Length)
                return n[..^ext.Length];
        }
        // With no known extension, "daten" becomes "daten.entpackt".
        return n + ".entpackt";
    }

    /// <summary>Schlägt für eine Quelle einen passenden Archivnamen vor.</summary>
    public static string SuggestName(IReadOnlyList<string> sources, ArchiveKind kind)
    {
        string baseName;
        // Needs at least one source, because both branches read sources[0].
        if (sources.Count == 1)
        {
            // Trailing separators are removed so that "C:\Daten\" gives "Daten" and not an empty
            // name.
            string trimmed = sources[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Folders and single-file kinds keep the full name, so "bild.png" with GZip gives
            // "bild.png.gz". A file packed into a container loses its extension: "bild.png" with
            // Zip gives "bild.zip".
            baseName = Directory.Exists(trimmed) || IsSingleFile(kind)
                ? Path.GetFileName(trimmed)
                : Path.GetFileNameWithoutExtension(trimmed);
        }
        else
        {
            // With several sources, the name comes from the folder holding the first one:
            // "C:\Projekt\a.txt" gives "Projekt.zip".
            string parent = Path.GetDirectoryName(sources[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "";
            baseName = string.IsNullOrEmpty(parent) ? "Archiv" : Path.GetFileName(parent.TrimEnd(Path.DirectorySeparatorChar));
            // A drive root such as "C:\" has no file name part, so "Archiv" is used.
            if (string.IsNullOrEmpty(baseName)) baseName = "Archiv";
        }
        return baseName + Extension(kind);
    }
}
