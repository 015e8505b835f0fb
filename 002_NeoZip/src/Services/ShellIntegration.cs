/*
 * Writes and removes per-user Explorer context menus under HKCU. Register first calls Unregister,
 * then builds a cascading menu on every file and folder with four pack verbs, and one on each
 * listed archive extension with three open and extract verbs. Each verb runs this executable with
 * a flag and the clicked path. Unregister deletes both the current and the legacy name, and the
 * properties read the registry to report what is present.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace NeoZip.Services;

/// <summary>
/// Kontextmenü im Datei-Explorer. Packen-Verben auf Dateien und Ordnern, Entpacken-Verben
/// auf Archiven.
///
/// Eingetragen unter HKCU.
/// </summary>
public static class ShellIntegration
{
    private const string Root = @"Software\Classes";
    private const string Key = "NeoZip";
    private const string LegacyKey = "ZipForge";

    /// <summary>
    /// Verbs under SystemFileAssociations attach to the extension itself, whichever program
    /// currently owns that file type.
    /// </summary>
    private static readonly string[] ArchiveExtensions =
        { ".zip", ".7z", ".rar", ".tar", ".tgz", ".gz", ".zst", ".tzst", ".br", ".xz", ".txz", ".bz2" };

    /// <summary>
    /// When the process path is unknown, the written commands hold only this bare file name.
    /// </summary>
    private static string Exe => Environment.ProcessPath ?? "NeoZip.exe";

    /// <summary>Ist das Kontextmenü eingetragen?</summary>
    public static bool IsRegistered
    {
        get
        {
            // Checks only the menu on all files; the Directory and archive menus are not examined.
            using var key = Registry.CurrentUser.OpenSubKey(Root + @"\*\shell\" + Key);
            return key is not null;
        }
    }

    /// <summary>
    /// Zeigt der Eintrag auf genau diese Programmdatei?
    /// </summary>
    public static bool PointsToThisExe
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Root + @"\*\shell\" + Key + @"\shell\1_zip\command");
            var command = key?.GetValue(null) as string;
            // A case-insensitive substring match, so a command quoting this path counts whatever
            // flags follow; a missing key or value gives false.
            return command?.Contains(Exe, StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    public static void Register()
    {
        // Clearing first removes stale verbs and legacy entries, so no old menu survives next to
        // the new one.
        Unregister();
        var exe = Exe;
        // Auf Dateien und Ordner: Packen als ZIP, 7z, tar.zst oder per Dialog
        foreach (var target in new[] { "*", "Directory" })
        {
            var menu = $@"{Root}\{target}\shell\{Key}";
            using (var m = Registry.CurrentUser.CreateSubKey(menu))
            {
                m.SetValue("MUIVerb", Key);
                m.SetValue("Icon", $"\"{exe}\",0");
                // An empty SubCommands value makes Explorer build the cascade from the shell
                // subkeys below; the numeric prefixes of the verb ids set their order.
                m.SetValue("SubCommands", "");
                m.SetValue("MultiSelectModel", "Player");
            }
            Verb(menu, "1_zip",     "Als ZIP packen",             $"\"{exe}\" --pack zip \"%1\"");
            Verb(menu, "2_7z",      "Als 7z packen",              $"\"{exe}\" --pack 7z \"%1\"");
            Verb(menu, "3_tzst",    "Als tar.zst packen (zstd, sehr schnell)", $"\"{exe}\" --pack tzst \"%1\"");
            Verb(menu, "4_dialog",  "Packen …",                   $"\"{exe}\" --pack-dialog \"%1\"");
        }

        // Auf ein Archiv: drei Ausgabemodi
        foreach (var ext in ArchiveExtensions)
        {
            var menu = $@"{Root}\SystemFileAssociations\{ext}\shell\{Key}";
            using (var m = Registry.CurrentUser.CreateSubKey(menu))
            {
                m.SetValue("MUIVerb", "NeoZip – Entpacken");
                m.SetValue("Icon", $"\"{exe}\",0");
                m.SetValue("SubCommands", "");
                m.SetValue("MultiSelectModel", "Player");
            }
            Verb(menu, "1_open",     "Mit NeoZip öffnen",            $"\"{exe}\" --open \"%1\"");
            Verb(menu, "2_here",     "Hier entpacken",               $"\"{exe}\" --extract-here \"%1\"");
            Verb(menu, "3_folder",   "Entpacken in eigenen Ordner",  $"\"{exe}\" --extract-folder \"%1\"");
        }
    }

    public static void Unregister()
    {
        foreach (var name in new[] { Key, LegacyKey })
        {
            foreach (var target in new[] { "*", "Directory" })
            {
                // throwOnMissingSubKey false lets this run on a clean or half-registered system
                // without failing.
                Registry.CurrentUser.DeleteSubKeyTree($@"{Root}\{target}\shell\{name}", throwOnMissingSubKey: false);
            }
            foreach (var ext in ArchiveExtensions)
            {
                Registry.CurrentUser.DeleteSubKeyTree(
                    $@"{Root}\SystemFileAssociations\{ext}\shell\{name}", throwOnMissingSubKey: false);
            }
        }
    }

    /// <summary>Gibt es noch Einträge unter dem älteren Namen?</summary>
    public static bool HasLegacyEntries
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Root + @"\*\shell\" + LegacyKey);
            return key is not null;
        }
    }

    private static void Verb(string menu, string id, string text, string command)
    {
        // CreateSubKey also opens an existing key, so registering again overwrites values instead
        // of failing.
        using var v = Registry.CurrentUser.CreateSubKey($@"{menu}\shell\{id}");
        v.SetValue("MUIVerb", text);
        using var c = v.CreateSubKey("command");
        // A null value name writes the key's default value, which Explorer reads as the command
        // line.
        c.SetValue(null, command);
    }
}
