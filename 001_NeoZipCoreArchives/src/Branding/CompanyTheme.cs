using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NeoZip.Core.Branding;

/// <summary>Inhalt von theme.json aus dem Theme-Paket der Firmen-Edition.</summary>
/// <param name="Colors">Farben nach Ressourcenschlüssel, als ARGB.</param>
public sealed record CompanyThemeData(string CompanyId, int Version, IReadOnlyDictionary<string, uint> Colors);

/// <summary>Feed-Dokument theme/theme.json: wo das neueste Paket liegt und wie es aussehen muss.</summary>
/// <param name="Sha256">SHA-256 des Pakets als Hex.</param>
public sealed record CompanyThemeFeed(int Version, string PackUrl, long Size, string Sha256);

/// <summary>Theme lesen und Farben des ausgelieferten Themes auf die der Firma abbilden.</summary>
public static class CompanyTheme
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new ArgbConverter() },
    };

    // Bitverschiebung von R, G und B im ARGB-Wert.
    private static readonly int[] Shifts = [16, 8, 0];

    /// <summary>theme.json lesen; null bei JSON <c>null</c> oder ohne Kennung oder Farben.</summary>
    /// <exception cref="JsonException">Kein gültiges JSON oder falsche Typen.</exception>
    /// <exception cref="FormatException">Eine Farbe ist weder #AARRGGBB noch #RRGGBB.</exception>
    public static CompanyThemeData? Parse(string json) =>
        JsonSerializer.Deserialize<CompanyThemeData>(json, Options) is { CompanyId: not null, Colors: not null } theme
            ? theme
            : null;

    /// <summary>Feed-Dokument lesen; null bei JSON <c>null</c> oder ohne Paketadresse oder Hash.</summary>
    public static CompanyThemeFeed? ParseFeed(string json) =>
        JsonSerializer.Deserialize<CompanyThemeFeed>(json, Options) is { PackUrl: not null, Sha256: not null } feed
            ? feed
            : null;

    /// <summary>
    /// Ein Paar je Schlüssel, den Palette und Theme beide nennen: From aus der Palette, To aus dem
    /// Theme. Paare mit gleicher Farbe entfallen.
    /// </summary>
    public static IReadOnlyList<(uint From, uint To)> BuildMap(
        IReadOnlyDictionary<string, uint> palette, IReadOnlyDictionary<string, uint> colors) =>
        [.. from p in palette
            join c in colors on p.Key equals c.Key
            where p.Value != c.Value
            select (p.Value, c.Value)];

    /// <summary>
    /// Farbe über die nächstgelegene From-Farbe abbilden (Abstand: größte Differenz von R, G, B).
    /// Innerhalb der Toleranz kommt To mit demselben Versatz je Kanal heraus, Alpha bleibt;
    /// sonst bleibt die Farbe unverändert.
    /// </summary>
    public static uint MapColor(uint argb, IReadOnlyList<(uint From, uint To)> map, int tolerance)
    {
        if (map.Count == 0)
        {
            return argb;
        }
        var (from, to) = map.MinBy(m => Distance(argb, m.From));
        if (Distance(argb, from) > tolerance)
        {
            return argb;
        }
        return Shifts.Aggregate(argb & 0xFF000000, (result, s) =>
            result | (uint)Math.Clamp(Channel(to, s) + Channel(argb, s) - Channel(from, s), 0, 255) << s);
    }

    private static int Channel(uint argb, int shift) => (int)(argb >> shift) & 0xFF;

    private static int Distance(uint a, uint b) => Shifts.Max(s => Math.Abs(Channel(a, s) - Channel(b, s)));

    /// <summary>Farbwerte als "#AARRGGBB" oder "#RRGGBB" (dann Alpha FF).</summary>
    private sealed class ArgbConverter : JsonConverter<uint>
    {
        public override uint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.GetString() is ['#', .. var hex] && hex.Length is 6 or 8 && hex.All(char.IsAsciiHexDigit)
                ? uint.Parse(hex, NumberStyles.AllowHexSpecifier) | (hex.Length == 6 ? 0xFF000000 : 0)
                : throw new FormatException("Ungültige Farbe im Theme, erwartet #AARRGGBB oder #RRGGBB.");

        public override void Write(Utf8JsonWriter writer, uint value, JsonSerializerOptions options) =>
            writer.WriteStringValue($"#{value:X8}");
    }
}
