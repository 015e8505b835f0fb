namespace NeoZip.Core.Archives;

/// <summary>Kompressionsstufe für das Packen.</summary>
public enum PackLevel
{
    /// <summary>
    /// Maximum and Ultra differ only for Zstandard, not for .NET codecs.
    /// </summary>
    Store, Fast, Normal, Maximum, Ultra,
}
