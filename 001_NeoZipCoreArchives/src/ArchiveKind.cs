namespace NeoZip.Core.Archives;

/// <summary>
/// Unterstützte Archiv- und Einzeldateiformate.
/// </summary>
public enum ArchiveKind
{
    /// <summary>
    /// RAR and Unknown are never written: creating or updating them throws.
    /// </summary>
    Zip,
    SevenZip,
    TarZst,
    TarBr,
    TarGz,
    TarXz,
    TarBz2,
    Tar,
    Zstd,
    Brotli,
    GZip,
    Xz,
    BZip2,
    Rar,
    Unknown,
}
