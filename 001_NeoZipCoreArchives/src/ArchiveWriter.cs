/*
 * Builds new archives from files and folders and rewrites existing ones, writing the whole result
 * into a temporary file that replaces the target only after writing succeeds. Create and Update
 * both flatten their inputs with Collect into Item records and open one IEntrySink chosen by
 * archive kind. AddItem then feeds each file through a CountingStream, so a shared Tracker reports
 * progress and checks cancellation on every read. Update first copies the surviving entries of the
 * old archive, then appends the new items. Each sink is disposed inside the write delegate, so it
 * is finished before WriteAtomic moves the temporary file.
 */
using System.Buffers;
using System.Formats.Tar;
using System.IO.Compression;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Writers;

namespace NeoZip.Core.Archives;

/// <summary>
/// Schreibt die aus Dateisystem-Eingaben abgeleiteten Einträge in ein
/// neues Archiv und aktualisiert bestehende Archive sicher (Temp-Datei +
/// atomarer Austausch).
/// </summary>
public static class ArchiveWriter
{
    /// <summary>
    /// Shared buffer size of 64 KiB (65536 bytes), used for every FileStream and CopyTo call in
    /// this class.
    /// </summary>
    private const int Buffer = 64 * 1024;

    // ------------------------------------------------------------------
    //  Neues Archiv
    // ------------------------------------------------------------------

    public static ArchiveResult Create(IReadOnlyList<string> sources, string archivePath,
        PackOptions options, IProgress<ArchiveProgress>? progress, CancellationToken ct)
    {
        // An empty prefix places each selected file or folder at the archive root under its own
        // name.
        var items = Collect(sources, string.Empty, ct);

        if (ArchiveFormats.IsSingleFile(options.Kind))
        {
            // Single-file formats need exactly one item, and that item must be a file. A selected
            // folder adds its own directory item, so a folder holding one file yields 2 items and
            // is rejected, just like two loose files.
            if (items.Count(i => !i.IsDirectory) != 1 || items.Count != 1)
                throw new ArchiveFormatException(
                    ArchiveFormats.DisplayName(options.Kind) +
                    " kann genau eine Datei komprimieren – für mehrere Dateien bitte " +
                    "ein TAR- oder 7z-Archiv wählen.");
        }

        var result = new ArchiveResult();
        // Directories contribute 0 bytes, and only non-directory items count toward the file
        // total.
        var tracker = new Tracker("Packen", items.Sum(i => i.Size), items.Count(i => !i.IsDirectory),
            progress, ct);

        // The sink is a using declaration inside the delegate, so disposing it finishes the
        // archive before WriteAtomic renames the temporary file.
        WriteAtomic(archivePath, temp =>
        {
            using var sink = OpenSink(temp, options);
            foreach (var item in items)
                AddItem(sink, item, tracker, result);
        });
        // Done reports the full totals even when some files were skipped and recorded in
        // result.Errors.
        tracker.Done();
        return result;
    }

    // ------------------------------------------------------------------
    //  Bestehendes Archiv aktualisieren
    // ------------------------------------------------------------------

