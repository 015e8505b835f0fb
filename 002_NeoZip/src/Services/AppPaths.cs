using System.IO;

namespace NeoZip.Services;

/// <summary>
/// Portabel wie bei 7-Zip FM: liegt der Ordner neben der EXE beschreibbar (USB-Stick, Ordner ohne
/// Adminrechte), bleiben Datenbanken, Work-Dir und Einstellungen dort — der Ordner ist vollständig
/// mitnehmbar. Sonst %AppData%\NeoZip.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The root is determined once, on first access. IsPortable stays false until Root has been
    /// read.
    /// </summary>
    private static readonly Lazy<string> LazyRoot = new(DetermineRoot);
    public static string Root => LazyRoot.Value;
    public static bool IsPortable { get; private set; }

    public static string SettingsFile => Path.Combine(Root, "einstellungen.json");

    /// <summary>
    /// Errors are swallowed, so the returned path may not exist.
    /// </summary>
    private static string Ensure(string dir) { try { Directory.CreateDirectory(dir); } catch { /* best effort */ } return dir; }

    private static string DetermineRoot()
    {
        string exeDir = AppContext.BaseDirectory;
        string portable = Path.Combine(exeDir, "NeoZip-Daten");
        // Ein beschreibbarer Ordner NeoZip-Daten neben der EXE gewinnt: Mitnehmen heißt mitnehmen.
        AdoptLegacy(
            Path.Combine(exeDir, "ZipForge-Daten"),
            portable);
        // The probe creates the folder as a side effect. A legacy folder moved in just before this
        // counts as portable.
        if (CanWrite(portable)) { IsPortable = true; return portable; }

        string appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NeoZip");
        AdoptLegacy(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZipForge"),
            appData);
        return Ensure(appData);
    }

    private static void AdoptLegacy(string legacy, string target)
    {
        // The move happens only when the target is absent, so existing data is never overwritten.
        try { if (Directory.Exists(legacy) && !Directory.Exists(target)) Directory.Move(legacy, target); }
        catch { /* best effort */ }
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // Writing and deleting a probe file proves writability. Any exception means not
            // portable.
            var probe = Path.Combine(dir, ".schreibtest");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}
