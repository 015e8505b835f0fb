/*
 * Provides two modal forms: one collects a target folder, an overwrite mode and an open-folder
 * flag for extracting an archive, the other asks for the password of an encrypted archive. Each
 * builds its controls in the constructor and reaches Accept only through its OK handler. The
 * caller reads the extraction choices through properties and gets the password from the static Ask
 * method.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NeoZip.Core.Archives;

namespace NeoZip.Dialogs;

/// <summary>Fragt nach Zielordner und Umgang mit vorhandenen Dateien.</summary>
public sealed class ExtractDialog : FormDialog
{
    private readonly TextBox _target;
    private readonly ComboBox _overwrite;
    private readonly CheckBox _openFolder;

    public string Target => _target.Text.Trim();
    public OverwriteMode Overwrite => (OverwriteMode)_overwrite.SelectedIndex;
    public bool OpenFolder => _openFolder.IsChecked == true;

    public ExtractDialog(string archive, string baseName, int? selected, OverwriteMode overwrite, bool openFolder)
    {
        // A null count means the whole archive; otherwise the number of selected entries is shown.
        Title = selected is null ? "Alles entpacken" : $"{selected} Einträge entpacken";

        var root = new StackPanel { Width = 520 };

        root.Children.Add(Caption("ZIELORDNER"));
        var path = new DockPanel();
        var browse = new Button { Content = "…", Width = 40, MinWidth = 40, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(browse, Dock.Right);
        path.Children.Add(browse);
        // The default target is a subfolder named baseName next to the archive; the null-forgiving
        // operator assumes the archive path has a directory part.
        _target = new TextBox { Text = Path.Combine(Path.GetDirectoryName(archive)!, baseName) };
        path.Children.Add(_target);
        browse.Click += (_, _) =>
        {
            // The folder picker starts in the archive's folder and replaces the text only when
            // confirmed.
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Zielordner wählen", InitialDirectory = Path.GetDirectoryName(archive) };
            if (dlg.ShowDialog(this) == true) _target.Text = dlg.FolderName;
        };
        root.Children.Add(path);

        var presets = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var here = new Button { Content = "Neben das Archiv", Padding = new Thickness(10, 3, 10, 3), MinWidth = 0, MinHeight = 0 };
        // Both preset buttons overwrite whatever was typed in the target box.
        here.Click += (_, _) => _target.Text = Path.GetDirectoryName(archive)!;
        var folder = new Button { Content = "In Ordner „" + baseName + "“", Padding = new Thickness(10, 3, 10, 3), MinWidth = 0, MinHeight = 0, Margin = new Thickness(6, 0, 0, 0) };
        folder.Click += (_, _) => _target.Text = Path.Combine(Path.GetDirectoryName(archive)!, baseName);
        presets.Children.Add(here);
        presets.Children.Add(folder);
        root.Children.Add(presets);

        root.Children.Add(Caption("WENN EINE DATEI SCHON EXISTIERT"));
        // The items are in OverwriteMode order. The mode passed in picks the starting entry by its
        // numeric value. IfNewer, the last mode, is not offered.
        _overwrite = new ComboBox { ItemsSource = new[] { "Umbenennen („Datei (2).txt“)", "Überschreiben", "Überspringen" }, SelectedIndex = (int)overwrite };
        root.Children.Add(_overwrite);

        _openFolder = new CheckBox { Content = "Zielordner danach öffnen", IsChecked = openFolder, Margin = new Thickness(0, 14, 0, 0) };
        root.Children.Add(_openFolder);

        root.Children.Add(ErrorText);
        root.Children.Add(Buttons("Entpacken", () =>
        {
            // Only emptiness is checked; the folder need not exist at this point.
            if (Target.Length == 0) { ShowError("Bitte einen Zielordner angeben."); return; }
            Accept();
        }));

        Content = root;
    }
}

/// <summary>Fragt nach dem Kennwort beim Öffnen eines verschlüsselten Archivs.</summary>
public sealed class PasswordDialog : FormDialog
{
    private readonly PasswordBox _box = new();

    /// <summary>
    /// The constructor is private, so the form is shown only through Ask.
    /// </summary>
    private PasswordDialog(string archive, string? error)
    {
        Title = "Kennwort erforderlich";
        var root = new StackPanel { Width = 380 };
        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        caption.Text = $"„{archive}“ ist verschlüsselt.";
        root.Children.Add(caption);

        root.Children.Add(Caption("KENNWORT"));
        root.Children.Add(_box);

        // An error passed in from a failed attempt is shown as soon as the form opens.
        if (error is not null) ShowError(error);
        root.Children.Add(ErrorText);
        root.Children.Add(Buttons("OK", Accept));

        Content = root;
        // Focusing on Loaded lets the user type the password right away.
        Loaded += (_, _) => _box.Focus();
    }

    /// <summary>Fragt nach dem Kennwort; liefert null bei Abbruch oder leerer Eingabe.</summary>
    public static string? Ask(Window owner, string archive, string? error)
    {
        var dlg = new PasswordDialog(archive, error) { Owner = owner };
        // The password box is read after the form has closed; an empty entry returns null just
        // like cancelling, so the caller cannot tell the two apart.
        return dlg.ShowDialog() == true && dlg._box.Password.Length > 0 ? dlg._box.Password : null;
    }
}
