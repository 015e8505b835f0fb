using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NeoZip.Core.Branding;

namespace NeoZip.Services;

/// <summary>
/// Firmen-Edition: Farben der Desktop-Oberfläche austauschen, ohne neue Pinsel anzulegen.
///
/// Dabei ändert sich nicht welcher Pinsel worauf gemalt wird, sondern welche Farbe der Pinsel hat.
/// Die Palette kommt aus den Farben der Pinsel und nicht aus ihren Namen.
///
/// Die Abbildung steht in Core/Branding. Die Tabelle reicht Farben nach ihrem Abstand weiter.
/// </summary>
public static class CompanyBranding
{
    private const string EmbeddedPack = "NeoCompanyTheme.zip";
    private const string CacheFile = "theme.zip";

    private static readonly HttpClient Http = CreateClient();

    /// <summary>Basis-URL des Feeds. Nur gesetzt vom Firmen-Build, die normale bleibt stumm.</summary>
    public static string Feed { get; } = Metadata("NeoCompanyFeed");

    /// <summary>Kennung des Tarifs. Nur für das Prüfen aufs eigene Theme, nicht fürs Mitsenden.</summary>
    public static string CompanyId { get; } = Metadata("NeoCompanyId");

    /// <summary>
    /// Both keys must be set and the feed must use https. Metadata yields an empty string for a
    /// missing key, so a build without them always keeps the shipped colors.
    /// </summary>
    public static bool IsCompanyBuild => CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);

    /// <summary>Geladenes Theme. Null bedeutet: so wie die Entwickler es ausgeliefert haben.</summary>
    public static CompanyThemeData? Theme { get; private set; }

    /// <summary>Adresse des Metadatendokuments für den Aktualisierungs-Client.</summary>
    public static string? UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

    /// <summary>
    /// Theme einmal beim Start laden, noch vor der ersten Oberflächenzeile.
    /// Aus dem mitgelieferten Paket und vom letzten Aktualisieren, je nachdem welches neuer ist.
    /// Liest nur den lokalen Cache, ein Netzzugriff verzögert den Start.
    /// </summary>
    public static void Initialize()
    {
        // Outside the company build, Theme stays null and LoadTheme returns every dictionary
        // unchanged.
        if (!IsCompanyBuild)
        {
            return;
        }
        // Takes the higher Version of cache and embedded pack. OrderByDescending is stable, so the
        // cache wins when the versions are equal. If neither can be read, Theme stays null.
        Theme = new CompanyThemeData?[] { ReadCache(), ReadEmbedded() }
            .OfType<CompanyThemeData>()
            .OrderByDescending(t => t.Version)
            .FirstOrDefault();
    }

    /// <summary>
    /// Ein Wörterbuch laden und, wenn ein Theme bereitliegt, die Farben austauschen.
    /// </summary>
    public static ResourceDictionary LoadTheme(Uri source)
    {
        var dictionary = new ResourceDictionary { Source = source };
        // With no theme or an empty color list, the dictionary is returned as loaded and no second
        // copy is made.
        if (Theme is null || Theme.Colors.Count == 0)
        {
            return dictionary;
        }

        // Ein zweites Wörterbuch zum Lesen der ursprünglichen Werte; umgefärbt wird nur
        // die zurückgegebene Instanz.
        var markup = new ResourceDictionary { Source = source };

        // Schlüssel -> ARGB der Farbressourcen im Wörterbuch.
        var palette = new Dictionary<string, uint>();
        // Only string keys ending in "Color" that hold a Color enter the palette. For example, an
        // opaque color with R 0x12, G 0x34 and B 0x56 becomes 0xFF123456.
        foreach (var key in markup.Keys.OfType<string>())
        {
            if (key.EndsWith("Color", StringComparison.Ordinal) && markup[key] is Color c)
            {
                palette[key] = ToArgb(c);
            }
        }
        // Einmal auflösen, dieselbe Tabelle geht an alle Farben und Pinsel.
        var map = CompanyTheme.BuildMap(palette, Theme.Colors);

        var inline = new List<object>();
        // Uses reference identity, so a brush shared by several keys or drawings is mapped exactly
        // once. A second pass would feed an already mapped color through the table again.
        var done = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // Types are tested on the untouched copy and writes go to the returned instance. Plain
        // colors are only collected here and are replaced after all brushes are done.
        foreach (var key in markup.Keys.Cast<object>().ToList())
        {
            var value = markup[key];
            if (value is Color)
            {
                inline.Add(key);
            }
            else if (value is Brush or DropShadowEffect)
            {
                Recolor(dictionary[key], map, done);
            }
        }

        foreach (var key in inline)
        {
            if (dictionary[key] is Color c)
            {
                dictionary[key] = Map(c, map);
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Pinsel an Ort und Stelle umfärben; eingefrorene bleiben unverändert.
    /// </summary>
    private static void Recolor(object? value, IReadOnlyList<(uint From, uint To)> map, HashSet<object> done)
    {
        // Frozen objects cannot be changed and are left as they are. Anything already in done is
        // skipped.
        if (value is null || value is Freezable { IsFrozen: true } || !done.Add(value))
        {
            return;
        }
        switch (value)
        {
            case SolidColorBrush solid:
                solid.Color = Map(solid.Color, map);
                break;
            case GradientBrush gradient:
                foreach (var stop in gradient.GradientStops)
                {
                    // A single stop can be frozen even when its brush is not.
                    if (!stop.IsFrozen)
                    {
                        stop.Color = Map(stop.Color, map);
                    }
                }
                break;
            case DrawingBrush drawingBrush:
                RecolorDrawing(drawingBrush.Drawing, map, done);
                break;
            case DropShadowEffect shadow:
                shadow.Color = Map(shadow.Color, map);
                break;
        }
    }

    private static void RecolorDrawing(Drawing? drawing, IReadOnlyList<(uint From, uint To)> map, HashSet<object> done)
    {
        switch (drawing)
        {
            // A frozen group is not walked, because its children are frozen with it.
            case DrawingGroup { IsFrozen: false } group:
                foreach (var child in group.Children)
                {
                    RecolorDrawing(child, map, done);
                }
                break;
            case GeometryDrawing geometry:
                Recolor(geometry.Brush, map, done);
                // The pen is optional; Recolor returns on null.
                Recolor(geometry.Pen?.Brush, map, done);
                break;
        }
    }

    /// <summary>Neuere Version prüfen und, falls vorhanden, übernehmen.</summary>
    /// <returns>Versionsnummer des neuen Theme, sonst null.</returns>
    public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (!IsCompanyBuild)
        {
            return null;
        }
        try
        {
            var feed = CompanyTheme.ParseFeed(await Http.GetStringAsync(Feed + "theme/theme.json", ct));
            // Without a loaded theme, the feed version must be above 0. Only a strictly newer
            // version goes on.
            if (feed is null || feed.Version <= (Theme?.Version ?? 0))
            {
                return null;
            }
            // Liegt das Paket in einem kürzlich geholten Cache, ist kein Download nötig.
            var cached = ReadCache();
            // Theme is never replaced in this method. A version found in or written to the cache
            // takes effect at the next Initialize.
            if (cached is not null && cached.Version >= feed.Version)
            {
                return cached.Version;
            }

            var data = await Http.GetByteArrayAsync(feed.PackUrl, ct);
            // Both the length and the SHA-256 must match the feed. ToHexString gives upper-case
            // hex, so the comparison ignores case.
            if (data.Length != feed.Size ||
                !Convert.ToHexString(SHA256.HashData(data)).Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // The pack's own version must equal the announced one. Otherwise nothing is written
            // and null is returned.
            if (ReadPack(data) is { Version: var version } && version == feed.Version)
            {
                // The first folder that accepts the file ends the loop. If none does, the method
                // returns null.
                foreach (var dir in CacheDirectories())
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        // Erst woanders fertig schreiben und dann an die Stelle legen: ein
                        // zweiter Lauf der gerade einliest darf keine halben Daten antreffen.
                        var path = Path.Combine(dir, CacheFile);
                        var tmp = path + ".tmp";
                        await File.WriteAllBytesAsync(tmp, data, ct);
                        File.Move(tmp, path, overwrite: true);
                        return version;
                    }
                    // Schreibgeschützt: nächsten Ordner versuchen.
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or
                                           FormatException or JsonException or InvalidDataException)
        {
            // Update-Prüfung ist optional; Fehler nicht hochreichen
        }
        return null;
    }

    // ---- intern ----

    /// <summary>Mögliche Cache-Ordner, in dieser Reihenfolge.</summary>
    private static IEnumerable<string> CacheDirectories()
    {
        // The program's own folder is tried first, then the per-user local application data
        // folder.
        yield return AppPaths.Root;
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalvoVel", "NeoZip");
    }

    private static CompanyThemeData? ReadCache()
    {
        CompanyThemeData? best = null;
        foreach (var dir in CacheDirectories())
        {
            try
            {
                var path = Path.Combine(dir, CacheFile);
                if (!File.Exists(path))
                {
                    continue;
                }
                var theme = ReadPack(File.ReadAllBytes(path));
                // Packs with another company ID are ignored. Across both folders the highest
                // version is kept, and unreadable folders are skipped.
                if (theme != null && theme.CompanyId == CompanyId && (best is null || theme.Version > best.Version))
                {
                    best = theme;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return best;
    }

    private static CompanyThemeData? ReadEmbedded()
    {
        // Manifest resource names are case-sensitive and must match EmbeddedPack exactly. A build
        // without the resource yields null.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPack);
        if (stream is null)
        {
            return null;
        }
        using var data = new MemoryStream();
        stream.CopyTo(data);
        return ReadPack(data.ToArray());
    }

    /// <summary>Theme.zip gegenlesen.</summary>
    private static CompanyThemeData? ReadPack(byte[] data)
    {
        // Packs above 40 MiB (40 × 1024 × 1024 bytes) are rejected before the archive is opened.
        if (data.Length > 41_943_040)
        {
            return null;
        }
        try
        {
            using var archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            var entry = archive.GetEntry("theme.json");
            // theme.json must exist, and its declared uncompressed size must be at most 1 MiB.
            if (entry is null || entry.Length > 1_048_576)
            {
                return null;
            }
            using var reader = new StreamReader(entry.Open());
            return CompanyTheme.Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or JsonException or IOException)
        {
            // A damaged archive or unparsable JSON counts as no pack rather than an error.
            return null;
        }
    }

    /// <summary>
    /// Returns the first matching attribute value, trimmed, or an empty string; never null.
    /// </summary>
    private static string Metadata(string key) =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value?.Trim() ?? "";

    private static HttpClient CreateClient()
    {
        // The 30-second timeout applies to every request of the shared client, including the pack
        // download.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // ToString(3) gives major.minor.build, so 2.4.1 becomes "NeoZip/2.4.1 (Firmen-Edition)".
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NeoZip/" + version + " (Firmen-Edition)");
        return client;
    }

    private static uint ToArgb(Color color) =>
        (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B;

    /// <summary>Eine Farbe über die Tabelle aus Core/Branding abbilden.</summary>
    private static Color Map(Color c, IReadOnlyList<(uint From, uint To)> map)
    {
        var argb = CompanyTheme.MapColor(ToArgb(c), map, 48);
        // Unpacks in the same order as ToArgb. Each byte cast keeps only the low eight bits of its
        // shift.
        return Color.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb);
    }

    /// <summary>Umgefärbte, eingefrorene Kopie eines Pinsels; null für andere Pinselarten.</summary>
    private static Brush? MapBrush(Brush? brush, IReadOnlyList<(uint From, uint To)> map)
    {
        switch (brush)
        {
            case SolidColorBrush solid:
                var mappedSolid = new SolidColorBrush(Map(solid.Color, map)) { Opacity = solid.Opacity };
                mappedSolid.Freeze();
                return mappedSolid;
            case GradientBrush gradient:
                var mappedGradient = gradient.Clone();
                foreach (var s in mappedGradient.GradientStops)
                {
                    s.Color = Map(s.Color, map);
                }
                mappedGradient.Freeze();
                return mappedGradient;
            case DrawingBrush db:
                var mappedDrawing = db.Clone();
                MapDrawing(mappedDrawing.Drawing, map);
                mappedDrawing.Freeze();
                return mappedDrawing;
            default:
                return null;
        }
    }

    private static void MapDrawing(Drawing? drawing, IReadOnlyList<(uint From, uint To)> map)
    {
        switch (drawing)
        {
            case DrawingGroup group:
                foreach (var child in group.Children)
                {
                    MapDrawing(child, map);
                }
                break;
            case GeometryDrawing geometry:
                // Nie durch null ersetzen, sonst das Original behalten.
                if (geometry.Brush is not null)
                {
                    geometry.Brush = MapBrush(geometry.Brush, map) ?? geometry.Brush;
                }
                if (geometry.Pen?.Brush is not null)
                {
                    geometry.Pen.Brush = MapBrush(geometry.Pen.Brush, map) ?? geometry.Pen.Brush;
                }
                break;
        }
    }

    private static DropShadowEffect MapEffect(DropShadowEffect e, IReadOnlyList<(uint From, uint To)> map)
    {
        var clone = e.Clone();
        clone.Color = Map(e.Color, map);
        clone.Freeze();
        return clone;
    }
}
