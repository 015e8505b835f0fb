/*
 * Tests for theme parsing and colour mapping. JSON theme and feed documents are parsed into typed
 * values, and two colour sets are paired into a From/To map. MapColor moves a colour lying within
 * a tolerance of a From entry onto the matching To entry, keeping its offset and alpha.
 */
using NeoZip.Core.Branding;

namespace NeoZip.Tests;

public class CompanyThemeTests
{
    /// <summary>
    /// Shared map for the MapColor cases: black maps to a dark grey, and 0xFF404040 maps to
    /// 0xFF0880F8.
    /// </summary>
    private static readonly IReadOnlyList<(uint From, uint To)> Map = [(0xFF000000, 0xFF202020), (0xFF404040, 0xFF0880F8)];

    [Fact]
    public void ParseReadsIdVersionAndBothColorForms()
    {
        var theme = CompanyTheme.Parse("""{"companyId": "acme", "version": 3, "colors": {"A": "#801E90FF", "B": "#9AA4B2"}}""");
        Assert.NotNull(theme);
        Assert.Equal(("acme", 3), (theme.CompanyId, theme.Version));
        Assert.Equal(0x801E90FFu, theme.Colors["A"]);
        // Eight hex digits are read as ARGB exactly as given; six digits get an opaque FF alpha.
        Assert.Equal(0xFF9AA4B2u, theme.Colors["B"]);
    }

    /// <summary>
    /// Rejected forms: five digits, non-hex characters, and a value without the leading #.
    /// </summary>
    [Theory]
    [InlineData("#12345")]
    [InlineData("#GG345678")]
    [InlineData("123456")]
    public void ParseThrowsOnBadColor(string color) =>
        Assert.Throws<FormatException>(() => CompanyTheme.Parse($$$"""{"companyId": "a", "version": 1, "colors": {"A": "{{{color}}}"}}"""));

    [Fact]
    public void ParseFeedNeedsPackUrl()
    {
        var feed = CompanyTheme.ParseFeed("""{"version": 4, "packUrl": "https://x/t.zip", "size": 10, "sha256": "AB"}""");
        Assert.Equal(new CompanyThemeFeed(4, "https://x/t.zip", 10, "AB"), feed);
        // Without packUrl the feed parses to null instead of throwing.
        Assert.Null(CompanyTheme.ParseFeed("""{"version": 4, "size": 10, "sha256": "AB"}"""));
    }

    [Fact]
    public void BuildMapPairsSharedKeysAndDropsUnchanged()
    {
        var map = CompanyTheme.BuildMap(
            new Dictionary<string, uint> { ["A"] = 1, ["B"] = 2, ["C"] = 3 },
            new Dictionary<string, uint> { ["A"] = 10, ["B"] = 2, ["D"] = 4 });
        // Only A is kept: B has the same value on both sides, and C and D each exist on one side
        // only.
        Assert.Equal((1u, 10u), Assert.Single(map));
    }

    /// <summary>
    /// Worked case: 0x80483830 differs from 0x404040 by +8, -8 and -16 per channel, so 0x0880F8
    /// shifts the same way to 0x1078E8 and alpha 0x80 is kept. For 0xFF304050, red would fall below
    /// 0 and blue would exceed FF, so they clamp to 00 and FF.
    /// </summary>
    [Theory]
    [InlineData(0xFF404040, 0xFF0880F8)] // genau getroffen, näher als Schwarz
    [InlineData(0x80483830, 0x801078E8)] // Versatz und Alpha bleiben
    [InlineData(0xFF304050, 0xFF0080FF)] // an beiden Enden begrenzt
    [InlineData(0xFF404070, 0xFF0880FF)] // Abstand 48 zählt noch
    [InlineData(0xFF404071, 0xFF404071)] // Abstand 49 nicht mehr
    public void MapColorCarriesOffsetWithinTolerance(uint argb, uint expected) =>
        Assert.Equal(expected, CompanyTheme.MapColor(argb, Map, 48));
}
