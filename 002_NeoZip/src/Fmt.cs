/*
 * Formats byte counts with binary 1024-steps and durations as seconds, minutes or hours.
 */
namespace NeoZip;

/// <summary>Formatierung von Größen und Dauern.</summary>
public static class Fmt
{
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // For example, 1536 bytes divides once to 1.5, giving "1.5 KB". Values below 1024 print
        // exact and grouped.
        return i == 0 ? $"{bytes:N0} B" : $"{v:0.##} {units[i]}";
    }

    public static string Duration(double seconds)
        => seconds < 60 ? $"{seconds:0} s"
         : seconds < 3600 ? $"{(int)seconds / 60}:{(int)seconds % 60:00} min"
         : $"{seconds / 3600:0.#} h";
}
