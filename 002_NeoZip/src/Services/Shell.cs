/*
 * Hands files and folders to the Windows shell; any exception from starting the process is
 * swallowed, so a failed launch stays silent.
 */
using System.Diagnostics;
using System.IO;

namespace NeoZip.Services;

/// <summary>Dateien und Ordner ueber die Shell oeffnen.</summary>
public static class Shell
{
    /// <summary>Mit dem bevorzugten Programm oeffnen.</summary>
    public static void Open(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch { }
    }

    public static void OpenFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        try
        {
            // Quotes keep a folder path with spaces as one explorer argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true })?.Dispose();
        }
        catch { }
    }
}
