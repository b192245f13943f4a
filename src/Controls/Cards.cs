using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Controls;

/// <summary>
/// Content cards. Artwork runs to the card edge, so the dark card border and
/// the fade into the bottom text are the only chrome.
/// </summary>
public static class Cards
{
    /// <summary>
    /// Full-bleed artwork card: image, one bottom fade, title area. <paramref
    /// name="topLeft"/> is an optional badge; <paramref name="bottom"/> the
    /// text overlay at the bottom. <paramref name="onClick"/> runs on a click
    /// anywhere on the card. The corner radius is capped at 4.
    /// </summary>
    public static Border ArtCard(Action<Image> setArt, UIElement bottom, double height,
        Action onClick, UIElement topLeft = null, double radius = 16)
    {
        // Every caller gets at most 4, so the default 16 also ends up as 4.
        radius = Math.Min(radius, 4);
        var grid = new Grid { Height = height };

        var img = new Image { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        setArt(img);
        grid.Children.Add(img);

        // Dark top to bottom, from alpha 0x26 to 0xEB, so the bottom text stays readable over any
        // artwork.
        grid.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Fill = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0x26, 0x0B, 0x11, 0x16), 0),
                new GradientStop(Color.FromArgb(0xEB, 0x0B, 0x11, 0x16), 1),
            }, 90),
        });

        // A bottom element that is not a FrameworkElement is added with no placement.
        if (bottom is FrameworkElement bf) { bf.VerticalAlignment = VerticalAlignment.Bottom; bf.Margin = new Thickness(16, 0, 16, 14); }
        grid.Children.Add(bottom);

        // The pattern is false for null, so no badge is added.
        if (topLeft is FrameworkElement tl)
        {
            tl.VerticalAlignment = VerticalAlignment.Top; tl.HorizontalAlignment = HorizontalAlignment.Left;
            tl.Margin = new Thickness(14, 12, 0, 0);
            grid.Children.Add(tl);
        }

        var card = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderBrush = Ui.Brush("Line"),
            BorderThickness = new Thickness(1),
            Background = Ui.Brush("Surface"),
            Child = grid,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // The grid sits inside the 1 px border, so the clip is 2 px smaller with the radius
        // reduced by 1. A 300×200 card with radius 4 gets a 298×198 clip with corners of 3.
        card.SizeChanged += (_, e) =>
            grid.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width - 2, e.NewSize.Height - 2),
                radius - 1, radius - 1);
        card.MouseEnter += (_, _) => card.BorderBrush = Ui.Hex("#73FFCF5C");
        card.MouseLeave += (_, _) => card.BorderBrush = Ui.Brush("Line");
        // This fires on button release over the card.
        card.MouseLeftButtonUp += (_, _) => onClick();
        return card;
    }

    public static Border NewsTile(NewsItem n, double height, Action onClick, bool unread = false)
    {
        var top = Ui.Row(Ui.CategoryTag(n.Category));
        if (unread)
            top.Children.Add(new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = Ui.Brush("Red"), Margin = new Thickness(8, 0, 0, 0),
            });

        var title = Ui.Display(n.Title, 16.5, "Cream");
        title.Margin = new Thickness(0, 6, 0, 2);
        // When the date is null or empty, the summary is shown instead.
        var date = Ui.Text(string.IsNullOrEmpty(n.Date) ? n.Summary : n.Date, 12, "TextSoft");

        return ArtCard(img => Art.Apply(img, n.Image, n.Category, n.Id),
            Ui.Column(0, top, title, date), height, onClick);
    }
}