    public static ArchiveResult Update(string archivePath, IReadOnlyList<string> add,
        string? targetFolder, IReadOnlyCollection<string> delete,
        string? password, PackLevel level, IProgress<ArchiveProgress>? progress, CancellationToken ct)
    {
        var kind = ArchiveFormats.Detect(archivePath);
        // Rejected kinds fail here, before any temporary file is created.
        if (ArchiveFormats.IsSingleFile(kind) || kind is ArchiveKind.Rar or ArchiveKind.Unknown)
        {
            throw new ArchiveFormatException(
                ArchiveFormats.DisplayName(kind) + "-Archive können nicht geändert werden.");
        }

        // A null target folder, or a null result from SafePath.Normalize, puts new items at the
        // archive root.
        var folder = SafePath.Normalize(targetFolder ?? "") ?? "";
        var items = Collect(add, folder, ct);
        // Matching is ordinal but case-insensitive, so adding "docs/a.txt" also drops an old
        // "Docs/A.txt". Delete matching in ShouldDrop is case-sensitive instead.
        var replaced = new HashSet<string>(items.Select(i => i.EntryPath),
            StringComparer.OrdinalIgnoreCase);
        var result = new ArchiveResult();

        // Bestehende Einträge, die erhalten bleiben.
        var kept = ArchiveReader.List(archivePath, password, ct)
            .Where(e => !e.IsDirectory && !ShouldDrop(e.Path))
            .ToList();

        // The surviving entries are listed only to size the progress totals. Negative entry sizes
        // are counted as 0, and directories are excluded from both totals.
        var tracker = new Tracker("Archiv aktualisieren",
            items.Sum(i => i.Size) + kept.Sum(e => Math.Max(0, e.Size)),
            items.Count(i => !i.IsDirectory) + kept.Count, progress, ct);

        WriteAtomic(archivePath, temp =>
        {
            // The rewritten archive keeps the detected kind but uses the caller's level.
            using var sink = OpenSink(temp, new PackOptions { Kind = kind, Level = level });
            // VisitForCopy supplies each old entry together with a delegate that opens its
            // content. This callback decides which entries are copied.
            ArchiveReader.VisitForCopy(archivePath, kind, password, ct, (entry, open) =>
            {
                if (ShouldDrop(entry.Path))
                    return;
                if (entry.IsDirectory)
                {
                    // Copied directories fall back to the current local time when no modification
                    // time is stored. They do not advance the file count.
                    sink.AddDirectory(entry.Path, entry.Modified ?? DateTime.Now);
                    return;
                }
                tracker.Current = entry.Path;
                // Both streams are disposed after each entry, so only one source entry is open at
                // a time.
                using var source = open();
                using var stream = new CountingStream(source, tracker);
                sink.AddFile(entry.Path, stream, entry.Size, entry.Modified ?? DateTime.Now);
                tracker.FileDone();
            });
            // New items come after the copied ones. Because replaced paths were dropped above,
            // each such path appears once, holding the new content.
            foreach (var item in items)
                AddItem(sink, item, tracker, result);
        });
        tracker.Done();
        return result;

        // An entry is dropped if it is being replaced, equals a delete path, or lies beneath one.
        // For example, deleting "doc" keeps "docs/a.txt", because the prefix tested is "doc/",
        // while deleting "docs/" drops "docs/a.txt".
        bool ShouldDrop(string p) =>
            replaced.Contains(p) || delete.Any(d =>
                string.Equals(p, d, StringComparison.Ordinal) ||
                p.StartsWith(d.TrimEnd('/') + "/", StringComparison.Ordinal));
    }

    // ------------------------------------------------------------------
    //  Eingaben
    // ------------------------------------------------------------------

    internal sealed record Item(string EntryPath, string? FullPath, bool IsDirectory,
        long Size, DateTime Modified);

