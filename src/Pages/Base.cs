/*
 * Builds the shared frame that tab pages derive from: a scrollable, width-capped vertical stack
 * whose first row is a header with the uppercased title on the left and optional actions on the
 * right. Subclasses add their content to Body after the base constructor has placed the header.
 * They use the protected helpers for header actions, a refresh button that cannot be re-entered,
 * pill tabs and toasts that go through the main window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SolviLin.Launcher.Services;
using static SolviLin.Launcher.Controls.Ui;

namespace SolviLin.Launcher.Pages;

/// <summary>
/// Kerangka halaman tab. Header berwujud bilah emas kecil + judul display besar,
/// tindakan (refresh, dsb) ditempel di sisi kanan header.
/// </summary>
public abstract class LauncherPage : UserControl
{
    /// <summary>
    /// Cast again on every access, so it always refers to the application's current main window.
    /// </summary>
    protected MainWindow Main => (MainWindow)Application.Current.MainWindow;

    /// <summary>
    /// Root content stack. The header is always its first child, and subclasses append below it.
    /// </summary>
    protected readonly StackPanel Body = new()
    {
        Margin = new Thickness(36, 6, 36, 32),
        MaxWidth = 1100,
    };

    protected readonly ScrollViewer Scroller;
    /// <summary>
    /// With LastChildFill off, the last header action keeps its natural size instead of stretching
    /// across the gap between title and actions.
    /// </summary>
    protected readonly DockPanel Header = new() { Margin = new Thickness(0, 0, 0, 18), LastChildFill = false };
    private readonly TextBlock _title;

    protected LauncherPage(string title)
    {
        _title = new TextBlock { Text = title.ToUpperInvariant(), Style = Res<Style>("H1"), Margin = new Thickness(14, 2, 30, 2) };
        Grid titleBlock = new() { HorizontalAlignment = HorizontalAlignment.Left };
        // The Border shares the Grid cell with the title and is added first, so it is drawn
        // beneath the text and sized to the title's box.
        titleBlock.Children.Add(new Border { Background = Brush("IconBg"), OpacityMask = Brush("BrushBarMask") });
        titleBlock.Children.Add(_title);
        DockPanel.SetDock(titleBlock, Dock.Left);
        Header.Children.Add(titleBlock);
        Body.Children.Add(Header);
        Scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Body, Focusable = false };
        Content = Scroller;
    }

    /// <summary>
    /// Null becomes an empty string, and the text is uppercased the same way the constructor does
    /// it.
    /// </summary>
    protected string Title { set => _title.Text = (value ?? "").ToUpperInvariant(); }

    /// <summary>
    /// Actions are docked right in call order, so the first action added sits at the far right and
    /// each later one lands to the left of the previous.
    /// </summary>
    protected void HeaderAction(FrameworkElement element)
    {
        element.Margin = new Thickness(8, 0, 0, 0);
        element.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(element, Dock.Right);
        Header.Children.Add(element);
    }

    /// <summary>Tombol refresh persegi kecil, dipakai di header halaman.</summary>
    protected Button RefreshButton(Func<Task> action)
    {
        // The button is disabled while the action runs, so repeated clicks cannot start
        // overlapping refreshes. The finally block re-enables it even if the action throws.
        Button b = new() { Style = Res<Style>("IconButton"), Content = "\uE72C", Width = 40, Height = 40, ToolTip = "Muat ulang" };
        b.Click += async (_, _) =>
        {
            b.IsEnabled = false;
            try { await action(); } finally { b.IsEnabled = true; }
        };
        return b;
    }

    /// <summary>
    /// Hooks that subclasses can override; the base versions do nothing.
    /// </summary>
    public virtual void Shown(object? arg) { }
    public virtual void Hidden() { }

    protected void Toast(string text, bool error = false) => Main.Toast(text, error);

    /// <summary>Deretan tab pill; hasil onSelect(index).</summary>
    protected static (StackPanel Panel, List<RadioButton> Items) Pills(string group, IEnumerable<string> labels,
        int selected, Action<int> onSelect)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        List<RadioButton> items = [];
        int i = 0;
        foreach (string label in labels)
        {
            // Each iteration copies the counter into its own variable, so each Checked handler
            // reports its own position rather than the final count.
            int index = i++;
            RadioButton rb = new()
            {
                Content = label,
                GroupName = group,
                Style = Res<Style>("PillTab"),
                IsChecked = index == selected,
            };
            // IsChecked is set before this handler is attached, so the initially selected pill
            // does not call onSelect. For example, with labels A, B, C and selected 1, B starts
            // checked silently and clicking C calls onSelect(2). A selected value outside the
            // range leaves no pill checked.
            rb.Checked += (_, _) => onSelect(index);
            row.Children.Add(rb);
            items.Add(rb);
        }
        return (row, items);
    }
}
