/*
 * Builds settings-card rows in code: a labelled switch that reports its new state through a
 * callback, and a whole-row link with an icon tile, text and a trailing glyph. Both rely on Ui
 * helpers for theme styles, brushes and text, so each theme key named here must exist or Ui.Res
 * throws.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SolviLin.Launcher.Controls;

/// <summary>Rows of the settings cards: an on/off switch, or a link that runs an action.</summary>
public static class SettingRow
{
    /// <summary>Title and description on the left, a switch on the right; <paramref name="changed"/> gets the new state.</summary>
    public static DockPanel Switch(string title, string description, bool on, Action<bool> changed)
    {
        var toggle = new ToggleButton { Style = Ui.Res<Style>("Switch"), IsChecked = on, Margin = new Thickness(16, 0, 0, 0) };
        // Click fires after the toggle has flipped IsChecked, so the callback gets the new state;
        // setting IsChecked in code does not raise Click.
        toggle.Click += (_, _) => changed(toggle.IsChecked == true);
        // The toggle has no content, so the title gives assistive tools a name to read.
        AutomationProperties.SetName(toggle, title);
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        // The switch is docked right and added first, so the text column added last fills the
        // remaining width and wraps there.
        DockPanel.SetDock(toggle, Dock.Right);
        row.Children.Add(toggle);
        row.Children.Add(Ui.Column(2, Ui.Text(title, 14.5, "Text", true), Ui.Text(description, 12, "TextMuted", wrap: true)));
        return row;
    }

    /// <summary>Icon tile, title and optional subline; <paramref name="note"/> sits by the chevron. The whole row is clickable.</summary>
    public static Border Link(string glyph, string title, string? sub, Action click, string iconBg, string iconFg, string? note = null)
    {
        var tile = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(3), Background = Ui.Brush(iconBg),
            Margin = new Thickness(0, 0, 14, 0), Child = Ui.Icon(glyph, 16, iconFg),
        };
        ((TextBlock)tile.Child).HorizontalAlignment = HorizontalAlignment.Center;
        var end = Ui.Row(Ui.Icon("\uE76C", 12, "TextDim"));
        if (!string.IsNullOrEmpty(note))
        {
            var n = Ui.Text(note, 12, "TextDim");
            n.Margin = new Thickness(12, 0, 10, 0);
            // Inserting at index 0 puts the note to the left of the glyph.
            end.Children.Insert(0, n);
        }
        // Only null drops the subline; an empty string still adds a second, blank line with its
        // spacing.
        var text = sub == null ? Ui.Column(0, Ui.Text(title, 14.5, "Text", true))
            : Ui.Column(2, Ui.Text(title, 14.5, "Text", true), Ui.Text(sub, 12, "TextMuted"));
        text.VerticalAlignment = VerticalAlignment.Center;

        var dock = new DockPanel();
        DockPanel.SetDock(tile, Dock.Left);
        DockPanel.SetDock(end, Dock.Right);
        dock.Children.Add(tile);
        dock.Children.Add(end);
        dock.Children.Add(text);

        // The negative side margin cancels the padding, so content lines up with other rows while
        // the hover colour reaches 6 past them. A Transparent background, unlike a null one, lets
        // clicks on empty gaps hit the row.
        var row = new Border
        {
            Child = dock, Padding = new Thickness(6, 8, 6, 8), Margin = new Thickness(-6, 0, -6, 0),
            CornerRadius = new CornerRadius(3), Background = Brushes.Transparent, Cursor = Cursors.Hand,
        };
        row.MouseEnter += (_, _) => row.Background = Ui.Brush("SurfaceHi");
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, _) => click();
        return row;
    }
}
