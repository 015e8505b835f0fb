namespace NeoZip.Core.Archives;

/// <summary>Liest, entpackt und prüft Archive.</summary>
public static class ArchiveReader
{
    public static List<ArchiveEntry> List(string path, string? password, CancellationToken ct)
        => throw new NotImplementedException();

    public static void VisitForCopy(string path, ArchiveKind kind, string? password, CancellationToken ct,
        Action<ArchiveEntry, Func<Stream>> visit) => throw new NotImplementedException();

    public static ArchiveResult Extract(string archive, string dest, ExtractOptions options,
        IProgress<ArchiveProgress>? progress, CancellationToken ct) => throw new NotImplementedException();

    public static ArchiveResult Test(string archive, string? password, IProgress<ArchiveProgress>? progress,
        CancellationToken ct) => throw new NotImplementedException();

    public static string Describe(Exception ex) => ex.Message;
}
