using System.Windows;
using System.Windows.Controls;

namespace NeoZip.Controls;

/// <summary>Schaltfläche der Werkzeugleiste: Segoe-Symbol und Beschriftung.</summary>
public sealed class ToolbarButton : Button
{
    private readonly TextBlock _glyph = new() { Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _label = new() { VerticalAlignment = VerticalAlignment.Center };

    public ToolbarButton()
    {
        _glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { _glyph, _label } };
        Padding = new Thickness(10, 5, 10, 5);
        Margin = new Thickness(0, 0, 4, 0);
    }

    public string Glyph { get => _glyph.Text; set => _glyph.Text = value; }
    public string Label { get => _label.Text; set => _label.Text = value; }
}
