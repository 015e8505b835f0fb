using System.IO.Compression;
using NeoZip.Core.Archives;

namespace NeoZip.Tests;

public class ArchiveReaderTests : TempDir
{
    private string Pack(string name, params string[] sources)
    {
        ArchiveWriter.Create(sources, At(name), new PackOptions { Kind = ArchiveKind.Zip, Level = PackLevel.Store }, null, default);
        return At(name);
    }

    [Fact]
    public void ExtractsSelectionRelativeToShownFolder()
    {
        Write("top/dir/x.txt", "x");
        Write("top/dir/y.txt", "y");
        var archive = Pack("a.zip", At("top"));

        var result = ArchiveReader.Extract(archive, At("out"),
            new ExtractOptions { BasePath = "top/dir", Include = p => p == "top/dir/x.txt" }, null, default);

        Assert.Equal((1, 1L), (result.Files, result.Bytes));
        Assert.Equal(["x.txt"], Directory.GetFileSystemEntries(At("out")).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(OverwriteMode.Overwrite, "neu", false)]
    [InlineData(OverwriteMode.Skip, "alt", true)]
    [InlineData(OverwriteMode.Rename, "alt", false)]
    [InlineData(OverwriteMode.IfNewer, "neu", false)]
    public void OverwriteModes(OverwriteMode mode, string kept, bool skipped)
    {
        var archive = Pack("a.zip", Write("src/f.txt", "neu"));
        var existing = Write("out/f.txt", "alt");
        File.SetLastWriteTime(existing, new DateTime(2001, 1, 1));

        var result = ArchiveReader.Extract(archive, At("out"), new ExtractOptions { Overwrite = mode }, null, default);

        Assert.Equal(kept, File.ReadAllText(existing));
        Assert.Equal(skipped, result.Skipped.Count == 1);
        Assert.Equal(mode == OverwriteMode.Rename, File.Exists(At("out/f (2).txt")));

        // Ist die vorhandene Datei neuer als der Eintrag, ersetzt sie nur noch Overwrite.
        File.WriteAllText(existing, "neuer");
        File.SetLastWriteTime(existing, DateTime.Now.AddDays(1));
        ArchiveReader.Extract(archive, At("out"), new ExtractOptions { Overwrite = mode }, null, default);
        Assert.Equal(mode != OverwriteMode.Overwrite, File.ReadAllText(existing) == "neuer");
    }

    [Fact]
    public void EntryEscapingTheTargetIsSkipped()
    {
        using (var zip = ZipFile.Open(At("evil.zip"), ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("../evil.txt").Open())) w.Write("böse");
            using (var w = new StreamWriter(zip.CreateEntry("gut.txt").Open())) w.Write("gut");
        }

        var result = ArchiveReader.Extract(At("evil.zip"), At("out"), new ExtractOptions(), null, default);

        Assert.Equal(["../evil.txt"], result.Skipped);
        Assert.True(File.Exists(At("out/gut.txt")));
        Assert.False(File.Exists(At("evil.txt")));
    }

    // ZipCrypto (zip -P) und AES-256 (7zz -mem=AES256), beide mit dem Kennwort "neo123".
    [Theory]
    [InlineData("secret.zip")]
    [InlineData("secret-aes.zip")]
    public void PasswordZipNeedsTheRightPassword(string name)
    {
        var secret = Path.Combine(AppContext.BaseDirectory, "data", name);
        Assert.True(Assert.Single(ArchiveReader.List(secret, null, default)).Encrypted);
        foreach (var password in new[] { null, "falsch" })
        {
            Assert.Throws<ArchivePasswordException>(() => ArchiveReader.Extract(secret, At("a"), new ExtractOptions { Password = password }, null, default));
            Assert.Throws<ArchivePasswordException>(() => ArchiveReader.Test(secret, password, null, default));
        }

        ArchiveReader.Extract(secret, At("c"), new ExtractOptions { Password = "neo123" }, null, default);
        Assert.Equal("Geheimer Inhalt\n", File.ReadAllText(At("c/geheim.txt")));
        Assert.True(ArchiveReader.Test(secret, "neo123", null, default).Ok);
    }

    [Fact]
    public void TestFindsDamagedBytes()
    {
        var archive = Pack("a.zip", Write("src/f.txt", new string('a', 5000)));
        var result = ArchiveReader.Test(archive, null, null, default);
        Assert.Equal((true, 1, 5000L), (result.Ok, result.Files, result.Bytes));

        // Gespeichert, nicht komprimiert: ein Byte mitten im Inhalt kippen.
        var bytes = File.ReadAllBytes(archive);
        bytes[Array.IndexOf(bytes, (byte)'a') + 2500] = (byte)'b';
        File.WriteAllBytes(archive, bytes);

        Assert.NotEmpty(ArchiveReader.Test(archive, null, null, default).Errors);
    }

    [Fact]
    public void DamagedOrUnknownFilesRaiseFormatErrors()
    {
        Write("notiz.txt", "kein Archiv");
        File.WriteAllBytes(At("kaputt.tar.gz"), [0x1F, 0x8B, 8, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9]);
        File.Copy(At("notiz.txt"), At("kaputt.zip"));
        Assert.Throws<ArchiveFormatException>(() => ArchiveReader.List(At("notiz.txt"), null, default));
        Assert.Throws<ArchiveFormatException>(() => ArchiveReader.List(At("kaputt.tar.gz"), null, default));
        Assert.Throws<ArchiveFormatException>(() => ArchiveReader.List(At("kaputt.zip"), null, default));
    }
}
