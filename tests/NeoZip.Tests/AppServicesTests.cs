using NeoZip.Core.Archives;
using NeoZip.Services;

namespace NeoZip.Tests;

public class CommandLineTests : TempDir
{
    [Theory]
    [InlineData("--open", CommandVerb.Open)]
    [InlineData("--pack-dialog", CommandVerb.PackDialog)]
    [InlineData("--EXTRACT-HERE", CommandVerb.ExtractHere)]
    [InlineData("--extract-folder", CommandVerb.ExtractToFolder)]
    public void ReadsEachVerbAndKeepsOnlyExistingPaths(string verb, CommandVerb expected)
    {
        var file = Write("a.zip", "");

        var command = CommandLine.Parse([verb, file, At("fehlt.zip")])!;

        Assert.Equal((expected, null), (command.Verb, command.Kind));
        Assert.Equal([file], command.Paths);
    }

    [Theory]
    [InlineData("7z", ArchiveKind.SevenZip)]
    [InlineData("tzst", ArchiveKind.TarZst)]
    [InlineData("tar.br", ArchiveKind.TarBr)]
    [InlineData("tgz", ArchiveKind.TarGz)]
    [InlineData("tar", ArchiveKind.Tar)]
    [InlineData("was", ArchiveKind.Zip)]
    public void PackTakesTheKindAfterTheVerbAndToArgsParsesBack(string token, ArchiveKind kind)
    {
        var dir = Directory.CreateDirectory(At("ordner")).FullName;

        var command = CommandLine.Parse(["--pack", token, dir])!;

        Assert.Equal((CommandVerb.Pack, kind), (command.Verb, command.Kind));
        var again = CommandLine.Parse(command.ToArgs())!;
        Assert.Equal((command.Verb, command.Kind), (again.Verb, again.Kind));
        Assert.Equal(command.Paths, again.Paths);
    }

    [Fact]
    public void WithoutVerbAnArchiveOpensAndAnythingElseIsPacked()
    {
        var archive = At("a.zip");
        ArchiveWriter.Create([Write("x.txt", "x")], archive, new PackOptions { Kind = ArchiveKind.Zip }, null, default);

        Assert.Equal(CommandVerb.Open, CommandLine.Parse([archive])!.Verb);
        Assert.Equal(CommandVerb.PackDialog, CommandLine.Parse([At("x.txt")])!.Verb);
        Assert.Equal(CommandVerb.PackDialog, CommandLine.Parse([archive, At("x.txt")])!.Verb);
        Assert.Null(CommandLine.Parse([At("fehlt.zip")]));
        Assert.Null(CommandLine.Parse([]));
    }
}

public class AppSettingsTests
{
    [Fact]
    public void SavesAndLoadsByEnumNameAndKeepsNaN()
    {
        new AppSettings { Theme = "Dark", LastLevel = PackLevel.Ultra, LastKind = ArchiveKind.TarZst,
            Overwrite = OverwriteMode.Skip, WindowTop = 12 }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(("Dark", PackLevel.Ultra, ArchiveKind.TarZst, OverwriteMode.Skip, 12.0),
            (loaded.Theme, loaded.LastLevel, loaded.LastKind, loaded.Overwrite, loaded.WindowTop));
        Assert.True(double.IsNaN(loaded.WindowLeft));
        Assert.Contains("\"TarZst\"", File.ReadAllText(Path.Combine(AppPaths.Root, "settings.json")));
    }

    [Fact]
    public void AddRecentPutsNewestFirstWithoutDuplicatesAndKeepsTen()
    {
        var settings = new AppSettings();
        for (var i = 0; i < 12; i++) settings.AddRecent($"C:\\a{i}.zip");
        settings.AddRecent("c:\\A5.ZIP");

        Assert.Equal(10, settings.RecentArchives.Count);
        Assert.Equal(["c:\\A5.ZIP", "C:\\a11.zip", "C:\\a10.zip"], settings.RecentArchives.Take(3));
        Assert.DoesNotContain("C:\\a5.zip", settings.RecentArchives);
        Assert.Equal(settings.RecentArchives, AppSettings.Load().RecentArchives);
    }
}

/// <summary>Allein, nach den anderen: unter ihrer Last kam der zweite Aufruf erst nach dem Sammelfenster.</summary>
[CollectionDefinition(nameof(SingleInstanceTests), DisableParallelization = true)]
[Collection(nameof(SingleInstanceTests))]
public class SingleInstanceTests
{
    [Fact]
    public async Task SecondCallerHandsItsPathsToTheCollector()
    {
        var first = new AppCommand(CommandVerb.ExtractToFolder, ["/x/a.zip"]);
        // Das Warten des Sammlers auf die Pipe braucht freie Poolthreads; im Programm (OnStartup) ist der Pool
        // leer, unter xunit oft belegt, bis nach dem Sammelfenster.
        ThreadPool.SetMinThreads(16, 16);
        var collector = Task.Run(() => (SingleInstance.TryBecomeCollector(first, out var merged), merged));
        await Task.Delay(300);

        var ownRun = SingleInstance.TryBecomeCollector(first with { Paths = ["/x/b.zip", "/X/A.zip"] }, out _);
        var (host, merged) = await collector;

        Assert.False(ownRun);
        Assert.True(host);
        Assert.Equal(["/x/a.zip", "/x/b.zip"], merged.Paths);
    }
}
