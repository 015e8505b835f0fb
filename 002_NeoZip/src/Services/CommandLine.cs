using System.IO;

using NeoZip.Core.Archives;

namespace NeoZip.Services;

/// <summary>Was ein Aufruf von außen (Explorer-Menü, Doppelklick) tun soll.</summary>
public enum CommandVerb { Open, PackDialog, Pack, ExtractHere, ExtractToFolder }

/// <summary>
/// Eine Instanz, mehrere Aufrufer: 7-Zip FM hat für jede Auswahl ein eigenes Fenster aufgerissen –
/// hier wird an die laufende Instanz durchgereicht. Die Explorer-Shellmenüs und die SFX-Stubs rufen
/// genau diese Verben.
/// </summary>
public sealed record AppCommand(CommandVerb Verb, List<string> Paths, ArchiveKind? Kind = null)
{
    /// <summary>
    /// True for every verb except Open.
    /// </summary>
    public bool Collects => Verb != CommandVerb.Open;

    public string[] ToArgs()
    {
        var verb = Verb switch
        {
            CommandVerb.PackDialog => "--pack-dialog",
            CommandVerb.Pack => "--pack",
            CommandVerb.ExtractHere => "--extract-here",
            CommandVerb.ExtractToFolder => "--extract-folder",
            _ => "--open",
        };
        var args = new List<string> { verb };
        // Only Pack carries a kind token, placed right after the verb, which matches what Parse
        // reads. A null Kind is written as the enum's default value.
        if (Verb == CommandVerb.Pack) args.Add(CommandLine.KindArg(Kind.GetValueOrDefault()));
        args.AddRange(Paths);
        return [.. args];
    }
}

public static class CommandLine
{
    /// <returns>null bei leerer Kommandozeile (normaler App-Start, kein IPC)</returns>
    public static AppCommand? Parse(string[] args)
    {
        if (args.Length == 0) return null;
        var paths = new List<string>();
        CommandVerb? verb = null;
        ArchiveKind? kind = null;
        for (int i = 0; i < args.Length; i++)
        {
            // Matching is case-insensitive. A later verb overrides an earlier one.
            switch (args[i].ToLowerInvariant())
            {
                case "--open": verb = CommandVerb.Open; break;
                case "--pack-dialog": verb = CommandVerb.PackDialog; break;
                case "--extract-here": verb = CommandVerb.ExtractHere; break;
                case "--extract-folder": verb = CommandVerb.ExtractToFolder; break;
                case "--pack":
                    verb = CommandVerb.Pack;
                    // The next argument is always consumed as the kind, even if it is a path.
                    // Unknown tokens become Zip.
                    if (i + 1 < args.Length) kind = ParseKind(args[++i]);
                    break;
                default:
                    // Arguments that are not existing files or folders are dropped. Paths are made
                    // absolute so they do not depend on the working directory.
                    if (File.Exists(args[i]) || Directory.Exists(args[i])) paths.Add(Path.GetFullPath(args[i]));
                    break;
            }
        }
        // Without an existing path the result is null, even when a verb was given. A single file
        // that is no archive defaults to the pack dialog.
        if (paths.Count == 0) return null;
        // Ohne Verb: eine angefasste Archivdatei öffnen, sonst (mehrere Dateien / Ordner) packen.
        verb ??= paths.Count == 1 && File.Exists(paths[0]) && ArchiveFormats.Detect(paths[0]) != ArchiveKind.Unknown
            ? CommandVerb.Open : CommandVerb.PackDialog;
        return new(verb.Value, paths, kind);
    }

    /// <summary>
    /// Every token emitted here parses back to the same kind in ParseKind. Unlisted kinds become
    /// "zip".
    /// </summary>
    public static string KindArg(ArchiveKind k) => k switch
    {
        ArchiveKind.SevenZip => "7z",
        ArchiveKind.TarZst => "tzst",
        ArchiveKind.TarBr => "tbr",
        ArchiveKind.TarGz => "tgz",
        ArchiveKind.Tar => "tar",
        _ => "zip",
    };

    private static ArchiveKind ParseKind(string s) => s.ToLowerInvariant() switch
    {
        "7z" => ArchiveKind.SevenZip,
        "tzst" or "tar.zst" or "zst" => ArchiveKind.TarZst,
        "br" or "tbr" or "tar.br" => ArchiveKind.TarBr,
        "tgz" or "tar.gz" => ArchiveKind.TarGz,
        "tar" => ArchiveKind.Tar,
        _ => ArchiveKind.Zip,
    };
}
