using System.Windows;
using NeoZip.Services;

namespace NeoZip;

/// <summary>Start: Befehlszeile, Sammeln mehrerer Explorer-Aufrufe, Theme, Hauptfenster.</summary>
public partial class App : Application
{
    /// <summary>True, solange „Dark“ geladen ist.</summary>
    public static bool IsDark { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var command = CommandLine.Parse(e.Args);
        // false: the paths went to the running collector, which handles them.
        if (command is not null && !SingleInstance.TryBecomeCollector(command, out command))
        {
            Shutdown();
            return;
        }
        CompanyBranding.Initialize();
        LoadTheme(AppSettings.Load().Theme);
        new MainWindow(command).Show();
    }

    /// <summary>Ersetzt das Theme, das einzige eingebundene Wörterbuch.</summary>
    public static void LoadTheme(string name)
    {
        var dictionaries = Current.Resources.MergedDictionaries;
        dictionaries.Clear();
        // The resource path follows the folder in the project: src/Themes.
        dictionaries.Add(CompanyBranding.LoadTheme(new Uri($"pack://application:,,,/src/Themes/{name}.xaml")));
        IsDark = name == "Dark";
    }
}
