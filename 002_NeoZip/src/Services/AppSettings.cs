/*
 * Stores user preferences as indented JSON in settings.json under AppPaths.Root. Load falls back
 * to defaults when the file is missing or unreadable, and Save ignores write failures. AddRecent
 * saves immediately.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using NeoZip.Core.Archives;

namespace NeoZip.Services;

/// <summary>Werkzeugleisten-Regler & Fenster­geometrie, roamt mit dem Ordner (AppPaths).</summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "Neon";
    /// <summary>
    /// NaN means no stored position. Writing it to JSON needs the named-literal option set below.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1180;
    public double WindowHeight { get; set; } = 760;

    public List<string> RecentArchives { get; set; } = [];
    public PackLevel LastLevel { get; set; } = PackLevel.Normal;
    public ArchiveKind LastKind { get; set; } = ArchiveKind.Zip;
    public OverwriteMode Overwrite { get; set; } = OverwriteMode.Overwrite;
    public bool OpenFolderAfterExtract { get; set; } = true;
    public bool WindowMaximized { get; set; }

    public void AddRecent(string path)
    {
        // A path already in the list, compared case-insensitively, moves to the front instead of
        // appearing twice. The list then keeps only its ten newest entries.
        RecentArchives.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentArchives.Insert(0, path);
        if (RecentArchives.Count > 10) RecentArchives.RemoveRange(10, RecentArchives.Count - 10);
        Save();
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A file containing just JSON null makes Deserialize return null, so defaults are
            // used.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch { /* Einstellungen sind optional */ }
        return new();
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); }
        catch { /* best effort */ }
    }
}
