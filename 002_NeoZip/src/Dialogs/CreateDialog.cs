/*
 * Builds the form that collects archive format, compression level, target path and an
 * open-afterwards flag for the given sources, and exposes them as properties for the caller to
 * read after Accept. The constructor picks the starting format, builds one radio button per
 * offered format and proposes a target path. Checking a format goes through SetKind, which keeps
 * the target's extension in step with Kind. Format and slider changes both refresh the level label
 * and hint through UpdateInfo, and OnOk checks the target before calling Accept.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NeoZip.Core.Archives;

namespace NeoZip.Dialogs;

/// <summary>Fragt nach Format, Kompression und dem Namen eines neuen Archivs.</summary>
public sealed class CreateDialog : FormDialog
{
    private readonly List<RadioButton> _formats = [];
    private readonly TextBox _target;
    private readonly Slider _level;
    private readonly TextBlock _levelText;
    private readonly TextBlock _info;
    private readonly CheckBox _open;

    public IReadOnlyList<string> Sources { get; }
    /// <summary>
    /// Kind changes only in the constructor and in SetKind, which runs when a format button is
    /// checked.
    /// </summary>
    public ArchiveKind Kind { get; private set; }
    /// <summary>
    /// The slider snaps to whole ticks from 0 to 4, so the cast maps it to a PackLevel by numeric
    /// value, the reverse of how the constructor seeds the slider.
    /// </summary>
    public PackLevel Level => (PackLevel)(int)_level.Value;
    public string Target => _target.Text.Trim();
    public bool OpenAfterwards => _open.IsChecked == true;

    public CreateDialog(IReadOnlyList<string> sources, ArchiveKind kind, PackLevel level)
    {
        Title = "Neues Archiv";
        Sources = sources;
        // A single-file format is kept only when exactly one existing file is packed; for a folder
        // or several sources such a requested kind falls back to Zip.
        var single = sources.Count == 1 && File.Exists(sources[0]);
        Kind = !single && ArchiveFormats.IsSingleFile(kind) ? ArchiveKind.Zip : kind;

        var root = new StackPanel { Width = 600 };

        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        // TrimEnd removes a trailing backslash so a folder path shows the folder's name instead of
        // an empty string; with several sources the caption names the first source's folder.
        caption.Text = sources.Count == 1
            ? $"Packt „{Path.GetFileName(sources[0].TrimEnd('\\'))}“"
            : $"Packt {sources.Count} Elemente aus „{Path.GetDirectoryName(sources[0])}“";
        root.Children.Add(caption);

        root.Children.Add(Caption("FORMAT"));
        var formats = new WrapPanel();
        // The same single-file rule as for Kind, so a fallback to Zip never leaves a hidden format
        // selected.
        foreach (var k in ArchiveFormats.Creatable.Where(k => single || !ArchiveFormats.IsSingleFile(k)))
        {
            var box = new StackPanel { Width = 168 };
            var ext = new TextBlock { Text = ArchiveFormats.Extension(k), FontWeight = FontWeights.SemiBold, FontSize = 14 };
            ext.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
            box.Children.Add(ext);
            var hint = new TextBlock
            {
                Text = ArchiveFormats.Hint(k),
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 3, 0, 0)
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            box.Children.Add(hint);
            // IsChecked is set before the Checked handler is attached, so preselecting the format
            // does not call SetKind while _target is still unassigned.
            var rb = new RadioButton { Content = box, GroupName = "fmt", Tag = k, IsChecked = k == Kind, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 8, 10, 8) };
            rb.SetResourceReference(StyleProperty, "SegmentButton");
            rb.Checked += (_, _) => SetKind((ArchiveKind)rb.Tag);
            _formats.Add(rb);
            formats.Children.Add(rb);
        }
        root.Children.Add(formats);

        root.Children.Add(Caption("KOMPRESSION"));
        var lvl = new DockPanel();
        _levelText = new TextBlock { Width = 120, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(_levelText, Dock.Right);
        lvl.Children.Add(_levelText);
        // Value is set before ValueChanged is subscribed, so UpdateInfo cannot run before _info
        // exists; the call at the end of the constructor fills the label instead.
        _level = new Slider { Minimum = 0, Maximum = 4, TickFrequency = 1, IsSnapToTickEnabled = true, Value = (int)level, VerticalAlignment = VerticalAlignment.Center };
        _level.ValueChanged += (_, _) => UpdateInfo();
        lvl.Children.Add(_level);
        root.Children.Add(lvl);

        root.Children.Add(Caption("ZIEL"));
        var path = new DockPanel();
        var browse = new Button { Content = "…", Width = 40, Margin = new Thickness(8, 0, 0, 0), MinWidth = 40 };
        DockPanel.SetDock(browse, Dock.Right);
        path.Children.Add(browse);
        // Trimming the backslash makes a folder source yield its parent folder; when
        // GetDirectoryName gives null the desktop is used.
        var parent = Path.GetDirectoryName(sources[0].TrimEnd('\\')) ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // The suggested name carries the extension of the starting Kind, which SetKind later
        // relies on to swap it.
        _target = new TextBox { Text = Path.Combine(parent, ArchiveFormats.SuggestName(sources, Kind)) };
        path.Children.Add(_target);
        browse.Click += (_, _) => Browse();
        root.Children.Add(path);

        _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 11.5 };
        _info.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        root.Children.Add(_info);

        _open = new CheckBox { Content = "Archiv danach in NeoZip öffnen", Margin = new Thickness(0, 12, 0, 0) };
        root.Children.Add(_open);

        root.Children.Add(ErrorText);
        root.Children.Add(Buttons("Packen", OnOk));

        Content = root;
        UpdateInfo();
    }

    private void SetKind(ArchiveKind k)
    {
        // Aus „archiv.zip" wird „archiv.7z" – der Name passt sonst nicht zur Endung.
        var ext = ArchiveFormats.Extension(Kind);
        // The extension is read from the old Kind before Kind is updated. A name the user typed
        // with a different ending is left untouched, and an empty extension is skipped.
        var name = _target.Text;
        if (ext.Length > 0 && name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            _target.Text = name[..^ext.Length] + ArchiveFormats.Extension(k);
        Kind = k;
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        string[] levels = ["Speichern", "Schnell", "Normal", "Maximal", "Ultra"];
        // Indexing is safe only because the slider is limited to the five snapped values 0 to 4.
        _levelText.Text = levels[(int)_level.Value];
        // For Tar the slider is only disabled; Level still reports its last value.
        _level.IsEnabled = Kind != ArchiveKind.Tar;

        _info.Text = Kind switch
        {
            ArchiveKind.SevenZip => "7z komprimiert immer mit LZMA2, auch bei „Speichern“.",
            ArchiveKind.Zstd => "zstd nutzt alle Prozessorkerne. „Ultra“ entspricht Stufe 19.",
            ArchiveKind.Brotli or ArchiveKind.TarBr => "Brotli „Maximal“/„Ultra“ ist sehr langsam, aber besonders klein.",
            ArchiveKind.Tar => "TAR fasst nur zusammen und komprimiert nicht.",
            _ => ""
        };
    }

    private void Browse()
    {
        // The filter offers the current Kind's extension, plus all files.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Archiv speichern unter",
            FileName = Path.GetFileName(_target.Text),
            InitialDirectory = Path.GetDirectoryName(_target.Text),
            Filter = ArchiveFormats.DisplayName(Kind) + "|*" + ArchiveFormats.Extension(Kind) + "|Alle Dateien|*.*"
        };
        // The target changes only when the save dialog is confirmed.
        if (dlg.ShowDialog(this) == true) _target.Text = dlg.FileName;
    }

    private void OnOk()
    {
        // An empty file name also catches a path ending in a separator, such as a bare folder.
        if (Target.Length == 0 || Path.GetFileName(Target).Length == 0) { ShowError("Bitte einen Dateinamen für das Archiv angeben."); return; }
        // Full paths are compared ignoring case, so "C:\Data\a.zip" and "c:\data\A.ZIP" count as
        // the same file.
        if (Sources.Any(s => string.Equals(Path.GetFullPath(s), Path.GetFullPath(Target), StringComparison.OrdinalIgnoreCase)))
        { ShowError("Das Archiv darf nicht eine der Quelldateien überschreiben."); return; }
        // Answering anything but Yes returns without an error and keeps the form open for another
        // target.
        if (File.Exists(Target) && MessageDialog.Show(this, "Archiv existiert",
                $"„{Path.GetFileName(Target)}“ gibt es schon. Ersetzen?", MessageBoxButton.YesNo, DialogIcon.Question)
            != MessageBoxResult.Yes)
            return;

        Accept();
    }
}
