using System.Runtime.InteropServices;

namespace NeoZip.Core.Archives;

/// <summary>
/// Prüft Eintrags-Pfade aus Archiven, bevor sie irgendwo geschrieben werden.
/// Ein bösartiges Archiv kann sonst über <c>../</c> oder absolute Pfade
/// Dateien außerhalb des Zielordners überschreiben (Zip-Slip).
/// </summary>
public static class SafePath
{
    /// <summary>Normalisiert einen Archiv-Pfad zu einem sicheren, relativen Pfad mit "/".</summary>
    /// <returns>null, wenn der Pfad gefährlich ist und übersprungen werden soll.</returns>
    public static string? Normalize(string entryPath)
    {
        if (string.IsNullOrWhiteSpace(entryPath)) return null;

        // Backslashes become "/" first, so "..\x" hits the same ".." check as "../x".
        string p = entryPath.Replace('\\', '/');

        // Laufwerksbuchstaben entfernen — ein Eintrag soll niemals auf "C:" zeigen.
        if (p.Length >= 2 && char.IsAsciiLetter(p[0]) && p[1] == ':') p = p[2..];

        var parts = new List<string>();
        // Empty segments drop out, so a leading "/" makes the path relative: "/etc/x" becomes
        // "etc/x".
        foreach (var raw in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Trimming comes first, so " .. " is also treated as "..".
            string part = raw.Trim();
            if (part == "." || part == "") continue;
            // Any ".." rejects the whole entry, even "a/../b", which would stay inside.
            if (part == "..") return null;        // Pfad-Flucht — sofort verwerfen
            // Windows-Sonderzeichen bereinigen.
            string safe = new string(part.Select(c => c < 32 || "<>:\"|?*".Contains(c) ? '_' : c).ToArray())
                .TrimEnd('.', ' ');
            // A part made only of dots or spaces, such as "...", trims to empty and becomes "_",
            // so no segment disappears.
            if (safe.Length == 0) safe = "_";
            parts.Add(safe);
        }

        // Null when nothing remains, for example "./" or "C:".
        return parts.Count == 0 ? null : string.Join('/', parts);
    }

    /// <summary>
    /// Baut den vollständigen Zielpfad und stellt sicher, dass er innerhalb von <paramref name="root"/> liegt.
    /// </summary>
    /// <returns>null bei Versuch, aus dem Zielordner auszubrechen.</returns>
    public static string? Combine(string root, string entryPath)
    {
        string? rel = Normalize(entryPath);
        if (rel == null) return null;

        string rootAbs = Path.GetFullPath(root);
        // A second guard after Normalize: the fully resolved path must still begin with the root.
        string full = Path.GetFullPath(Path.Combine(rootAbs, rel.Replace('/', Path.DirectorySeparatorChar)));

        // The trailing separator keeps "C:\Ziel2\x" from passing as inside "C:\Ziel".
        string prefix = rootAbs.EndsWith(Path.DirectorySeparatorChar) ? rootAbs : rootAbs + Path.DirectorySeparatorChar;
        // Case is ignored only on Windows.
        var cmp = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        return full.StartsWith(prefix, cmp) ? full : null;
    }

    /// <summary>Hängt " (2)", " (3)" … an, falls <paramref name="path"/> schon belegt ist.</summary>
    public static string Unique(string path)
    {
        // Files and folders are both checked, so a name taken by either counts as used.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;

        string dir = Path.GetDirectoryName(path)!;
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);

        // Counts up from 2 with no upper limit: "Bericht.txt" becomes "Bericht (2).txt".
        for (int i = 2; ; i++)
        {
            string candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }
}
