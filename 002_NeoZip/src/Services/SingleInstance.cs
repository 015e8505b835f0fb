using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;

namespace NeoZip.Services;

/// <summary>
/// Sammelt Aufrufe aus dem Explorer. Der erste Start wartet kurz auf weitere Pfade,
/// spätere Starts übergeben ihre Pfade per Pipe und beenden sich. So wird aus einer
/// Mehrfachauswahl ein einziger Auftrag.
/// </summary>
public static class SingleInstance
{
    private static readonly TimeSpan Window = TimeSpan.FromMilliseconds(900);

    private static System.Threading.Mutex? _mutex;

    /// <summary>Wird dieser Prozess zum Sammler? false: Pfade wurden an einen laufenden übergeben.</summary>
    public static bool TryBecomeCollector(AppCommand command, out AppCommand merged)
    {
        merged = command;
        // A command that does not collect always runs in this process unchanged.
        if (!command.Collects)
        {
            return true;
        }

        // Eigener Kanal je Benutzer und Befehl (beim Packen samt Format).
        var slot = "NeoZip-" + Environment.UserName + "-" +
                   string.Join("-", command.ToArgs().Take(command.Verb == CommandVerb.Pack ? 2 : 1));
        // A backslash separates the namespace in kernel object names, so path separators from the
        // arguments are replaced. Packing includes the format, so ZIP and 7z selections stay
        // separate jobs.
        slot = slot.Replace('\\', '_').Replace('/', '_');

        // Kept in a static field so the mutex stays owned for the life of the process. host is
        // true only for the process that created it.
        _mutex = new System.Threading.Mutex(true, "Local\\" + slot, out var host);
        if (!host)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", slot, PipeDirection.Out);
                // If no collector accepts within 3 s, the TimeoutException makes this process
                // handle its own paths alone.
                pipe.Connect(timeout: 3000);
                // The writer is disposed before the pipe, which flushes the paths before the
                // connection closes.
                using var writer = new StreamWriter(pipe, Encoding.UTF8);
                foreach (var p in command.Paths)
                {
                    writer.WriteLine(p);
                }
                return false;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException)
            {
                // Sammler nicht erreichbar: selbst weitermachen
                return true;
            }
        }

        // Pfade anderer Starts in Eingangsreihenfolge und ohne Duplikate aufnehmen.
        var paths = new List<string>(command.Paths);
        // The window restarts after each handover. Collecting ends 900 ms after the last one, or
        // on the first wait that times out.
        var end = DateTime.UtcNow + Window;
        while (DateTime.UtcNow < end)
        {
            using var pipe = new NamedPipeServerStream(
                slot, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // A fresh server instance is used for every handover. The remaining time is clamped at
            // zero because Wait rejects negative timeouts.
            if (!pipe.WaitForConnectionAsync().Wait(end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
            {
                break;
            }
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Empty lines are skipped. Duplicates are compared case-insensitively, as Windows
                // paths are.
                if (line.Length > 0 && !paths.Contains(line, StringComparer.OrdinalIgnoreCase))
                {
                    paths.Add(line);
                }
            }
            // Jede Uebergabe verlaengert das Sammelfenster
            end = DateTime.UtcNow + Window;
        }

        // The collector's own paths stay first, in their original order.
        merged = command with { Paths = paths };
        return true;
    }
}
