/*
 * Main window of an archive tool: it reads an archive's full entry list once into memory, shows
 * one folder of it at a time, and runs extract, pack, test, add and delete against the file on
 * disk. Each disk operation goes through RunBusy, which shows the progress overlay and passes a
 * cancellation token and an IProgress to work started with Task.Run. RunBusy returns null when the
 * user cancels, and callers treat that null as a quiet stop while catching archive, IO and access
 * exceptions themselves. The fields _archive, _entries, _password and _folder are the shared state
 * that listing, extracting and editing read; OpenArchiveAsync sets them only after a successful
 * read, and ReloadAsync refreshes _entries after each change. A start command runs once the window
 * has loaded, and for the direct pack and extract verbs the window closes itself when the work
 * succeeds.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NeoZip.Controls;
using NeoZip.Core.Archives;
using NeoZip.Dialogs;
using NeoZip.Services;

namespace NeoZip;

/// <summary>
/// Das Hauptfenster: ein Archiv öffnen, durchblättern, entpacken, packen.
///
/// Alles, was eine Platte liest oder schreibt, läuft abseits des Oberflächenthreads,
/// während das Fortschrittsfenster zeigt, was passiert und wie weit es ist. Man soll
/// nie auf ein stehendes Fenster starren und raten müssen.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Settings are loaded once per window and written back with Save whenever a remembered choice
    /// changes and when the window closes.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// The list is bound to this collection in the constructor. ShowFolder clears and refills it,
    /// so it only holds the rows of the folder on screen, plus the Up row below the root.
    /// </summary>
    private readonly ObservableCollection<EntryItem> _items = new();

    /// <summary>
    /// Path of the open archive, or null while the welcome page shows; most handlers return early
    /// on null.
    /// </summary>
    private string? _archive;
    private ArchiveKind _kind;
    /// <summary>
    /// Every entry of the archive as one flat list. Folders are not nested objects but entries
    /// whose Parent names them, and ShowFolder filters by that Parent.
    /// </summary>
    private List<ArchiveEntry> _entries = [];
    /// <summary>
    /// Password that opened the archive. It is passed to every later read, test, extract and
    /// update, and ExtractAsync replaces it when the user enters a new one while extracting this
    /// archive.
    /// </summary>
    private string? _password;
    private string _folder = "";          // aktuell angezeigter Ordner, mit "/" getrennt

    /// <summary>
    /// Sort key as named in the column header Tag; any key not handled in ShowFolder sorts by name.
    /// </summary>
    private string _sort = "Name";
    private bool _sortDesc;

    /// <summary>
    /// Token source of the running RunBusy call, kept in a field so OnCancel can reach it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Mouse position at the last press on the list. It is set to NaN while a drag out of the list
    /// is under way, and OnDragOver reads that to refuse the same drag coming back in.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Action passed in at construction, run once after Loaded.
    /// </summary>
    private readonly AppCommand? _startCommand;

    public MainWindow(AppCommand? command)
    {
        _startCommand = command;
        InitializeComponent();
        // The list binds to the observable collection once; later updates go through _items, not
        // ItemsSource.
        List.ItemsSource = _items;

        RestoreWindow();
        BuildFormatCards();
        RefreshRecent();
        // Ein von einer älteren Version hinterlassenes Kontextmenü wird neu eingerichtet.
        if (ShellIntegration.HasLegacyEntries)
            try { ShellIntegration.Register(); } catch {; }
        // Any failure of the re-registration above is swallowed; RefreshShellState then shows
        // whatever registration state actually exists.
        RefreshShellState();
        UpdateButtons();

        // Ziehen mit der Maus nach außen (Explorer/Desktop) startet an der *Liste*;
        // auf dem Fenster reagieren wir nur auf Dateien *von außen*.
        DragEnter += OnDragOver;
        // DragEnter and DragOver share one handler, so the overlay and the drop effect are decided
        // the same way on entry and on every move.
        DragOver += OnDragOver;
        // Leaving the window only hides the overlay; the next DragEnter shows it again.
        DragLeave += (_, _) => DropOverlay.Visibility = Visibility.Collapsed;
        Drop += OnDrop;

        StateChanged += (_, _) =>
        {
            // The maximize button's glyph and the root margin both follow the window state, so
            // restoring from maximized puts both back.
            MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            RootBorder.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        };

        // Placement is saved on every close, including the Close calls made after a start command
        // finishes.
        Closing += (_, _) => SaveWindow();

        Loaded += async (_, _) =>
        {
            // The update check is called without await. The start command runs only after Loaded
            // because the dialogs it may open take this window as Owner, which WPF accepts only
            // once the window has been shown.
            UpdateService.CheckOnStartup(this);
            if (_startCommand is { } cmd) await RunCommandAsync(cmd);
        };

        // Shortcuts call the same handlers as the buttons, each with a fresh RoutedEventArgs,
        // because those handlers do not read their arguments.
        InputBindings.Add(new KeyBinding(new Relay(() => OnNew(this, new RoutedEventArgs())), Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Relay(() => OnOpen(this, new RoutedEventArgs())), Key.O, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Relay(() => OnExtractSelected(this, new RoutedEventArgs())), Key.E, ModifierKeys.Control));
        // Ctrl+F focuses the filter box and selects its text, so typing replaces the old filter.
        InputBindings.Add(new KeyBinding(new Relay(() => { Filter.Focus(); Filter.SelectAll(); }), Key.F, ModifierKeys.Control));
    }

    // ==================== Ein-/Ausgabe ====================

    private async Task RunCommandAsync(AppCommand cmd)
    {
        // The Open and Pack verbs read Paths[0] without a check, so they expect at least one path.
        switch (cmd.Verb)
        {
            // The when clause awaits the open. If it fails, no case matches and nothing more
            // happens.
            case CommandVerb.Open when await OpenArchiveAsync(cmd.Paths[0]):
                // Ein Ordner im Archiv kann über NEOZIP_FOLDER vorgegeben werden.
                if (Environment.GetEnvironmentVariable("NEOZIP_FOLDER") is { Length: > 0 } folder)
                    ShowFolder(folder);
                break;

            case CommandVerb.PackDialog:
                // The pack dialog opens with the given format preselected, and the window stays
                // open afterwards.
                await NewArchiveAsync(cmd.Paths, cmd.Kind);
                break;

            case CommandVerb.Pack:
                // When no kind is given, the enum's default value is used.
                var kind = cmd.Kind.GetValueOrDefault();
                // The archive is placed beside the first source. Trimming a trailing backslash
                // makes a folder path like C:\data\photos\ give C:\data as the parent, not the
                // folder itself.
                var target = SafePath.Unique(Path.Combine(Path.GetDirectoryName(cmd.Paths[0].TrimEnd('\\'))!,
                                             ArchiveFormats.SuggestName(cmd.Paths, kind)));
                // Packing uses the last saved level, and the window closes only when PackAsync
                // reports no errors.
                if (await PackAsync(cmd.Paths, target, new PackOptions { Kind = kind, Level = _settings.LastLevel }))
                    Close();
                break;

            case CommandVerb.ExtractHere:
            case CommandVerb.ExtractToFolder:
                // done is and-ed with each result. Every archive is still tried after a failure,
                // but the window closes only if all of them succeeded.
                var done = true;
                foreach (var archive in cmd.Paths)
                {
                    var parent = Path.GetDirectoryName(archive)!;
                    // Extract here writes into the archive's own folder. The other verb builds a
                    // new folder named after the archive: backup.tar.gz in D:\in goes to
                    // D:\in\backup, or to the name SafePath.Unique returns for it.
                    var dest = cmd.Verb == CommandVerb.ExtractHere
                        ? parent
                        : SafePath.Unique(Path.Combine(parent, ArchiveBaseName(archive)));
                    // openFolder is false here whatever the saved setting says.
                    done &= await ExtractAsync(archive, dest,
                        new ExtractOptions { Overwrite = _settings.Overwrite }, openFolder: false);
                }
                if (done) Close();
                break;
        }
    }

    /// <summary>Der Name der Datei ohne die Format-Endung; bei .tar.gz auch ohne .tar.</summary>
    private static string ArchiveBaseName(string archive)
    {
        // Compound tar extensions are tested first because GetFileNameWithoutExtension drops only
        // the last one. Logs.TAR.GZ gives Logs, while data.zip matches none of them and gives
        // data.
        var name = Path.GetFileName(archive);
        foreach (var ext in new[] { ".tar.zst", ".tar.br", ".tar.gz", ".tar.xz", ".tar.bz2" })
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                return name[..^ext.Length];
        return Path.GetFileNameWithoutExtension(name);
    }

    /// <summary>Öffnet eine vorhandene Datei als Archiv. Ist sie keines, wird sie stattdessen gepackt.</summary>
    public async Task<bool> OpenArchiveAsync(string path, string? password = null)
    {
        // A missing file is reported and not treated as a new archive to create.
        if (!File.Exists(path))
        {
            MessageDialog.Show(this, "Archiv öffnen", "„" + path + "“ wurde nicht gefunden.", icon: DialogIcon.Warning);
            return false;
        }

        // Detection decides the format. A file it cannot recognise goes to the pack dialog
        // instead, and false tells the caller that no archive was opened.
        var kind = ArchiveFormats.Detect(path);
        if (kind == ArchiveKind.Unknown)
        {
            await NewArchiveAsync([path]);
            return false;
        }

        try
        {
            // Listing runs on a worker thread under the progress overlay. null means the user
            // cancelled, and the current archive stays as it was.
            var entries = await RunBusy("Archiv wird gelesen", ct => Task.Run(() => ArchiveReader.List(path, password, ct), ct));
            if (entries is null) return false;

            // State is replaced only after the list was read, so a failed or cancelled open leaves
            // the previous archive on screen.
            _archive = path;
            _kind = kind;
            _password = password;
            _entries = entries;
            // Each opened archive starts at its root; ShowFolder below still applies whatever text
            // is in the filter box.
            _folder = "";
            _settings.AddRecent(path);
            RefreshRecent();

            WelcomePanel.Visibility = Visibility.Collapsed;
            ArchivePanel.Visibility = Visibility.Visible;
            TitleText.Text = Path.GetFileName(path);
            Title = Path.GetFileName(path) + " – NeoZip";
            FormatText.Text = ArchiveFormats.DisplayName(kind).ToUpperInvariant();
            FormatBadge.Visibility = Visibility.Visible;

            ShowFolder("");
            UpdateButtons();
            return true;
        }
        catch (ArchivePasswordException ex)
        {
            // On the first attempt password is null, so the dialog opens without an error text; on
            // a retry it shows the exception message. Each answer recurses until the archive opens
            // or the dialog returns null.
            var pw = PasswordDialog.Ask(this, Path.GetFileName(path), password is null ? null : ex.Message);
            return pw is not null && await OpenArchiveAsync(path, pw);
        }
        catch (Exception ex) when (ex is ArchiveFormatException or IOException or UnauthorizedAccessException)
        {
            // Only format, IO and access errors are shown here; other exception types pass on to
            // the caller.
            MessageDialog.Show(this, "Archiv öffnen", ex.Message, icon: DialogIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Resets the view to the welcome page and clears the entry list; the next successful open sets
    /// the archive state again.
    /// </summary>
    private void CloseArchive()
    {
        _archive = null;
        _entries = [];
        _items.Clear();
        WelcomePanel.Visibility = Visibility.Visible;
        ArchivePanel.Visibility = Visibility.Collapsed;
        FormatBadge.Visibility = Visibility.Collapsed;
        TitleText.Text = "";
        Title = "NeoZip";
        StatusText.Text = "Bereit";
        UpdateButtons();
    }

    // ==================== Ordner, Liste ====================

    /// <summary>Zeigt einen Ordner (oder das Archiv selbst). Die Spalten der Liste passen sich an.</summary>
    private void ShowFolder(string folder)
    {
        // The folder is stored first because sorting and filtering call back in with _folder and
        // must redraw the same folder.
        _folder = folder;
        // The filter matches names only, case-insensitive in the current culture, and applies to
        // the shown folder, not to its subfolders.
        var filter = Filter.Text.Trim();

        var shown = _entries
            .Where(e => e.Parent == folder)
            .Where(e => filter.Length == 0 || e.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        // Gesamtgröße einer Teilstruktur: zählt man die Ordner mit, lässt sich nach Größe
        // statt nur nach Name sortieren – die wichtigste Frage bei einem Archiv ist ohnehin oft:
        // wo liegt das Gewicht. Einmal je Ordner zusammenzählen, nicht je Zeile bei jedem Neuzeichnen.
        var sizes = new Dictionary<string, (long Size, long Packed)>();
        // Each file adds its size to its own folder and to every ancestor up to the root key "". A
        // 100-byte a/b/c.txt adds 100 to a/b, then a, then "". Negative sizes count as 0, and
        // unknown packed sizes count as 0.
        foreach (var e in _entries.Where(e => !e.IsDirectory))
        {
            var p = e.Parent;
            while (true)
            {
                sizes.TryGetValue(p, out var sum);
                sizes[p] = (sum.Size + Math.Max(0, e.Size), sum.Packed + (e.PackedSize ?? 0));
                if (p.Length == 0) break;
                // Cuts off the last segment: a/b becomes a, and a becomes "", which ends the loop
                // after one more pass.
                p = p.Contains('/') ? p[..p.LastIndexOf('/')] : "";
            }
        }

        // Only folders get a total. A folder with no files below it has no key and gets null.
        var source = shown.Select(e => new EntryItem(e, e.IsDirectory && sizes.TryGetValue(e.Path, out var s) ? s : null));

        // _sort picks the key and Order applies the direction. Keys not listed sort by name with a
        // culture-aware, case-insensitive comparer. Missing dates sort as DateTime.MinValue and
        // missing CRCs as 0.
        IEnumerable<EntryItem> ordered = _sort switch
        {
            "Size"   => Order(source, i => i.SortSize),
            "Packed" => Order(source, i => i.SortPacked),
            "Ratio"  => Order(source, i => i.Ratio),
            "Date"   => Order(source, i => i.Entry.Modified ?? DateTime.MinValue),
            "Crc"    => Order(source, i => i.Entry.Crc ?? 0u),
            _        => Order(source, i => i.Name, StringComparer.CurrentCultureIgnoreCase),
        };

        _items.Clear();
        // The Up row is added first and only below the root, so it stays on top whatever the sort.
        if (folder.Length > 0) _items.Add(EntryItem.Up);
        // OrderByDescending is a stable sort. It moves folders ahead of files while keeping the
        // column order chosen above within each group.
        foreach (var item in ordered.OrderByDescending(i => i.Entry.IsDirectory))   // Ordner stehen vorn
            _items.Add(item);

        BuildBreadcrumb();
        UpdateStatus();
    }

    /// <summary>
    /// A null comparer lets LINQ use the default comparer for T.
    /// </summary>
    private IEnumerable<EntryItem> Order<T>(IEnumerable<EntryItem> items, Func<EntryItem, T> key, IComparer<T>? comparer = null)
        => _sortDesc ? items.OrderByDescending(key, comparer) : items.OrderBy(key, comparer);

    private void BuildBreadcrumb()
    {
        Breadcrumb.Children.Clear();

        // The first crumb is the archive's file name and leads to the root; it is drawn as current
        // only while the root is shown.
        Crumb(Path.GetFileName(_archive ?? ""), "", last: _folder.Length == 0);

        // For a/b/c the following crumbs lead to a, a/b and a/b/c, and the last one is marked as
        // current.
        var parts = _folder.Length == 0 ? [] : _folder.Split('/');
        for (var i = 0; i < parts.Length; i++)
            Crumb(parts[i], string.Join('/', parts.Take(i + 1)), last: i == parts.Length - 1);
    }

    private void Crumb(string text, string path, bool last)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text },
            Tag = path,
            Padding = new Thickness(6, 2, 6, 2),
            MinWidth = 0, MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
        };
        // The current crumb uses the accent colour and the others the dimmed one. Both are
        // resource references, so a theme switch repaints them.
        button.SetResourceReference(Button.ForegroundProperty, last ? "Accent" : "TextDim");
        // The target path travels in Tag, so clicking a crumb jumps straight to that folder.
        button.Click += (_, _) => ShowFolder((string)button.Tag);
        Breadcrumb.Children.Add(button);

        // A separator follows every crumb but the last.
        if (!last)
        {
            var sep = new TextBlock { Text = "\uE76C", FontSize = 9, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 2, 0) };
            sep.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            sep.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            Breadcrumb.Children.Add(sep);
        }
    }

    private void UpdateStatus()
    {
        // Counts and sizes cover the whole archive, not just the shown folder; only the selection
        // count below refers to the list.
        var files = _entries.Where(e => !e.IsDirectory).ToList();
        var size = files.Sum(e => Math.Max(0, e.Size));
        var packed = files.Sum(e => e.PackedSize ?? 0);

        var text = $"{files.Count:N0} Dateien · {_entries.Count(e => e.IsDirectory):N0} Ordner · {Fmt.Size(size)}";
        // The saving is shown only when both sums are known: 1000 bytes packed to 250 reads as 75
        // % kleiner. Without packed sizes, the size of the archive file on disk is shown instead.
        if (packed > 0 && size > 0)
            text += $" → {Fmt.Size(packed)} gepackt ({100d - packed * 100d / size:0} % kleiner)";
        else if (_archive is not null)
            text += " · Archiv " + Fmt.Size(new FileInfo(_archive).Length);
        if (files.Any(e => e.Encrypted)) text += " · verschlüsselt";

        // The Up row can be selected but is not an entry, so it is left out of the count.
        var selected = List.SelectedItems.Cast<EntryItem>().Where(i => !i.IsUp).ToList();
        if (selected.Count > 0) text += $"  |  {selected.Count} ausgewählt";

        StatusText.Text = text;
    }

    private void UpdateButtons()
    {
        var archive = _archive is not null;
        // Add and delete are offered only for formats that hold several entries and are not plain
        // tar. Extract and test work for any open archive.
        var editable = archive && !ArchiveFormats.IsSingleFile(_kind) && _kind != ArchiveKind.Tar;

        ExtractButton.IsEnabled = archive;
        ExtractAllButton.IsEnabled = archive;
        TestButton.IsEnabled = archive;
        AddButton.IsEnabled = editable;
        DeleteButton.IsEnabled = editable;
    }

    // ==================== Startseite ====================

    private void BuildFormatCards()
    {
        FormatCards.Children.Clear();
        // The welcome page shows one card per format listed here, in this order, with its
        // extension and hint text from ArchiveFormats.
        var kinds = new[] { ArchiveKind.Zip, ArchiveKind.SevenZip, ArchiveKind.TarZst,
                            ArchiveKind.TarGz, ArchiveKind.GZip, ArchiveKind.Brotli };
        foreach (var kind in kinds)
        {
            var stack = new StackPanel();
            var ext = new TextBlock { Text = ArchiveFormats.Extension(kind), FontFamily = (FontFamily)FindResource("MonoFont"),
                FontSize = 15, FontWeight = FontWeights.SemiBold };
            ext.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            stack.Children.Add(ext);

            var hint = new TextBlock { Text = ArchiveFormats.Hint(kind), TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5, LineHeight = 16, Margin = new Thickness(0, 4, 0, 0) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            stack.Children.Add(hint);

            var border = new Border { Child = stack };
            border.SetResourceReference(StyleProperty, "FormatCard");
            border.Style = (Style)Resources["FormatCard"];
            FormatCards.Children.Add(border);
        }
    }

    private void RefreshRecent()
    {
        // Only recent archives that still exist are shown, at most eight. Each row is an anonymous
        // object whose Path, Name, Dir and Icon properties the list can bind to.
        var recent = _settings.RecentArchives.Where(File.Exists).Take(8)
            .Select(p => new { Path = p, Name = Path.GetFileName(p), Dir = Path.GetDirectoryName(p), Icon = "\uF012" })
            .ToList();
        RecentList.ItemsSource = recent;
        // The empty hint appears only when no listed archive remains.
        NoRecent.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnNew(object? sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Title = "Dateien zum Packen auswählen", Multiselect = true };
        // A cancelled or closed file dialog does nothing.
        if (d.ShowDialog(this) ?? false)
            await NewArchiveAsync(d.FileNames);
    }

    /// <summary>
    /// Öffnet den Dialog zum Packen und packt mit den gewählten Einstellungen; auf Wunsch
    /// wird das neue Archiv danach geöffnet.
    /// </summary>
    private async Task NewArchiveAsync(IReadOnlyList<string> sources, ArchiveKind? kind = null)
    {
        // Without a given kind the last used format is preselected, along with the last level.
        var dlg = new CreateDialog(sources, kind ?? _settings.LastKind, _settings.LastLevel) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // Choices are saved as soon as the dialog is confirmed and before packing, so they are
        // remembered even if packing fails or is cancelled.
        _settings.LastKind = dlg.Kind;
        _settings.LastLevel = dlg.Level;
        _settings.Save();

        // The new archive is opened only when packing finished without errors and the user asked
        // for it.
        if (await PackAsync(dlg.Sources, dlg.Target, new PackOptions { Kind = dlg.Kind, Level = dlg.Level })
            && dlg.OpenAfterwards)
            await OpenArchiveAsync(dlg.Target);
    }

    private async Task<bool> PackAsync(IReadOnlyList<string> sources, string target, PackOptions options)
    {
        try
        {
            // The writer gets BusyProgress and this run's token; null means the user cancelled.
            var result = await RunBusy("Packe " + Path.GetFileName(target),
                ct => Task.Run(() => ArchiveWriter.Create(sources, target, options, BusyProgress, ct), ct));
            if (result is null) return false;

            // Reads the finished file's length for the message, as in 120 Dateien, 40 MB → 12 MB.
            var packed = new FileInfo(target).Length;
            Flash($"{Path.GetFileName(target)} erstellt – {result.Files:N0} Dateien, {Fmt.Size(result.Bytes)} → {Fmt.Size(packed)}");
            // The result is true unless errors were reported; skipped files alone still count as
            // success.
            return ShowProblems("Packen", result);
        }
        catch (Exception ex) when (ex is ArchiveFormatException or IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(this, "Packen", ex.Message, icon: DialogIcon.Error);
            return false;
        }
    }

    // ==================== Entpacken ====================

    private async void OnExtractAll(object? sender, RoutedEventArgs e) => await ExtractInteractive(null);

    private async void OnExtractSelected(object? sender, RoutedEventArgs e)
    {
        var selection = Selected();
        // With nothing selected, the whole archive is extracted.
        await ExtractInteractive(selection.Count == 0 ? null : selection);
    }

    private async void OnExtractSelectedHere(object? sender, RoutedEventArgs e)
    {
        if (_archive is null) return;
        var selection = Selected();
        // Extracts next to the archive without asking, using the saved overwrite and open-folder
        // settings.
        await ExtractAsync(_archive, Path.GetDirectoryName(_archive)!, Options(selection.Count == 0 ? null : selection), _settings.OpenFolderAfterExtract);
    }

    private async Task ExtractInteractive(List<ArchiveEntry>? selection)
    {
        if (_archive is null) return;

        // The dialog gets the selection count, or null for the whole archive, together with the
        // archive's base name and the saved defaults.
        var dlg = new ExtractDialog(_archive, ArchiveBaseName(_archive), selection?.Count, _settings.Overwrite, _settings.OpenFolderAfterExtract) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // The dialog's choices become the new defaults.
        _settings.Overwrite = dlg.Overwrite;
        _settings.OpenFolderAfterExtract = dlg.OpenFolder;
        _settings.Save();

        var options = Options(selection);
        // Password, filter and base path come from Options, but the overwrite mode is the one just
        // chosen, and KeepTimes stays at its default.
        await ExtractAsync(_archive, dlg.Target,
            new ExtractOptions { Password = options.Password, Include = options.Include, BasePath = options.BasePath,
                                 Overwrite = dlg.Overwrite },
            dlg.OpenFolder);
    }

    private ExtractOptions Options(List<ArchiveEntry>? selection)
    {
        // Without a selection there is no Include filter and no base path, so everything in the
        // archive is extracted.
        if (selection is null) return new ExtractOptions { Password = _password, Overwrite = _settings.Overwrite };

        // Include keeps an entry if it is a picked path or lies below one. Picking docs keeps docs
        // and docs/a.txt but not docs2/x, because the prefix test needs docs followed by a slash.
        var picked = selection.Select(e => e.Path).ToList();
        return new ExtractOptions
        {
            Password = _password,
            Overwrite = _settings.Overwrite,
            BasePath = _folder,
            Include = p => picked.Any(s => p == s || p.StartsWith(s + "/", StringComparison.Ordinal)),
        };
    }

    /// <summary>
    /// Entpackt. Ein fehlendes oder falsches Passwort fragt nach und versucht es erneut.
    /// </summary>
    private async Task<bool> ExtractAsync(string archive, string dest, ExtractOptions options, bool openFolder)
    {
        try
        {
            // Any exception thrown in the worker passes through RunBusy, which hides the overlay
            // first, and then lands in the catches below.
            var result = await RunBusy("Entpacke " + Path.GetFileName(archive),
                ct => Task.Run(() => ArchiveReader.Extract(archive, dest, options, BusyProgress, ct), ct));
            if (result is null) return false;

            Flash($"{result.Files:N0} Dateien entpackt nach {dest}");
            // The folder is opened after any run that was not cancelled, even if some files
            // failed.
            if (openFolder) Shell.OpenFolder(dest);
            return ShowProblems("Entpacken", result);
        }
        catch (ArchivePasswordException ex)
        {
            // As when opening: the first prompt shows no error text, and the exception message
            // appears once a password was already given.
            var pw = PasswordDialog.Ask(this, Path.GetFileName(archive), options.Password is null ? null : ex.Message);
            if (pw is null) return false;
            if (archive == _archive) _password = pw;      // auch das künftige Anzeigen braucht es
            // The retry copies every option, KeepTimes included, and swaps in the new password. It
            // recurses until extraction succeeds or the prompt is cancelled.
            return await ExtractAsync(archive, dest,
                new ExtractOptions { Password = pw, Include = options.Include, BasePath = options.BasePath,
                                     Overwrite = options.Overwrite, KeepTimes = options.KeepTimes },
                openFolder);
        }
        catch (Exception ex) when (ex is ArchiveFormatException or IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(this, "Entpacken", ex.Message, icon: DialogIcon.Error);
            return false;
        }
    }

    // ==================== Prüfen ====================

    private async void OnTest(object? sender, RoutedEventArgs e)
    {
        if (_archive is null) return;
        try
        {
            // The path is copied to a local so the worker lambda does not read the field while the
            // UI may change it.
            var archive = _archive;
            var result = await RunBusy("Archiv wird geprüft",
                ct => Task.Run(() => ArchiveReader.Test(archive, _password, BusyProgress, ct), ct));
            if (result is null) return;

            // Ok gives a plain confirmation; otherwise ShowProblems lists the errors and the
            // skipped entries.
            if (result.Ok)
                MessageDialog.Show(this, "Prüfen",
                    $"Alles in Ordnung: {result.Files:N0} Dateien, {Fmt.Size(result.Bytes)} gelesen, alle Prüfsummen stimmen.",
                    icon: DialogIcon.Info);
            else
                ShowProblems("Prüfen", result);
        }
        catch (Exception ex) when (ex is ArchiveFormatException or ArchivePasswordException or IOException)
        {
            // A password error ends the test with a message here; there is no second prompt.
            MessageDialog.Show(this, "Prüfen", ex.Message, icon: DialogIcon.Error);
        }
    }

    /// <summary>Meldet das Ergebnis; bei Fehlern nennt sie die ersten und gibt an, wie viele es waren.</summary>
    private bool ShowProblems(string title, ArchiveResult result)
    {
        // With nothing to report the call counts as success and shows no dialog.
        if (result.Errors.Count == 0 && result.Skipped.Count == 0) return true;

        // Errors come first, marked with a cross, then skipped items with a dash, at most 30 lines
        // in all. With 25 errors and 10 skipped, 30 lines are shown and more is 5.
        var lines = result.Errors.Select(x => "✗ " + x)
            .Concat(result.Skipped.Select(x => "– " + x)).Take(30).ToList();
        var more = result.Errors.Count + result.Skipped.Count - lines.Count;

        MessageDialog.Show(this, title,
            (result.Errors.Count > 0 ? $"{result.Errors.Count} Fehler" : "Fertig")
            + (result.Skipped.Count > 0 ? $", {result.Skipped.Count} übersprungen" : "")
            + ":\n\n" + string.Join("\n", lines)
            + (more > 0 ? $"\n… und {more} weitere" : ""),
            icon: result.Errors.Count > 0 ? DialogIcon.Warning : DialogIcon.Info);
        // Skipped items alone still give true.
        return result.Errors.Count == 0;
    }

    // ==================== Erweitern und Löschen ====================

    /// <summary>Nimmt weitere Dateien in das geöffnete Archiv auf, im angezeigten Ordner.</summary>
    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        if (_archive is null) return;
        var d = new OpenFileDialog { Title = "Dateien zu " + Path.GetFileName(_archive) + " hinzufügen", Multiselect = true };
        // A cancelled dialog adds nothing.
        if (d.ShowDialog(this) == true) await AddToArchive(d.FileNames);
    }

    private async Task AddToArchive(IReadOnlyList<string> files)
    {
        if (_archive is null) return;
        // Archive and folder are captured before the await, so the update targets the folder shown
        // at the start even if the user navigates meanwhile.
        var archive = _archive;
        var folder = _folder;

        try
        {
            // Update receives the files to add, the target folder inside the archive, an empty
            // list of paths to remove, the password and the last level.
            var result = await RunBusy("Archiv wird aktualisiert",
                ct => Task.Run(() => ArchiveWriter.Update(archive, files, folder,
                    [], _password, _settings.LastLevel, BusyProgress, ct), ct));
            if (result is null) return;

            // The entry list is read again before the message, so the new files are already
            // visible when it appears.
            await ReloadAsync();
            Flash($"{result.Files:N0} Dateien hinzugefügt");
            ShowProblems("Hinzufügen", result);
        }
        catch (Exception ex) when (ex is ArchiveFormatException or ArchivePasswordException or IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(this, "Hinzufügen", ex.Message, icon: DialogIcon.Error);
        }
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        // The button state is checked as well because the Delete key calls this handler directly,
        // and deleting must stay off wherever the button is disabled.
        if (_archive is null || !DeleteButton.IsEnabled) return;
        var selection = Selected();
        if (selection.Count == 0) return;

        // A single entry is named in quotes and several are counted; the same text is reused in
        // the final message.
        var what = selection.Count == 1 ? "„" + selection[0].Name + "“" : $"{selection.Count} Einträge";
        if (MessageDialog.Show(this, "Löschen", what + " aus dem Archiv entfernen?", MessageBoxButton.YesNo, DialogIcon.Question)
            != MessageBoxResult.Yes) return;

        var archive = _archive;
        var paths = selection.Select(s => s.Path).ToList();
        try
        {
            // This is the same Update call as for adding, but with no files to add and the
            // selected paths to remove.
            if (await RunBusy("Archiv wird aktualisiert",
                ct => Task.Run(() => ArchiveWriter.Update(archive, [], "", paths,
                    _password, _settings.LastLevel, BusyProgress, ct), ct)) is null) return;

            await ReloadAsync();
            Flash(what + " entfernt");
        }
        catch (Exception ex) when (ex is ArchiveFormatException or ArchivePasswordException or IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(this, "Löschen", ex.Message, icon: DialogIcon.Error);
        }
    }

    /// <summary>Liest das Archiv neu nach einer Änderung. Den Ordner, in dem man war, behält man.</summary>
    private async Task ReloadAsync()
    {
        // Reads the whole list again, without the progress overlay and without a cancellation
        // token.
        if (_archive is null) return;
        var folder = _folder;
        var path = _archive;
        _entries = await Task.Run(() => ArchiveReader.List(path, _password, default));
        // Stays in the folder if an entry with that path still exists; otherwise, for example
        // after the folder itself was deleted, it goes back to the root.
        ShowFolder(_entries.Any(e => e.Path == folder) ? folder : "");
    }

    // ==================== Sortieren, Filtern, Ziehen ====================

    private List<ArchiveEntry> Selected()
        => List.SelectedItems.Cast<EntryItem>().Where(i => !i.IsUp).Select(i => i.Entry).ToList();

    /// <summary>
    /// The clicked element's DataContext identifies the row; a double-click outside a row does
    /// nothing.
    /// </summary>
    private async void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is EntryItem item)
            await OpenItem(item);
    }

    private async void OnOpenEntry(object? sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is EntryItem item) await OpenItem(item);
    }

    /// <summary>Ordner öffnen navigiert; eine Datei wird entpackt und mit dem Standardprogramm geöffnet.</summary>
    private async Task OpenItem(EntryItem item)
    {
        // The Up row moves to the parent, and a folder row moves into that folder.
        if (item.IsUp) { OnUp(this, new RoutedEventArgs()); return; }
        if (item.Entry.IsDirectory) { ShowFolder(item.Entry.Path); return; }

        // A file is extracted alone into a fresh temp folder. It is opened only if it ended up
        // directly under that folder with its own name.
        var temp = await ExtractToTemp([item.Entry]);
        var file = temp is null ? null : Path.Combine(temp, item.Entry.Name);
        if (file is not null && File.Exists(file)) Shell.Open(file);
    }

    /// <summary>Entpackt Einträge in einen vorübergehenden Ordner; gibt ihn oder <see langword="null"/> zurück.</summary>
    private async Task<string?> ExtractToTemp(List<ArchiveEntry> entries)
    {
        if (_archive is null) return null;
        // Each call uses a new folder inside the NeoZip subfolder of the temp path, named with 8
        // hex characters of a new Guid. OnDrop uses the same prefix to recognise these files.
        var temp = Path.Combine(Path.GetTempPath(), "NeoZip", Guid.NewGuid().ToString("N")[..8]);
        var picked = entries.Select(e => e.Path).ToList();
        // The saved overwrite setting is not used here; entries are matched the same way as in
        // Options, relative to the shown folder.
        var options = new ExtractOptions
        {
            Password = _password,
            BasePath = _folder,
            Overwrite = OverwriteMode.Overwrite,
            Include = p => picked.Any(s => p == s || p.StartsWith(s + "/", StringComparison.Ordinal)),
        };
        // A failed or cancelled extraction gives null, so the callers open or drag nothing.
        return await ExtractAsync(_archive, temp, options, openFolder: false) ? temp : null;
    }

    private void OnUp(object? sender, RoutedEventArgs e)
    {
        if (_folder.Length == 0) return;
        // Drops the last segment: a/b goes to a, and a goes to the root.
        ShowFolder(_folder.Contains('/') ? _folder[.._folder.LastIndexOf('/')] : "");
    }

    private async void OnListKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Enter opens the selected row, and the key is marked handled only when a row was
                // selected.
                if (List.SelectedItem is EntryItem item) { await OpenItem(item); e.Handled = true; }
                break;
            case Key.Back:
                // Backspace goes up one level and Delete asks to remove the selection; both mark
                // the key handled.
                OnUp(this, e); e.Handled = true;
                break;
            case Key.Delete:
                OnDelete(this, e); e.Handled = true;
                break;
        }
    }

    private void OnSort(object sender, RoutedEventArgs e)
    {
        // Der Tag des Spaltenkopfs trägt den Spaltennamen.
        if (sender is not GridViewColumnHeader { Tag: string key }) return;
        // Clicking the current column flips the direction, while another column starts ascending.
        // From Name ascending, a click on Name gives descending, another gives ascending, and Size
        // then gives ascending.
        _sortDesc = _sort == key && !_sortDesc;
        _sort = key;
        ShowFolder(_folder);
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        // Filtering redraws the current folder. With no archive open the text is kept, but nothing
        // is listed.
        if (_archive is not null) ShowFolder(_folder);
    }

    /// <summary>
    /// The press position is the starting point for the drag threshold in OnListMouseMove.
    /// </summary>
    private void OnListMouseDown(object sender, MouseButtonEventArgs e) => _dragStart = e.GetPosition(this);

    private async void OnListMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _archive is null) return;
        var delta = e.GetPosition(this) - _dragStart;
        // A drag starts only after the pointer has moved three times the system drag distance on
        // at least one axis.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance * 3
         && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance * 3) return;

        // Was unter dem Zeiger liegt, entscheidet, was gezogen wird.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not EntryItem) return;
        // The drag takes the whole selection, not only the row under the pointer.
        var selection = Selected();
        if (selection.Count == 0) return;

        // NaN marks an outgoing drag, which OnDragOver uses to refuse the same files when they
        // pass over this window.
        _dragStart = new Point(double.NaN, double.NaN);

        // Nach außen wird entpackt: der Explorer möchte echte Dateien am Schluss.
        var temp = await ExtractToTemp(selection);
        if (temp is null) return;
        // Only the selected names themselves are passed. A selected folder is passed as a
        // directory, with its contents inside it.
        var files = selection.Select(s => Path.Combine(temp, s.Name))
                             .Where(p => File.Exists(p) || Directory.Exists(p)).ToArray();
        if (files.Length > 0)
            DragDrop.DoDragDrop(List, new DataObject(DataFormats.FileDrop, files), DragDropEffects.Copy);
    }

    // ==================== Öffnen über Schaltflächen und Ziehen von außen ====================

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Von der Liste heraus gezogen gehört das nicht uns.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)
            || (e.Source == List && Selected().Count > 0 && double.IsNaN(_dragStart.X)))
        {
            // The refusal is marked handled so the effect stays None.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // Files from outside are accepted as a copy. The overlay appears only when they can be
        // added to the open archive, naming the shown folder or, at the root, the archive.
        e.Effects = DragDropEffects.Copy;
        if (_archive is not null && AddButton.IsEnabled)
        {
            DropText.Text = "In „" + (_folder.Length == 0 ? Path.GetFileName(_archive) : _folder) + "“ aufnehmen";
            DropOverlay.Visibility = Visibility.Visible;
        }
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // The overlay is hidden first, whatever happens next.
        DropOverlay.Visibility = Visibility.Collapsed;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;

        // Ziehen *aus* dem Archiv hinaus endet hier oft wieder am eigenen Fenster; das sind
        // temporäre Dateien und keine, die gemeint sind.
        if (files.All(f => f.StartsWith(Path.Combine(Path.GetTempPath(), "NeoZip"), StringComparison.OrdinalIgnoreCase)))
            return;

        // Erst den Drop-Vorgang abschließen lassen, dann arbeiten; sonst wartet die
        // Quelle des Ziehens, bis alles fertig ist.
        await Dispatcher.Yield();

        // Dropped files go into the open archive if it can be edited. Otherwise a single
        // recognised archive is opened, and anything else goes to the pack dialog.
        if (_archive is not null && AddButton.IsEnabled)
            await AddToArchive(files);
        else if (files.Length == 1 && File.Exists(files[0]) && ArchiveFormats.Detect(files[0]) != ArchiveKind.Unknown)
            await OpenArchiveAsync(files[0]);
        else
            await NewArchiveAsync(files);
    }

    private async void OnOpen(object? sender, RoutedEventArgs e)
    {
        // The filter lists the archive extensions; Alle Dateien allows any file, which
        // OpenArchiveAsync then passes to detection.
        var d = new OpenFileDialog { Title = "Archiv öffnen",
            Filter = "Archive|*.zip;*.7z;*.rar;*.tar;*.tgz;*.gz;*.zst;*.tzst;*.br;*.xz;*.txz;*.bz2;*.jar;*.apk|Alle Dateien|*.*" };
        if (d.ShowDialog(this) == true) await OpenArchiveAsync(d.FileName);
    }

    private async void OnRecent(object sender, RoutedEventArgs e)
    {
        // Each recent row carries its archive path in Tag.
        if ((sender as FrameworkElement)?.Tag is string path) await OpenArchiveAsync(path);
    }

    // ==================== Explorer-Integration ====================

    private void OnShellIntegration(object? sender, RoutedEventArgs e)
    {
        // Sets the toggle to the opposite of the current registration and reuses the toggle
        // handler, so this button flips the state.
        ShellToggle.IsChecked = !ShellIntegration.IsRegistered;
        OnShellToggle(sender, e);
    }

    private void OnShellToggle(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from registering or unregistering is shown as a message instead of
            // being thrown.
            if (ShellToggle.IsChecked == true) ShellIntegration.Register();
            else ShellIntegration.Unregister();
            Flash(ShellIntegration.IsRegistered ? "Explorer-Kontextmenü eingerichtet" : "Explorer-Kontextmenü entfernt");
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, "Explorer-Kontextmenü", ex.Message, icon: DialogIcon.Error);
        }
        // This runs after success and failure alike, so the toggle and text show the actual
        // registration, not the click.
        RefreshShellState();
    }

    private void RefreshShellState()
    {
        var on = ShellIntegration.IsRegistered;
        ShellToggle.IsChecked = on;

        // Registered entries that point to another location of the program get their own hint.
        var foreign = on && !ShellIntegration.PointsToThisExe;
        ShellInfo.Text = !on ? "Fügt „Mit NeoZip packen“, „Hier entpacken“ usw. zum Rechtsklick-Menü hinzu – nur für dein Benutzerkonto, ohne Adminrechte."
            : foreign ? "Eingerichtet, zeigt aber auf einen anderen Ort von NeoZip. Aus- und wieder einschalten, um diesen Ort zu verwenden."
            : "Eingerichtet für diesen Ort von NeoZip. Unter Windows 11 unter „Weitere Optionen anzeigen“.";

        // The label gains a check mark while the menu is registered.
        ShellButton.Label = on ? "Explorer-Menü ✓" : "Explorer-Menü";
    }

    private void OnToggleTheme(object? sender, RoutedEventArgs e)
    {
        // Switches between the two theme names based on the theme now active, saves the choice and
        // applies it at once.
        _settings.Theme = App.IsDark ? "Neon" : "Dark";
        _settings.Save();
        App.LoadTheme(_settings.Theme);
    }

    private void OnAbout(object? sender, RoutedEventArgs e) => AboutDialog.Show(this);

    // ==================== Abbrechbarer Vorgang ====================

    private IProgress<ArchiveProgress>? _busyProgress;

    /// <summary>
    /// This is read inside the worker lambdas. RunBusy assigns the field before it starts the work,
    /// so each run reports to its own Progress instance.
    /// </summary>
    private IProgress<ArchiveProgress>? BusyProgress => _busyProgress;

    /// <summary>
    /// Start time of the current run, the base for speed and remaining time.
    /// </summary>
    private DateTime _busyStart;

    /// <summary>
    /// Zeigt das Fortschrittsfenster, während <paramref name="work"/> läuft, und blendet es
    /// danach aus; ein Abbruch gibt <see langword="null"/> zurück und meldet keinen Fehler.
    /// </summary>
    private async Task<T?> RunBusy<T>(string title, Func<CancellationToken, Task<T>> work) where T : class
    {
        // The source goes into the field for OnCancel and into a local for this run's token and
        // disposal.
        var cts = _cts = new CancellationTokenSource();
        _busyStart = DateTime.Now;

        ProgressTitle.Text = title;
        ProgressCurrent.Text = "";
        ProgressSpeed.Text = "";
        ProgressPercent.Text = "";
        ProgressBarControl.Value = 0;
        // The bar stays indeterminate until the first progress report arrives.
        ProgressBarControl.IsIndeterminate = true;
        ProgressOverlay.Visibility = Visibility.Visible;

        // Progress<T> captures the synchronization context of the UI thread it is created on, so
        // this callback runs there and may touch controls.
        _busyProgress = new Progress<ArchiveProgress>(p =>
        {
            ProgressBarControl.IsIndeterminate = false;
            // Fraction is used directly as the bar value and formatted as a percentage, so 0.42
            // shows as 42 %.
            ProgressBarControl.Value = p.Fraction;
            ProgressPercent.Text = $"{p.Fraction:P0}";
            if (p.Current is not null) ProgressCurrent.Text = p.Current;

            var seconds = (DateTime.Now - _busyStart).TotalSeconds;
            // Speed appears only after half a second and once some bytes are done. With 50 MB done
            // after 2 s the rate is 25 MB/s; with 150 MB in total, the 100 MB left take about 4 s.
            // A remaining time of one second or less is left out.
            if (seconds > 0.5 && p.DoneBytes > 0)
            {
                var rate = p.DoneBytes / seconds;
                var eta = rate > 0 ? (p.TotalBytes - p.DoneBytes) / rate : 0;
                ProgressSpeed.Text = $"{Fmt.Size((long)rate)}/s · {Fmt.Size(p.DoneBytes)} von {Fmt.Size(p.TotalBytes)}"
                    + (eta > 1 ? " · noch " + Fmt.Duration(eta) : "");
            }
        });

        try
        {
            // Exceptions other than cancellation propagate to the caller after the finally block
            // hides the overlay.
            return await work(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported only as a warning flash, and null tells the caller to stop
            // without an error dialog.
            Flash("Abgebrochen", warn: true);
            return null;
        }
        finally
        {
            ProgressOverlay.Visibility = Visibility.Collapsed;
            // This run's source is disposed; the field is cleared only if no later run replaced it,
            // so a late OnCancel finds null and does nothing.
            cts.Dispose();
            if (_cts == cts) _cts = null;
        }
    }

    /// <summary>
    /// Does nothing when no run is active.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => _cts?.Cancel();

    // ==================== Rückmeldung ====================

    /// <summary>Meldet kurz etwas in der Statusleiste.</summary>
    public void StatusFlash(string text, int seconds = 5) => Flash(text, seconds: seconds);

    /// <summary>Meldet etwas in der Statusleiste, ohne ein Fenster aufzuschlagen.</summary>
    private void Flash(string text, bool warn = false, int seconds = 5)
    {
        FlashText.Text = text;
        // Warnings use the warning colour, and everything else uses the accent colour.
        FlashText.SetResourceReference(TextBlock.ForegroundProperty, warn ? "Warning" : "Accent");

        // The text fades in to full opacity within 150 ms, holds until the given second, then
        // fades out over 0.6 s; with the default of 5 it is gone at 5.6 s. Starting a new
        // animation replaces the running one, so each message gets its full time.
        var anim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
        anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds))));
        anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds + 0.6))));
        FlashText.BeginAnimation(OpacityProperty, anim);
    }

    // ==================== Fenster ====================

    private void RestoreWindow()
    {
        // A stored left edge that is NaN, or not above -10000, counts as no saved position, and
        // the window keeps its default startup location.
        if (!double.IsNaN(_settings.WindowLeft) && _settings.WindowLeft > -10000)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _settings.WindowLeft;
            Top = _settings.WindowTop;
        }
        // Stored sizes are clamped to the window's minimum size.
        Width = Math.Max(MinWidth, _settings.WindowWidth);
        Height = Math.Max(MinHeight, _settings.WindowHeight);
        // Maximized is applied after the normal bounds, so restoring later returns to the saved
        // size.
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
    }

    private void SaveWindow()
    {
        // The bounds are saved only while the window is in normal state; maximized or minimized
        // bounds would otherwise overwrite the size to restore to.
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        if (WindowState == WindowState.Normal)
        {
            _settings.WindowLeft = Left;
            _settings.WindowTop = Top;
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
        }
        _settings.Save();
    }

    private void OnMinimize(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximize(object? sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnCloseWindow(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Ein einfacher <see cref="ICommand"/>-Ersatz für Tastenkürzel.</summary>
    private sealed class Relay(Action action) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so the event is never raised and subscriptions are ignored.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }
}
