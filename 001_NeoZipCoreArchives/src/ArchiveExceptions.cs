namespace NeoZip.Core.Archives;

/// <summary>Falsches oder fehlendes Passwort — eigene Ausnahme, damit die Oberfläche nachfragen kann.</summary>
public sealed class ArchivePasswordException : Exception
{
    /// <summary>
    /// The optional inner exception keeps the library error behind the password failure.
    /// </summary>
    public ArchivePasswordException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Das Archiv ist beschädigt oder von einem Format, das NeoZip nicht kennt.</summary>
public sealed class ArchiveFormatException : Exception
{
    public ArchiveFormatException(string message, Exception? inner = null) : base(message, inner) { }
}