    /// <summary>
    /// Löst Dateien und Ordner in eine flache Liste von Archiveinträgen auf.
    /// Ein gewählter Ordner landet unter seinem eigenen Namen im Archiv.
    /// </summary>
    private static List<Item> Collect(IReadOnlyList<string> sources, string prefix,
        CancellationToken ct)
    {
        var items = new List<Item>();
        // For example, "sub" and "sub/" both become "sub/". An empty prefix stays "".
        var basePrefix = string.IsNullOrEmpty(prefix) ? "" : prefix.TrimEnd('/') + "/";

        foreach (var src in sources)
        {
            // Trailing separators are trimmed so GetFileName returns the folder name. For example,
            // "/home/u/data/" becomes "/home/u/data", which gives the name "data".
            var full = Path.GetFullPath(src).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            var name = Path.GetFileName(full);
            if (File.Exists(full))
            {
                var fi = new FileInfo(full);
                items.Add(new Item(basePrefix + name, fi.FullName, false, fi.Length,
                    fi.LastWriteTime));
                continue;
            }
            if (Directory.Exists(full))
            {
                var di = new DirectoryInfo(full);
                // The folder's own entry comes first, so even an empty folder appears in the
                // archive.
                items.Add(new Item(basePrefix + name, null, true, 0, di.LastWriteTime));
                // Entries carrying the reparse-point attribute, such as symbolic links, are left
                // out entirely, so their targets are not descended into. Unreadable entries are
                // skipped instead of throwing.
                var opts = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                };
                foreach (var sub in di.EnumerateFileSystemInfos("*", opts))
                {
                    // Cancellation is checked here because the tracker only checks it while bytes
                    // are being read.
                    ct.ThrowIfCancellationRequested();
                    // Paths are made relative to the selected folder and use forward slashes. For
                    // example, "/home/u/data/x/y.txt" under "data" becomes the entry
                    // "data/x/y.txt".
                    var rel = Path.GetRelativePath(full, sub.FullName).Replace('\\', '/');
                    var entryPath = basePrefix + name + "/" + rel;
                    if (sub is FileInfo f)
                        items.Add(new Item(entryPath, f.FullName, false, f.Length, f.LastWriteTime));
                    else
                        items.Add(new Item(entryPath, null, true, 0, sub.LastWriteTime));
                }
                continue;
            }
            // Any missing input aborts collection, before any archive file is opened.
            throw new FileNotFoundException($"„{src}“ wurde nicht gefunden.");
        }
        return items;
    }

    private static void AddItem(IEntrySink sink, Item item, Tracker tracker, ArchiveResult result)
    {
        if (item.IsDirectory)
        {
            sink.AddDirectory(item.EntryPath, item.Modified);
            result.Directories++;
            return;
        }
        tracker.Current = item.EntryPath;
        // The flag is set only after both streams exist. Failures while opening the file are
        // therefore caught, and failures inside sink.AddFile propagate.
        var writing = false;
        try
        {
            using var file = new FileStream(item.FullPath!, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, Buffer);
            using var counting = new CountingStream(file, tracker);
            writing = true;
            sink.AddFile(item.EntryPath, counting, file.Length, item.Modified);
            result.Files++;
            // Uses the length at the time of opening, which can differ from the Item.Size
            // collected earlier.
            result.Bytes += file.Length;
        }
        // Only a file that cannot be opened is a per-file error. Once the sink has begun the entry,
        // a failure would leave a broken archive, so it ends the run and the original stays.
        catch (Exception ex) when (!writing && ex is IOException or UnauthorizedAccessException)
        {
            // The file is skipped, and FileDone still runs below, so the file counter keeps
            // advancing.
            result.Errors.Add($"{item.EntryPath}: {ArchiveReader.Describe(ex)}");
        }
        tracker.FileDone();
    }

    // ------------------------------------------------------------------
    //  Sink-Eröffnung
    // ------------------------------------------------------------------

    /// <summary>
    /// Das Archiv entsteht vollständig in einer Temp-Datei im selben
    /// Ordner und ersetzt nur bei Erfolg das Ziel – so bleibt ein
    /// bestehendes Archiv bei Abbruch oder Fehler unversehrt.
    /// </summary>
    private static void WriteAtomic(string archivePath, Action<string> write)
    {
        // The temporary file sits next to the target, which keeps it on the same volume as the
        // final File.Move.
        var dir = Path.GetDirectoryName(Path.GetFullPath(archivePath))!;
        Directory.CreateDirectory(dir);
        // The name has the form "." + file name + "." + 8 hex characters + ".zftmp", for example
        // ".backup.zip.1a2b3c4d.zftmp".
        var temp = Path.Combine(dir,
            "." + Path.GetFileName(archivePath) + "." + Guid.NewGuid().ToString("N")[..8] + ".zftmp");
        try
        {
            write(temp);
            File.Move(temp, archivePath, overwrite: true);
        }
        finally
        {
            // After success the file has already been moved, so this only removes leftovers from a
            // failure or cancellation. Deletion errors are swallowed so they cannot replace the
            // original exception.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Zip and 7z have their own sinks, and every TAR variant and single-file format goes through
    /// Compress. Any other kind, such as Rar, throws.
    /// </summary>
    private static IEntrySink OpenSink(string path, PackOptions o) => o.Kind switch
    {
        ArchiveKind.Zip => new ZipSink(path, o.Level),
        ArchiveKind.SevenZip => new SevenZipSink(path, o.Level),
        var k when ArchiveFormats.IsTar(k) => new TarSink(path, o),
        var k when ArchiveFormats.IsSingleFile(k) => new SingleSink(path, o),
        _ => throw new ArchiveFormatException(ArchiveFormats.DisplayName(o.Kind) + " kann nicht erzeugt werden."),
    };

    /// <summary>
    /// Maximum and Ultra both map to SmallestSize.
    /// </summary>
    private static CompressionLevel DotNetLevel(PackLevel l) => l switch
    {
        PackLevel.Store => CompressionLevel.NoCompression,
        PackLevel.Fast => CompressionLevel.Fastest,
        PackLevel.Normal => CompressionLevel.Optimal,
        _ => CompressionLevel.SmallestSize,
    };

    /// <summary>
    /// Store and Fast both use level 1. Ultra falls to the default arm and gets 19.
    /// </summary>
    private static int ZstdLevel(PackLevel l) => l switch
    {
        PackLevel.Store => 1,
        PackLevel.Fast => 1,
        PackLevel.Normal => 6,
        PackLevel.Maximum => 15,
        _ => 19,
    };

    /// <summary>
    /// Kompressionsstrom einer TAR-Variante oder eines Einzeldatei-Formats.
    /// Schreibender Strom: der Aufrufer muss ihn schließen, bevor das
    /// Trägerstück endet.
    /// </summary>
    internal static Stream Compress(Stream file, PackOptions o)
    {
        switch (o.Kind)
        {
            case ArchiveKind.Tar:
                // Plain TAR adds no compression, but the wrapper stops the caller's dispose from
                // closing the file.
                return new NonClosingStream(file);
            case ArchiveKind.TarGz or ArchiveKind.GZip:
                // leaveOpen is true, so disposing the compressor writes its trailer but leaves the
                // file open.
                return new GZipStream(file, DotNetLevel(o.Level), true);
            case ArchiveKind.TarBr or ArchiveKind.Brotli:
                return new BrotliStream(file, DotNetLevel(o.Level), true);
            case ArchiveKind.TarZst or ArchiveKind.Zstd:
                var zstd = new ZstdSharp.CompressionStream(file, ZstdLevel(o.Level), 0, true);
                // A positive Threads value wins; otherwise the processor count is used, with a
                // minimum of 1. A single thread sets no worker parameter.
                var threads = o.Threads > 0 ? o.Threads : Math.Max(1, Environment.ProcessorCount);
                // Mehrkernkompression über Zstandards Worker-Threads.
                if (threads > 1)
                    zstd.SetParameter(ZstdSharp.Unsafe.ZSTD_cParameter.ZSTD_c_nbWorkers, threads);
                return zstd;
            default:
                throw new ArchiveFormatException(ArchiveFormats.DisplayName(o.Kind) + " kann nicht erzeugt werden.");
        }
    }

    // ------------------------------------------------------------------
    //  Sinks
    // ------------------------------------------------------------------

    internal interface IEntrySink : IDisposable
    {
        void AddDirectory(string path, DateTime modified);
        /// <summary>
        /// Sinks finish their archive only in Dispose, so entries must all be added before
        /// disposal.
        /// </summary>
        void AddFile(string path, Stream data, long size, DateTime modified);
    }

    private sealed class ZipSink(string path, PackLevel level) : IEntrySink
    {
        /// <summary>
        /// CreateNew fails if the path exists, which the unique temporary name from WriteAtomic
        /// avoids.
        /// </summary>
        private readonly FileStream _fs = new(path, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, Buffer);
        private ZipArchive? _zip;
        /// <summary>
        /// Created on first use. Dispose also goes through this property, so a run with no entries
        /// still writes an empty ZIP. Entry names are encoded as UTF-8.
        /// </summary>
        private ZipArchive Zip => _zip ??= new ZipArchive(_fs, ZipArchiveMode.Create, true,
            System.Text.Encoding.UTF8);

        public void AddDirectory(string p, DateTime modified)
        {
            // A trailing slash marks the entry as a directory.
            var entry = Zip.CreateEntry(p.TrimEnd('/') + "/");
            entry.LastWriteTime = Clamp(modified);
        }
        public void AddFile(string p, Stream data, long size, DateTime modified)
        {
            var entry = Zip.CreateEntry(p, DotNetLevel(level));
            entry.LastWriteTime = Clamp(modified);
            using var dst = entry.Open();
            // The entry stream is disposed before the next CreateEntry, as Create mode allows only
            // one open entry at a time.
            data.CopyTo(dst, Buffer);
        }

        /// <summary>ZIP speichert nur Zeiten ab 1980.</summary>
        private static DateTimeOffset Clamp(DateTime t) => (DateTimeOffset)(t.Year < 1980
            ? new DateTime(1980, 1, 1) : t.Year > 2107 ? new DateTime(2107, 12, 31) : t);

        public void Dispose()
        {
            // The archive is disposed first so its central directory is written into the
            // still-open file.
            Zip.Dispose();
            _fs.Dispose();
        }
    }

    private sealed class SevenZipSink : IEntrySink
    {
        private readonly FileStream _fs;
        private readonly IWriter _writer;

        public SevenZipSink(string path, PackLevel level)
        {
            _fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, Buffer);
            // Der 7z-Schreiber nimmt nur LZMA/LZMA2, beide ohne einstellbare Stufe (nur 0). Auch
            // „Speichern“ packt daher mit LZMA2; unkomprimiertes 7z kann er nicht schreiben.
            var options = new WriterOptions(CompressionType.LZMA2, 0)
            {
                LeaveStreamOpen = true,
            };
            // LeaveStreamOpen lets Dispose close the writer and the file separately, in that
            // order.
            _writer = WriterFactory.OpenWriter(_fs, ArchiveType.SevenZip, options);
        }

        public void AddDirectory(string path, DateTime modified)
            => _writer.WriteDirectory(path, modified);

        public void AddFile(string path, Stream data, long size, DateTime modified)
            => _writer.Write(path, data, modified);

        public void Dispose()
        {
            _writer.Dispose();
            _fs.Dispose();
        }
    }

    private sealed class TarSink : IEntrySink
    {
        private readonly FileStream _fs;
        private readonly Stream _compressed;
        private readonly TarWriter _tar;

        public TarSink(string path, PackOptions o)
        {
            _fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, Buffer);
            _compressed = Compress(_fs, o);
            // The chain is file, then compressor, then TarWriter. The writer is told to leave the
            // compressor open so Dispose can close each layer itself.
            _tar = new TarWriter(_compressed, TarEntryFormat.Pax, true);
        }

        public void AddDirectory(string path, DateTime modified)
        {
            // Directories get mode 755 and a trailing slash.
            _tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, path.TrimEnd('/') + "/")
            {
                ModificationTime = modified,
                Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                     | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                     | UnixFileMode.OtherRead | UnixFileMode.OtherExecute,
            });
        }

        public void AddFile(string path, Stream data, long size, DateTime modified)
        {
            // TarEntry liest den Datenstrom selbst nach und braucht eine
            // bekannte Länge; nicht suchbare Ströme (Inhalt aus dem
            // bestehenden Archiv) werden zunächst in eine Temp-Datei gepuffert.
            Stream input = data;
            FileStream? staged = null;
            if (!data.CanSeek)
            {
                // DeleteOnClose removes the staging file when the using block below disposes it. A
                // null staged value makes that using a no-op.
                staged = new FileStream(System.IO.Path.GetTempFileName(), FileMode.Create,
                    FileAccess.ReadWrite, FileShare.None, Buffer, FileOptions.DeleteOnClose);
                data.CopyTo(staged, Buffer);
                // Rewinds so the entry reads the staged copy from its start.
                staged.Position = 0;
                input = staged;
            }
            using (staged)
            {
                // Regular files get mode 644.
                _tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, path)
                {
                    ModificationTime = modified,
                    Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                         | UnixFileMode.GroupRead | UnixFileMode.OtherRead,
                    DataStream = input,
                });
            }
        }

        public void Dispose()
        {
            // The order matters: the TarWriter writes the end-of-archive blocks, the compressor
            // then flushes its trailer, and only then is the file closed.
            _tar.Dispose();
            _compressed.Dispose();
            _fs.Dispose();
        }
    }

    /// <summary>
    /// Einzeldatei-Sink: GZip, Brotli oder Zstandard.
    /// </summary>
    private sealed class SingleSink(string path, PackOptions o) : IEntrySink
    {
        private readonly FileStream _fs = new(path, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, Buffer);

        /// <summary>
        /// Create's one-file check keeps folders from reaching this point during packing.
        /// </summary>
        public void AddDirectory(string p, DateTime modified) =>
            throw new ArchiveFormatException("Einzeldatei-Formate können keine Ordner aufnehmen.");

        public void AddFile(string p, Stream data, long size, DateTime modified)
        {
            // A new compressor is opened for each call and disposed at its end, which writes the
            // trailer before _fs is closed.
            using var compressed = Compress(_fs, o);
            data.CopyTo(compressed, Buffer);
        }

        public void Dispose() => _fs.Dispose();
    }

    // ------------------------------------------------------------------
    //  Komfort
    // ------------------------------------------------------------------

    /// <summary>Meldet Fortschritt und prüft auf Abbruch.</summary>
    internal sealed class Tracker(string phase, long totalBytes, int totalFiles,
        IProgress<ArchiveProgress>? progress, CancellationToken ct)
    {
        /// <summary>
        /// _done counts bytes read, _last holds _done at the last report, and _files counts
        /// finished files.
        /// </summary>
        private long _done;
        private long _last;
        private int _files;
        public string? Current { get; set; }

        public void Add(long n)
        {
            ct.ThrowIfCancellationRequested();
            _done += n;
            // Reports at most about every 256 KiB. With 64 KiB reads, 4 reads reach exactly 262144
            // bytes, which is not more than the limit, so the 5th read triggers the report.
            if (_done - _last > 256 * 1024)
                Report();
        }
        public void FileDone()
        {
            _files++;
            Report();
        }
        public void Report()
        {
            // Resets the reporting window so Add waits for another 256 KiB.
            _last = _done;
            progress?.Report(new ArchiveProgress(phase, Current,
                Math.Min(_done, totalBytes), totalBytes, _files, totalFiles));
        }
        /// <summary>
        /// Reports full totals and clears the current name, regardless of how far the counters got.
        /// </summary>
        public void Done() => progress?.Report(new ArchiveProgress(phase, null, totalBytes,
            totalBytes, totalFiles, totalFiles));
    }

    /// <summary>
    /// Reicht Geschriebenes an den Dateistrom durch, schließt ihn aber nicht: TarSink schließt
    /// zuerst den Kompressionsstrom und danach selbst die Datei.
    /// </summary>
    private sealed class NonClosingStream(Stream inner) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        /// <summary>
        /// Flush passes through, but Dispose is inherited from Stream and never reaches the inner
        /// stream.
        /// </summary>
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override void Write(ReadOnlySpan<byte> buffer) => inner.Write(buffer);
    }

    /// <summary>Zählt gelesene Bytes für den Fortschritt um.</summary>
    private sealed class CountingStream(Stream inner, Tracker tracker) : Stream
    {
        public override bool CanRead => true;
        /// <summary>
        /// Mirrors the inner stream, so TarSink passes file-backed items straight through and
        /// stages only non-seekable content copied from the old archive.
        /// </summary>
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position
        {
            get => inner.Position;
            set => inner.Position = value;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = inner.Read(buffer, offset, count);
            // A read returning 0 at end of stream adds nothing but still checks for cancellation.
            tracker.Add(n);
            return n;
        }
        public override int Read(Span<byte> buffer)
        {
            var n = inner.Read(buffer);
            tracker.Add(n);
            return n;
        }
    }
}
