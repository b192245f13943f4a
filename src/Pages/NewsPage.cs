/*
 * Builds the news and event page, which switches between a filtered list and a single-item detail
 * view inside the same `_list` panel. The constructor wires a refresh button, category filter
 * pills and a `Feed.Changed` handler, and `Shown` either opens the item whose id was passed in or
 * falls back to the list. `Render` draws the first matching item as a large spotlight card and the
 * rest as rows, marking rows whose ids are missing from the `news_seen` settings set as unread.
 * `OpenDetail` records the id in that set and replaces the list with the full article. The `_open`
 * field tells the two views apart, so feed updates redraw only the list view.
 */
using System.Linq;
using System.Windows.Controls;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Pages
{
    /// <summary>Berita &amp; Event — daftar berita, dengan pintasan ke satu berita.</summary>
    public sealed class NewsPage : LauncherPage
    {
        private readonly StackPanel _list = new StackPanel();
        private readonly StackPanel _filters;
        /// <summary>
        /// Each label is shown on a pill, and the key is compared with `NewsItem.Category`. Pill
        /// index i maps back to `Filters[i]`, so labels and keys must stay paired in the same
        /// order. The key "semua" is special-cased in `Render` to match every item.
        /// </summary>
        private static readonly (string label, string key)[] Filters =
        {
            ("Semua", "semua"), ("Event", "event"), ("Patch", "patch"),
            ("Update", "update"), ("Info", "info"), ("Donasi", "donasi"),
        };
        private string _filter = "semua";
        /// <summary>
        /// Holds the item shown in detail view, or null while the list is displayed. Feed updates
        /// skip re-rendering whenever it is set.
        /// </summary>
        private NewsItem? _open;

        public NewsPage() : base("Berita & Event")
        {
            // The header button passes true to `RefreshNewsAsync`, while `Shown` passes false on
            // every visit.
            HeaderAction(RefreshButton(() => Feed.RefreshNewsAsync(AppState.Settings, true)));
            // Pill 0 ("Semua") starts selected, matching the initial `_filter` value.
            var pills = Pills("newsfilter", Filters.Select(f => f.label), 0, i =>
            {
                _filter = Filters[i].key;
                Render();
            });
            _filters = pills.Panel;
            Body.Children.Add(_filters);
            Body.Children.Add(_list);
            // Redraws only in list mode, so new feed data never replaces an article the user is
            // reading.
            Feed.Changed += () =>
            {
                if (_open == null) Render();
            };
        }

        public override void Shown(object? arg)
        {
            Feed.RefreshNewsAsync(AppState.Settings, false);
            // An id argument opens that article directly. An unknown id, or no argument at all,
            // falls through to the list view.
            if (arg is string id)
            {
                var n = Feed.News.FirstOrDefault(x => x.Id == id);
                if (n != null)
                {
                    OpenDetail(n);
                    return;
                }
            }
            // Clearing `_open` before rendering puts the page back in list mode, so later feed
            // changes redraw it.
            _open = null;
            Render();
        }

        private void Render()
        {
            // Restores the title, header and filters that `OpenDetail` hides or collapses.
            Title = "Berita & Event";
            Header.Visibility = System.Windows.Visibility.Visible;
            _filters.Visibility = System.Windows.Visibility.Visible;
            _list.Children.Clear();
            var seen = AppState.Settings.StringSet("news_seen");
            // With `_filter` "semua" every item passes. Otherwise only items whose `Category`
            // equals the key exactly are kept.
            var items = Feed.News
                .Where(n => _filter == "semua" || n.Category == _filter)
                .ToList();
            if (items.Count == 0)
            {
                _list.Children.Add(Ui.Empty("Belum ada berita di kategori ini."));
                return;
            }

            // The first filtered item always becomes the spotlight card, and `feat` is built
            // without reading the `seen` set, so it shows no unread dot.
            var featured = items[0];
            var spotlightBadge = new Border
            {
                Background = Ui.Hex("#29F2B630"),
                BorderBrush = Ui.Hex("#73FFCF5C"),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(10, 3, 10, 3),
                Child = new TextBlock
                {
                    Text = "SOROTAN",
                    FontSize = 10.5,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = Ui.Brush("GoldLight"),
                },
            };
            var titleBlock = Ui.Display(featured.Title, 26, "Cream");
            titleBlock.TextWrapping = System.Windows.TextWrapping.Wrap;
            titleBlock.MaxHeight = 70;
            titleBlock.Margin = new System.Windows.Thickness(0, 8, 0, 4);
            var summary = Ui.Text(featured.Date + " · " + featured.Summary, 13, "TextSoft", false, true);
            summary.MaxHeight = 40;
            var feat = Cards.ArtCard(img => Art.Apply(img, featured.Image, featured.Category, featured.Id),
                Ui.Column(0,
                    Ui.CategoryTag(featured.Category),
                    titleBlock,
                    summary),
                260, () => OpenDetail(featured), Ui.Capsule(spotlightBadge), 18);
            feat.Margin = new System.Windows.Thickness(0, 0, 0, 14);
            _list.Children.Add(feat);

            // The remaining items become rows, each flagged unread when its id is not in the
            // `seen` set.
            foreach (var n in items.Skip(1))
                _list.Children.Add(Row(n, !seen.Contains(n.Id)));
        }

        /// <summary>
        /// Builds one clickable list row: a 132×76 thumbnail, a meta line with category, date and
        /// an optional red unread dot, the title and summary, and a trailing arrow icon.
        /// </summary>
        private System.Windows.Controls.Border Row(NewsItem n, bool unread)
        {
            var thumb = new Border { Width = 132, Height = 76, CornerRadius = new System.Windows.CornerRadius(3), ClipToBounds = true };
            var img = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.UniformToFill };
            Art.Apply(img, n.Image, n.Category, n.Id);
            thumb.Child = img;
            // The clip rectangle repeats the 132×76 thumbnail size with 12-pixel corner radii.
            thumb.Loaded += (_, _) => { thumb.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 132, 76), 12, 12); };

            var meta = Ui.Row(Ui.CategoryTag(n.Category), Ui.Text("  " + n.Date, 12, "TextDim", false, false));
            if (unread)
                meta.Children.Add(new Border
                {
                    Width = 8, Height = 8, CornerRadius = new System.Windows.CornerRadius(4),
                    Background = Ui.Brush("Red"), Margin = new System.Windows.Thickness(8, 0, 0, 0),
                });
            var title = Ui.Display(n.Title, 16.5, "Cream");
            title.Margin = new System.Windows.Thickness(0, 6, 0, 2);
            var body = Ui.Column(0, meta, title, Ui.Text(n.Summary, 13, "TextMuted", false, false));
            body.Margin = new System.Windows.Thickness(16, 0, 0, 0);
            body.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            var dock = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(thumb, System.Windows.Controls.Dock.Left);
            dock.Children.Add(thumb);
            var arrow = Ui.Icon("\uE76C", 13, "TextDim");
            System.Windows.Controls.DockPanel.SetDock(arrow, System.Windows.Controls.Dock.Right);
            dock.Children.Add(arrow);
            // `body` is added last so `DockPanel` gives it the space left between the thumbnail
            // and the arrow.
            dock.Children.Add(body);
            var row = Ui.Card(dock, false, new System.Windows.Thickness(10));
            row.Margin = new System.Windows.Thickness(0, 0, 0, 10);
            row.Cursor = System.Windows.Input.Cursors.Hand;
            // Hovering swaps the border to a gold tint, and leaving restores the "Line" brush.
            row.MouseEnter += (_, _) => row.BorderBrush = Ui.Hex("#73FFCF5C");
            row.MouseLeave += (_, _) => row.BorderBrush = Ui.Brush("Line");
            row.MouseLeftButtonUp += (_, _) => OpenDetail(n);
            return row;
        }

        private void OpenDetail(NewsItem n)
        {
            // `_open` is set first, so a `Feed.Changed` raised while the article is showing leaves
            // it in place.
            _open = n;
            var seen = AppState.Settings.StringSet("news_seen");
            // The set is saved and `Feed.NotifyRead` is called only when `Add` reports the id as
            // newly added. Re-opening a read item writes nothing.
            if (seen.Add(n.Id))
            {
                AppState.Settings.SetStringSet("news_seen", seen);
                AppState.Settings.Save();
                Feed.NotifyRead();
            }
            Header.Visibility = System.Windows.Visibility.Collapsed;
            _filters.Visibility = System.Windows.Visibility.Collapsed;
            _list.Children.Clear();

            var close = new System.Windows.Controls.Button { Style = Ui.Res<System.Windows.Style>("IconButton"), Content = "\uE72B" };
            close.Background = Ui.Hex("#BF141311");
            close.BorderBrush = Ui.Hex("#1FFFFFFF");
            // Closing returns to the list view, which re-applies the current filter.
            close.Click += (_, _) => { _open = null; Render(); };
            // The hero card has an empty content panel and a no-op click action, and its cursor is
            // reset to an arrow because the card is not clickable here.
            var hero = Cards.ArtCard(img => Art.Apply(img, n.Image, n.Category, n.Id), new Border(), 320, () => { },
                close, 20);
            hero.Cursor = System.Windows.Input.Cursors.Arrow;
            _list.Children.Add(hero);

            var meta = Ui.Row(Ui.CategoryTag(n.Category), Ui.Text("  " + n.Date, 13, "TextMuted", false, false));
            meta.Margin = new System.Windows.Thickness(0, 22, 0, 8);
            _list.Children.Add(meta);
            var title = Ui.Display(n.Title, 30, "Cream");
            title.TextWrapping = System.Windows.TextWrapping.Wrap;
            _list.Children.Add(title);
            var body = Ui.Text(n.Body, 15, "TextSoft", false, true);
            body.LineHeight = 24;
            body.Margin = new System.Windows.Thickness(0, 14, 0, 0);
            body.MaxWidth = 820;
            body.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _list.Children.Add(body);
            if (Feed.IsNewsTranslated(n.Id)) _list.Children.Add(Ui.TranslatedHint(Feed.NewsLang));
            // A call-to-action button appears only when the item has a URL, labelled "BUKA" if
            // `CtaLabel` is null.
            if (n.CtaUrl != null)
            {
                var cta = Ui.Button(n.CtaLabel ?? "BUKA", "GoldButton",
                    (_, _) => Ui.OpenUrl(n.CtaUrl));
                cta.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                cta.MinWidth = 220;
                cta.Height = 48;
                cta.Margin = new System.Windows.Thickness(0, 22, 0, 0);
                _list.Children.Add(cta);
            }
            // Scrolls to the top so the article starts at the hero, whatever list position the
            // user clicked from.
            Scroller.ScrollToTop();
        }
    }
}
