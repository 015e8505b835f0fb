using System.Formats.Tar;
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Xz;
using SharpCompress.Readers;

namespace NeoZip.Core.Archives;

/// <summary>
/// Liest Archive: auflisten, entpacken, prüfen und Einträge zum Umkopieren reichen.
/// ZIP, 7z und RAR über SharpCompress, die TAR-Varianten über System.Formats.Tar.
/// </summary>
public static class ArchiveReader
{
    private const int Buffer = 64 * 1024;

    // ------------------------------------------------------------------
    //  Auflisten
    // ------------------------------------------------------------------

    public static List<ArchiveEntry> List(string path, string? password, CancellationToken ct)
    {
        var entries = new List<ArchiveEntry>();
        Read(path, Kind(path), password, false, ct, (e, _) => entries.Add(e));

        // Nicht jedes Archiv führt seine Ordner als eigene Einträge; die Liste zeigt sie trotzdem.
        var known = entries.Select(e => e.Path).ToHashSet();
        foreach (var e in entries.ToList())
        {
            for (var p = e.Parent; p.Length > 0 && known.Add(p); p = p.Contains('/') ? p[..p.LastIndexOf('/')] : "")
                entries.Add(new ArchiveEntry(p, true, 0, null, null, null, false));
        }
        return entries;
    }

    /// <summary>
    /// Reicht jeden Eintrag in Archivreihenfolge weiter, dazu eine Funktion, die seinen Inhalt
    /// öffnet, solange der Rückruf läuft. Der Strom kann nicht suchbar sein.
    /// </summary>
    public static void VisitForCopy(string path, ArchiveKind kind, string? password, CancellationToken ct,
        Action<ArchiveEntry, Func<Stream>> visit) => Read(path, kind, password, true, ct, visit);

    /// <summary>Ohne <paramref name="content"/> wird kein Inhalt geöffnet: ZIP, 7z und RAR lesen dann nur die Köpfe.</summary>
    private static void Read(string path, ArchiveKind kind, string? password, bool content, CancellationToken ct,
        Action<ArchiveEntry, Func<Stream>> visit)
    {
        try
        {
            if (kind is ArchiveKind.Zip or ArchiveKind.SevenZip or ArchiveKind.Rar)
            {
                // Ein AES-ZIP mit falschem Kennwort erkennt die Formatsuche nicht mehr; die Art ist bekannt.
                var options = new ReaderOptions { Password = password };
                using var archive = kind == ArchiveKind.Zip ? SharpCompress.Archives.Zip.ZipArchive.OpenArchive(path, options)
                    : ArchiveFactory.OpenArchive(path, options);
                // Solide RAR- und 7z-Archive lassen sich nur der Reihe nach entpacken.
                if (content && archive.IsSolid)
                {
                    using var reader = archive.ExtractAllEntries();
                    while (reader.MoveToNextEntry())
                        Add(reader.Entry, reader.OpenEntryStream);
                }
                else
                {
                    foreach (var e in archive.Entries)
                        Add(e, e.OpenEntryStream);
                }

                void Add(IEntry e, Func<Stream> open)
                {
                    ct.ThrowIfCancellationRequested();
                    var p = Clean(e.Key);
                    if (p.Length == 0) return;
                    // 7z packt solide: die gepackte Größe eines einzelnen Eintrags ist dort unbekannt.
                    Visit(new ArchiveEntry(p, e.IsDirectory, e.Size,
                            kind == ArchiveKind.SevenZip || e.IsDirectory ? null : e.CompressedSize,
                            e.LastModifiedTime, !e.IsDirectory && e.Crc != 0 ? (uint)e.Crc : null, e.IsEncrypted),
                        open, visit);
                }
            }
            else if (ArchiveFormats.IsTar(kind))
            {
                using var file = File.OpenRead(path);
                using var data = Decompress(file, kind);
                using var tar = new TarReader(data);
                while (tar.GetNextEntry() is { } t)
                {
                    ct.ThrowIfCancellationRequested();
                    // Verweise und Zusatzköpfe tragen keinen Inhalt, der ausgepackt würde.
                    if (t.EntryType is not (TarEntryType.Directory or TarEntryType.RegularFile
                        or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile)) continue;
                    var p = Clean(t.Name);
                    if (p.Length == 0) continue;
                    var dir = t.EntryType == TarEntryType.Directory;
                    // Der Datenstrom gehört dem TarReader und gilt bis zum nächsten Eintrag.
                    visit(new ArchiveEntry(p, dir, dir ? 0 : t.Length, null, t.ModificationTime.LocalDateTime, null, false),
                        () => t.DataStream ?? Stream.Null);
                }
            }
            else if (ArchiveFormats.IsSingleFile(kind))
            {
                // Die Größe des Inhalts steht erst nach dem Entpacken fest: -1, die Liste zeigt "?".
                Visit(new ArchiveEntry(ArchiveFormats.InnerName(path), false, -1, new FileInfo(path).Length,
                        File.GetLastWriteTime(path), null, false),
                    () => Decompress(File.OpenRead(path), kind), visit);
            }
            else
            {
                throw NotAnArchive(path);
            }
        }
        catch (Exception ex) when (IsPassword(ex))
        {
            throw new ArchivePasswordException(password is null
                ? $"„{Path.GetFileName(path)}“ ist verschlüsselt – bitte das Kennwort eingeben."
                : "Das Kennwort ist falsch.", ex);
        }
        catch (Exception ex) when (IsDamage(ex))
        {
            throw new ArchiveFormatException(
                $"„{Path.GetFileName(path)}“ ist beschädigt oder kein gültiges {ArchiveFormats.DisplayName(kind)}-Archiv.", ex);
        }
    }

