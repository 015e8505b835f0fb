/*
 * Round-trip tests for creating and updating archives. Each test writes source files into its own
 * temp folder and builds an archive with ArchiveWriter. It then checks the archive with
 * ArchiveReader.List and Extract. Multi-entry kinds must keep the folder layout relative to the
 * given sources. Single-file kinds must refuse anything but one file. A failed create or update
 * must leave no partial output and must keep an existing archive readable.
 */
using NeoZip.Core.Archives;

namespace NeoZip.Tests;

public class ArchiveWriterTests : TempDir
{
    /// <summary>
    /// Fixes the level at Fast and passes null and default for the last two arguments, so the tests
    /// vary only kind, target and sources.
    /// </summary>
    private ArchiveResult Create(ArchiveKind kind, string archive, params string[] sources) =>
        ArchiveWriter.Create(sources, archive, new PackOptions { Kind = kind, Level = PackLevel.Fast }, null, default);

    [Theory]
    [InlineData(ArchiveKind.Zip, "a.zip")]
    [InlineData(ArchiveKind.SevenZip, "a.7z")]
    [InlineData(ArchiveKind.Tar, "a.tar")]
    [InlineData(ArchiveKind.TarZst, "a.tar.zst")]
    [InlineData(ArchiveKind.TarBr, "a.tar.br")]
    [InlineData(ArchiveKind.TarGz, "a.tar.gz")]
    public void PacksFilesAndFoldersAndReadsThemBack(ArchiveKind kind, string name)
    {
        var file = Write("src/eins.txt", "erste Datei");
        Write("src/ordner/unter/zwei.txt", new string('x', 100_000));
        var archive = At(name);

        // The file is given alone and the folder by its own path. Entries are therefore expected
        // relative to each source's parent: eins.txt at the top and the folder under its name
        // ordner, with no src prefix.
        var result = Create(kind, archive, file, At("src/ordner"));

        Assert.True(result.Ok);
        // Two counts only the files; the two folder entries checked below are not included.
        Assert.Equal(2, result.Files);
        var entries = ArchiveReader.List(archive, null, default);
        // Sorted before comparing, so the test does not depend on the order in which entries were
        // written.
        Assert.Equal(["eins.txt", "ordner", "ordner/unter", "ordner/unter/zwei.txt"],
            entries.Select(e => e.Path).Order());
        Assert.True(entries.Single(e => e.Path == "ordner/unter").IsDirectory);

        ArchiveReader.Extract(archive, At("out"), new ExtractOptions(), null, default);
        Assert.Equal("erste Datei", File.ReadAllText(At("out/eins.txt")));
        Assert.Equal(new string('x', 100_000), File.ReadAllText(At("out/ordner/unter/zwei.txt")));
    }

    [Theory]
    [InlineData(ArchiveKind.Zstd, "b.txt.zst")]
    [InlineData(ArchiveKind.Brotli, "b.txt.br")]
    [InlineData(ArchiveKind.GZip, "b.txt.gz")]
    public void SingleFileKindTakesExactlyOneFile(ArchiveKind kind, string name)
    {
        var file = Write("b.txt", "nur eine Datei");
        Create(kind, At(name), file);

        var entry = Assert.Single(ArchiveReader.List(At(name), null, default));
        // Single-stream kinds are expected to name the entry after the source file and report a
        // size of -1 rather than the 14 bytes written.
        Assert.Equal(("b.txt", -1L), (entry.Path, entry.Size));
        ArchiveReader.Extract(At(name), At("out"), new ExtractOptions(), null, default);
        Assert.Equal("nur eine Datei", File.ReadAllText(At("out/b.txt")));

        Write("dir/c.txt", "c");
        // A folder source and a second file must each be refused with ArchiveFormatException,
        // although the same kind accepted one file above.
        Assert.Throws<ArchiveFormatException>(() => Create(kind, At("dir" + name), At("dir")));
        Assert.Throws<ArchiveFormatException>(() => Create(kind, At("two" + name), file, At("dir/c.txt")));
    }

    [Fact]
    public void MissingSourceLeavesNoArchiveOrTempFile()
    {
        var file = Write("src/da.txt", "da");

        Assert.Throws<FileNotFoundException>(() => Create(ArchiveKind.Zip, At("out/x.zip"), file, At("src/fehlt.txt")));
        // Passes only if out was never created or is empty, so neither the target zip nor any
        // temporary file may remain.
        Assert.False(Directory.Exists(At("out")) && Directory.EnumerateFileSystemEntries(At("out")).Any());
    }

    [Fact]
    public void ReadFailureInsideAnEntryKeepsTheOriginal()
    {
        var archive = At("r.zip");
        // The entry is named mem so that updating with /proc/self/mem targets this same entry and
        // would replace it.
        Create(ArchiveKind.Zip, archive, Write("mem", "alt"));

        // Unter Linux lässt sich /proc/self/mem öffnen, das Lesen ab 0 scheitert aber (EIO).
        Assert.ThrowsAny<IOException>(() =>
            ArchiveWriter.Update(archive, ["/proc/self/mem"], null, [], null, PackLevel.Fast, null, default));
        // After the failed update the archive must still open and still yield the old content alt.
        ArchiveReader.Extract(archive, At("out"), new ExtractOptions(), null, default);
        Assert.Equal("alt", File.ReadAllText(At("out/mem")));
    }

    [Theory]
    [InlineData(ArchiveKind.Zip, "u.zip")]
    [InlineData(ArchiveKind.SevenZip, "u.7z")]
    [InlineData(ArchiveKind.TarZst, "u.tar.zst")]
    public void UpdateAddsReplacesAndDeletes(ArchiveKind kind, string name)
    {
        Write("src/docs/a.txt", "alt");
        Write("src/docs/sub/b.txt", "b");
        Write("src/docs/sub/tief/c.txt", "c");
        Write("src/docs/bleibt.txt", "bleibt");
        var archive = At(name);
        Create(kind, archive, At("src/docs"));
        var added = Write("neu/a.txt", "neu");
        var extra = Write("neu/extra.txt", "extra");

        // Both files are added under the docs prefix, so a.txt replaces the existing entry and
        // extra.txt is new. Removing docs/sub also drops its nested tief/c.txt.
        var result = ArchiveWriter.Update(archive, [added, extra], "docs", ["docs/sub"], null, PackLevel.Fast, null, default);

        Assert.True(result.Ok);
        // Directory entries are filtered out so that only file paths are compared.
        var files = ArchiveReader.List(archive, null, default).Where(e => !e.IsDirectory).Select(e => e.Path).Order();
        Assert.Equal(["docs/a.txt", "docs/bleibt.txt", "docs/extra.txt"], files);
        ArchiveReader.Extract(archive, At("out"), new ExtractOptions(), null, default);
        Assert.Equal("neu", File.ReadAllText(At("out/docs/a.txt")));
        Assert.Equal("bleibt", File.ReadAllText(At("out/docs/bleibt.txt")));
        // Exactly one file whose name contains the archive name may remain in Root, so the update
        // leaves no side copy behind.
        Assert.Single(Directory.GetFiles(Root, "*" + name + "*"));
    }
}
