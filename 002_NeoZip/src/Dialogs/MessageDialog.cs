using System.Windows;
using System.Windows.Controls;

namespace NeoZip.Dialogs;

public enum DialogIcon { Info, Question, Warning, Error }

/// <summary>Eine Meldung mit Symbol; OK oder Ja/Nein.</summary>
public sealed class MessageDialog : FormDialog
{
    private MessageDialog(string title, string text, bool yesNo, DialogIcon icon)
    {
        Title = title;
        var glyph = new TextBlock
        {
            Text = icon switch { DialogIcon.Question => "\uE9CE", DialogIcon.Warning => "\uE7BA", DialogIcon.Error => "\uE783", _ => "\uE946" },
            FontSize = 28, Margin = new Thickness(0, 0, 16, 0),
        };
        glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        glyph.SetResourceReference(TextBlock.ForegroundProperty, icon is DialogIcon.Warning or DialogIcon.Error ? "Warning" : "Accent");

        var row = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left);
        row.Children.Add(glyph);
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 480, VerticalAlignment = VerticalAlignment.Center });

        var root = new StackPanel { MinWidth = 320 };
        root.Children.Add(row);
        root.Children.Add(Buttons(yesNo ? "Ja" : "OK", Accept, yesNo ? "Nein" : null));
        Content = root;
    }

    /// <summary>OK gibt OK; bei Ja/Nein zählt Schließen als Nein.</summary>
    public static MessageBoxResult Show(Window owner, string title, string text,
        MessageBoxButton buttons = MessageBoxButton.OK, DialogIcon icon = DialogIcon.Info)
    {
        var yesNo = buttons == MessageBoxButton.YesNo;
        var yes = new MessageDialog(title, text, yesNo, icon) { Owner = owner }.ShowDialog() == true;
        return !yesNo ? MessageBoxResult.OK : yes ? MessageBoxResult.Yes : MessageBoxResult.No;
    }
}

/// <summary>Programmname und Version.</summary>
public static class AboutDialog
{
    public static void Show(Window owner)
    {
        var name = typeof(AboutDialog).Assembly.GetName();
        MessageDialog.Show(owner, "Über " + name.Name,
            $"{name.Name} {name.Version?.ToString(3)}\n\nArchive öffnen, durchblättern, packen, entpacken und prüfen.");
    }
}