    // ------------------------------------------------------------------
    //  Entpacken
    // ------------------------------------------------------------------

    public static ArchiveResult Extract(string archive, string dest, ExtractOptions options,
        IProgress<ArchiveProgress>? progress, CancellationToken ct)
    {
        var kind = Kind(archive);
        var wanted = List(archive, options.Password, ct)
            .Where(e => !e.IsDirectory && (options.Include?.Invoke(e.Path) ?? true)).ToList();
        var result = new ArchiveResult();
        var tracker = new ArchiveWriter.Tracker("Entpacken", wanted.Sum(e => Math.Max(0, e.Size)), wanted.Count,
            progress, ct);

        // Eintragspfade gelten relativ zum angezeigten Ordner: "a/b/c.txt" mit Basis "a" wird "b/c.txt".
        var basePath = options.BasePath?.Trim('/') ?? "";
        VisitForCopy(archive, kind, options.Password, ct, (e, open) =>
        {
            if (options.Include is { } include && !include(e.Path)) return;
            var rel = basePath.Length > 0 && e.Path.StartsWith(basePath + "/", StringComparison.Ordinal)
                ? e.Path[(basePath.Length + 1)..] : e.Path;
            // Zip-Slip: was aus dem Ziel hinausführt, wird nicht geschrieben.
            var target = SafePath.Combine(dest, rel);
            if (target is null)
            {
                result.Skipped.Add(e.Path);
                return;
            }
            try
            {
                if (e.IsDirectory)
                {
                    Directory.CreateDirectory(target);
                    result.Directories++;
                    return;
                }
                tracker.Current = e.Path;
                if (File.Exists(target))
                {
                    switch (options.Overwrite)
                    {
                        case OverwriteMode.Rename:
                            target = SafePath.Unique(target);
                            break;
                        case OverwriteMode.Skip:
                        case OverwriteMode.IfNewer when e.Modified is not { } m || m <= File.GetLastWriteTime(target):
                            result.Skipped.Add(e.Path);
                            tracker.FileDone();
                            return;
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                long bytes;
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, Buffer))
                    bytes = Copy(open(), output, tracker);
                if (options.KeepTimes && e.Modified is { } time)
                    File.SetLastWriteTime(target, time);
                result.Files++;
                result.Bytes += bytes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Errors.Add($"{e.Path}: {Describe(ex)}");
            }
            tracker.FileDone();
        });
        tracker.Done();
        return result;
    }

    // ------------------------------------------------------------------
    //  Prüfen
    // ------------------------------------------------------------------

    /// <summary>Liest jede Datei ganz und vergleicht die CRC-32, wo das Archiv eine führt.</summary>
    public static ArchiveResult Test(string archive, string? password, IProgress<ArchiveProgress>? progress,
        CancellationToken ct)
    {
        var kind = Kind(archive);
        var files = List(archive, password, ct).Where(e => !e.IsDirectory).ToList();
        var result = new ArchiveResult();
        var tracker = new ArchiveWriter.Tracker("Prüfen", files.Sum(e => Math.Max(0, e.Size)), files.Count,
            progress, ct);

        VisitForCopy(archive, kind, password, ct, (e, open) =>
        {
            if (e.IsDirectory) return;
            tracker.Current = e.Path;
            try
            {
                var crc = Crc32.DefaultSeed;
                var bytes = Copy(open(), null, tracker, span => crc = Crc32.Update(crc, span));
                if (e.Crc is { } expected && ~crc != expected)
                    result.Errors.Add($"{e.Path}: Prüfsumme stimmt nicht");
                else
                {
                    result.Files++;
                    result.Bytes += bytes;
                }
            }
            // Ein fehlendes oder falsches Kennwort gilt für das ganze Archiv, nicht für einen Eintrag.
            catch (Exception ex) when (ex is not OperationCanceledException && !IsPassword(ex))
            {
                result.Errors.Add($"{e.Path}: {(IsDamage(ex) ? "beschädigt" : Describe(ex))}");
            }
            tracker.FileDone();
        });
        tracker.Done();
        return result;
    }

