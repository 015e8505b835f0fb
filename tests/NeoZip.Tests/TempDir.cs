/*
 * Base class for file-system tests: each instance gets a new temp folder, and Dispose deletes it
 * with everything inside.
 */
namespace NeoZip.Tests;

/// <summary>Ein frischer Ordner je Test, danach gelöscht.</summary>
public abstract class TempDir : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("neozip-").FullName;

    /// <summary>
    /// Creates any missing parent folders first and returns the full path, so the result can be
    /// passed straight on as a source.
    /// </summary>
    protected string Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Only builds the path; nothing is created on disk.
    /// </summary>
    protected string At(string relative) => Path.Combine(Root, relative);

    public void Dispose() => Directory.Delete(Root, true);
}