    /// <summary>Kurzer deutscher Text zu einem Ein-/Ausgabe- oder Zugriffsfehler.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Zugriff verweigert",
        FileNotFoundException => "Datei nicht gefunden",
        DirectoryNotFoundException => "Ordner nicht gefunden",
        PathTooLongException => "Pfad zu lang",
        EndOfStreamException => "Daten enden vorzeitig",
        // Windows: 32/33 Freigabe- oder Sperrverletzung, 39/112 Datenträger voll.
        IOException when (ex.HResult & 0xFFFF) is 32 or 33 => "von einem anderen Programm gesperrt",
        IOException when (ex.HResult & 0xFFFF) is 39 or 112 => "Datenträger voll",
        _ => ex.Message,
    };

    // ------------------------------------------------------------------
    //  Intern
    // ------------------------------------------------------------------

    private static ArchiveKind Kind(string path)
    {
        var kind = ArchiveFormats.Detect(path);
        return kind != ArchiveKind.Unknown ? kind
            : throw NotAnArchive(path);
    }

    private static ArchiveFormatException NotAnArchive(string path) =>
        new ArchiveFormatException($"„{Path.GetFileName(path)}“ ist kein Archiv, das NeoZip kennt.");

    /// <summary>Fehlendes oder falsches Kennwort; ein AES-ZIP meldet das falsche nur mit diesem Text.</summary>
    private static bool IsPassword(Exception ex) => ex is SharpCompress.Common.CryptographicException
        or InvalidFormatException { Message: "bad password" };

    /// <summary>Fehler, die ein beschädigtes oder falsch erkanntes Archiv beim Lesen auslöst.</summary>
    private static bool IsDamage(Exception ex) => ex is InvalidDataException or EndOfStreamException
        or FormatException or SharpCompressException or ZstdSharp.ZstdException or NotSupportedException
        or ArgumentException or IndexOutOfRangeException;

    /// <summary>"/" als Trenner, ohne Schrägstrich am Anfang und Ende.</summary>
    private static string Clean(string? key) => (key ?? "").Replace('\\', '/').Trim('/');

    /// <summary>Ruft den Besucher und schließt danach, was er geöffnet hat.</summary>
    private static void Visit(ArchiveEntry entry, Func<Stream> open, Action<ArchiveEntry, Func<Stream>> visit)
    {
        Stream? opened = null;
        try
        {
            visit(entry, () => opened = open());
        }
        finally
        {
            opened?.Dispose();
        }
    }

    private static Stream Decompress(Stream file, ArchiveKind kind) => kind switch
    {
        ArchiveKind.Tar => file,
        ArchiveKind.TarGz or ArchiveKind.GZip => new GZipStream(file, CompressionMode.Decompress),
        ArchiveKind.TarBr or ArchiveKind.Brotli => new BrotliStream(file, CompressionMode.Decompress),
        ArchiveKind.TarZst or ArchiveKind.Zstd => new ZstdSharp.DecompressionStream(file),
        ArchiveKind.TarXz or ArchiveKind.Xz => new XZStream(file),
        _ => BZip2Stream.Create(file, SharpCompress.Compressors.CompressionMode.Decompress, true, false, false),
    };

    /// <summary>Kopiert und meldet den Fortschritt; ohne Ziel wird nur gelesen.</summary>
    private static long Copy(Stream input, Stream? output, ArchiveWriter.Tracker tracker,
        Action<ReadOnlySpan<byte>>? inspect = null)
    {
        var buffer = new byte[Buffer];
        long total = 0;
        int n;
        while ((n = input.Read(buffer)) > 0)
        {
            inspect?.Invoke(buffer.AsSpan(0, n));
            output?.Write(buffer, 0, n);
            tracker.Add(n);
            total += n;
        }
        return total;
    }
}
