/*
 * Builds the chat screen as a two-column grid: the left column stacks mode tabs, a private-message
 * target bar, the scrolling conversation and a composer, and the right card lists online players.
 * Chat and character state live in ChatService and AppState; the page itself keeps only the chosen
 * private-message target and a key for the last drawn conversation. Render reads the current mode,
 * picks the matching entries and redraws the player list, but rebuilds the conversation only when
 * its key changes or a forced redraw is asked for. ChatService.Updated triggers unforced renders,
 * while AppState.Changed, tab switches and user actions force them. SendAsync checks the input for
 * the current mode, disables the send button for the duration of the call, and clears the input
 * only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;

namespace SolviLin.Launcher.Pages
{
    /// <summary>
    /// Holds no chat data of its own beyond the private-message target; every view is redrawn from
    /// ChatService and AppState on each Render.
    /// </summary>
    public sealed class ChatPage : LauncherPage
    {
        /// <summary>
        /// Both panels are cleared and refilled on redraw; _players also keeps its last player-list
        /// key in its Tag.
        /// </summary>
        private readonly StackPanel _messages, _players;
        private readonly ScrollViewer _messageScroll;
        private readonly TextBlock _onlinePill, _playersTitle, _pmName, _pmSub, _inputHint, _senderName;
        private readonly Border _pmBar;
        private readonly TextBox _input;
        private readonly Button _send, _senderButton;
        private readonly Popup _emojiPopup;
        private readonly List<RadioButton> _tabButtons;
        /// <summary>
        /// Set only by StartPm and kept across mode switches; it is passed to ChatService.SendAsync
        /// in every mode, not just private messages.
        /// </summary>
        private OnlinePlayer _target;
        /// <summary>
        /// Starts empty, and every real key contains '|' separators, so the first unforced Render
        /// can never match it and always builds the list.
        /// </summary>
        private string _renderedKey = "";

        public ChatPage() : base("Chat")
        {
            _messages = new StackPanel { Margin = new Thickness(18, 12, 18, 12) };
            _players = new StackPanel();
            _onlinePill = new TextBlock { Text = "— ONLINE", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Teal") };
            _playersTitle = new TextBlock { Style = Ui.Res<Style>("H2"), FontSize = 15 };
            _pmName = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold };
            _pmSub = new TextBlock { FontSize = 12, Foreground = Ui.Brush("TextMuted") };
            // MaxLength only limits typing; text set from code bypasses it, which is why the
            // emoticon picker repeats the 200-character check itself.
            _input = new TextBox { MaxLength = 200, VerticalContentAlignment = VerticalAlignment.Center };
            // Shares a Grid cell with _input and sits on top of it; disabling hit testing lets
            // clicks reach the TextBox underneath.
            _inputHint = new TextBlock { FontSize = 13.5, Foreground = Ui.Brush("TextDim"),
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            _senderName = new TextBlock { FontWeight = FontWeights.Bold, Foreground = Ui.Brush("GoldLight") };

            var headChip = new Border { Background = Ui.Hex("#248FBF6A"), Padding = new Thickness(10, 4, 12, 4),
                Child = Ui.Row(new Ellipse { Width = 7, Height = 7, Fill = Ui.Brush("Teal"), Margin = new Thickness(0, 0, 7, 0) }, _onlinePill) };
            var onlineCapsule = Ui.Capsule(headChip);

            // Refresh polls, reloads characters, and reloads the clan only in clan mode and only
            // if the poll succeeded, so at most one error is shown; the forced Render runs whether
            // or not anything failed.
            HeaderAction(RefreshButton(async () =>
            {
                var error = await ChatService.PollAsync(true);
                await AppState.LoadCharactersAsync();
                if (ChatService.Mode == ChatMode.Clan && error == null) error = await ChatService.LoadClanAsync(true);
                if (error != null) Toast(error, true);
                Render(true);
            }));
            HeaderAction(onlineCapsule);

            // The tab index is cast straight to ChatMode, so the label order must line up with the
            // enum values; StartPm also relies on index 1 being the private-message tab.
            var (tabStrip, tabs) = Pills("chatmode", new[] { "GLOBAL", "PESAN PRIBADI", "CLAN" }, 0, i =>
            {
                ChatService.Mode = (ChatMode)i;
                // The clan load is started without awaiting, so the forced Render below shows the
                // loading state at once and LoadClanAsync redraws when it finishes.
                if (ChatService.Mode == ChatMode.Clan && !ChatService.ClanFor(ChatService.Sender))
                    _ = LoadClanAsync();
                Render(true);
            });
            _tabButtons = tabs;

            // ========= left: conversation =========
            var pickBtn = Ui.Button("Pilih", "GhostButton", (_, _) => PickTarget());
            DockPanel.SetDock(pickBtn, Dock.Right);
            var pickAvatar = Ui.Avatar("?", 36);
            DockPanel.SetDock(pickAvatar, Dock.Left);
            var pmInfo = Ui.Column(0, _pmName, _pmSub);
            pmInfo.Margin = new Thickness(12, 0, 0, 0);
            pmInfo.VerticalAlignment = VerticalAlignment.Center;
            var pickerBar = new DockPanel { Children = { pickBtn, pickAvatar, pmInfo } };
            _pmBar = new Border
            {
                Background = Ui.Brush("Surface"), BorderBrush = Ui.Hex("#4DFFCF5C"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10),
                Cursor = System.Windows.Input.Cursors.Hand, Child = pickerBar, Visibility = Visibility.Collapsed
            };
            // The whole bar is clickable as well as the button inside it; both open the same
            // target picker.
            _pmBar.MouseLeftButtonUp += (_, _) => PickTarget();

            _messageScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _messages };
            var convCard = new Border
            {
                Background = Ui.Hex("#D923211E"), BorderBrush = Ui.Brush("Line"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Child = _messageScroll
            };

            _senderButton = new Button
            {
                Style = Ui.Res<Style>("BaseButton"), Padding = new Thickness(12, 6, 12, 6),
                Background = Ui.Brush("Surface"), HorizontalAlignment = HorizontalAlignment.Left,
                Content = Ui.Row(
                    new TextBlock
                    {
                        FontSize = 12.5, Foreground = Ui.Brush("TextSoft"), FontFamily = Ui.Res<FontFamily>("BodyFont"),
                        Inlines = { "Kirim sebagai ", new InlineUIContainer(_senderName) { BaselineAlignment = BaselineAlignment.Center } }
                    },
                    Ui.Icon("\uE70D", 10, "TextDim"))
            };
            ((FrameworkElement)((StackPanel)_senderButton.Content).Children[1]).Margin = new Thickness(8, 0, 0, 0);
            // Choosing another character changes which clan and which private messages are shown,
            // handled in PickSender.
            _senderButton.Click += (_, _) => PickSender();

            var emojiButton = new Button { Style = Ui.Res<Style>("IconButton"), Content = "\uE76E", Width = 46, Height = 46, ToolTip = "Emoticon" };
            _emojiPopup = BuildEmojiPopup(emojiButton);
            // StaysOpen is false on the popup, so a click elsewhere also closes it; this handler
            // only toggles.
            emojiButton.Click += (_, _) => _emojiPopup.IsOpen = !_emojiPopup.IsOpen;
            _send = new Button
            {
                Style = Ui.Res<Style>("GoldButton"), Content = "\uE724", FontFamily = Ui.Res<FontFamily>("IconFont"),
                Width = 52, Height = 46, Padding = new Thickness(0), ToolTip = "Kirim (Enter)"
            };
            _send.Click += async (_, _) => await SendAsync();

            // The hint is shown only while the box is empty, acting as a placeholder.
            _input.TextChanged += (_, _) => _inputHint.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Enter is marked handled before the await so the TextBox does not act on it; repeated
            // Enter presses during a send are stopped by the guard in SendAsync.
            _input.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await SendAsync(); } };

            var inputBox = new Grid { Margin = new Thickness(8, 0, 8, 0), Children = { _input, _inputHint } };
            DockPanel.SetDock(emojiButton, Dock.Left);
            DockPanel.SetDock(_send, Dock.Right);
            // A DockPanel's last child fills what is left, so the input grid takes the width
            // between the emoticon and send buttons.
            var composer = new DockPanel { Children = { emojiButton, _send, inputBox } };
            var composeColumn = Ui.Column(8, _senderButton, composer);
            composeColumn.Margin = new Thickness(0, 12, 0, 0);

            DockPanel.SetDock(tabStrip, Dock.Top);
            DockPanel.SetDock(_pmBar, Dock.Top);
            DockPanel.SetDock(composeColumn, Dock.Bottom);
            // The conversation card is added last so it fills the height left between the
            // top-docked tabs and bar and the bottom-docked composer.
            var left = new DockPanel { Children = { tabStrip, _pmBar, composeColumn, convCard } };

            // ========= right: online players =========
            var playersScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _players };
            var playersPanel = new DockPanel();
            _playersTitle.Margin = new Thickness(0, 0, 0, 4);
            var playersHead = Ui.Column(0, _playersTitle, Ui.Text("Klik pemain untuk mengirim pesan pribadi.", 12, "TextDim", false, true));
            playersHead.Margin = new Thickness(0, 0, 0, 12);
            DockPanel.SetDock(playersHead, Dock.Top);
            playersPanel.Children.Add(playersHead);
            playersPanel.Children.Add(playersScroll);
            // The top margin here is replaced below when the card is placed in the grid.
            var rightCard = new Border { Style = Ui.Res<Style>("Card"), Child = playersPanel, Margin = new Thickness(18, 52, 0, 0) };

            // ========= layout: channel column + online column =========
            var grid = new Grid { Margin = new Thickness(36, 6, 36, 20) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });

            // Moves the base page's header out of Body into this grid so it spans both columns
            // above the two cards.
            Body.Children.Remove(Header);
            Grid.SetColumnSpan(Header, 2);
            grid.Children.Add(Header);
            Grid.SetRow(left, 1);
            grid.Children.Add(left);
            Grid.SetRow(rightCard, 1);
            Grid.SetColumn(rightCard, 1);
            // A span of one is the default; the card occupies row 1, column 1 only.
            Grid.SetRowSpan(rightCard, 1);
            rightCard.Margin = new Thickness(18, 0, 0, 0);
            grid.Children.Add(rightCard);

            Content = grid;
            // Service updates redraw without forcing, so scroll position is kept unless the user
            // was already near the bottom; app-state changes such as a new active character force
            // a full redraw.
            ChatService.Updated += () => Render(false);
            AppState.Changed += () => Render(true);
        }

        /// <summary>
        /// An OnlinePlayer argument opens a private message to that player straight away; StartPm
        /// already renders and focuses, so the method returns early.
        /// </summary>
        public override void Shown(object arg)
        {
            if (arg is OnlinePlayer op) { StartPm(op); return; }
            Render(true);
            _input.Focus();
        }

        /// <summary>
        /// Passes false where the refresh button passes true to ChatService.LoadClanAsync; any
        /// error is toasted and the view is redrawn either way.
        /// </summary>
        private async Task LoadClanAsync()
        {
            var error = await ChatService.LoadClanAsync(false);
            if (error != null) Toast(error, true);
            Render(true);
        }

        // ---------- rendering ----------

        private void Render(bool force)
        {
            var me = ChatService.Sender;
            _senderName.Text = me?.Name ?? "—";
            // A negative count is treated as unknown and shown with a dash instead of a number.
            _onlinePill.Text = AppState.OnlinePlayers < 0 ? "— ONLINE" : $"{AppState.OnlinePlayers} ONLINE";

            _pmBar.Visibility = ChatService.Mode == ChatMode.Pm ? Visibility.Visible : Visibility.Collapsed;
            _pmName.Text = _target?.Name ?? "Pilih pemain tujuan";
            _pmSub.Text = _target == null ? "Klik untuk memilih pemain yang online" : $"Lv {_target.Level} · online";
            // Clan mode has three hint states: not yet loaded, loaded without a clan for the
            // sender, and loaded with a clan name.
            _inputHint.Text = ChatService.Mode switch
            {
                ChatMode.Pm => _target == null ? "Pilih pemain tujuan dulu…" : "Tulis pesan ke " + _target.Name + "…",
                ChatMode.Clan => !ChatService.ClanLoaded ? "Tulis pesan ke clan…"
                    : !ChatService.HasClan ? me?.Name + " belum punya clan"
                    : "Tulis pesan ke clan " + ChatService.ClanName + "…",
                _ => "Tulis pesan ke semua pemain…"
            };

            // The player list is redrawn on every call but has its own key check, so it only
            // rebuilds when the online players change.
            RenderPlayers();

            // rebuild the conversation only when something changed
            var list = ChatService.Mode switch
            {
                ChatMode.Pm => ChatService.Messages.Where(m => m.IsPm && ChatService.VisibleToMe(m)).ToList(),
                ChatMode.Clan => ChatService.ClanEntries,
                _ => ChatService.Messages.Where(m => !m.IsPm).ToList()
            };
            // The key catches a mode switch, new or removed entries, a new last entry, a sender
            // switch and clan loading finishing; for example three PMs ending at Seq 42 give a key
            // starting "Pm|3|42|". A change that leaves the count and last entry the same needs a
            // forced render to show.
            var key = $"{ChatService.Mode}|{list.Count}|{list.LastOrDefault()?.Seq}|{list.LastOrDefault()?.At}|" +
                      $"{me?.EntityId}|{ChatService.ClanLoaded}";
            if (!force && key == _renderedKey) return;
            _renderedKey = key;

            // Read before clearing, with an 80-pixel allowance: with ScrollableHeight 1000, an
            // offset of 930 passes (930 >= 920) and the view follows new messages, while 900 keeps
            // the user's place.
            var atBottom = _messageScroll.VerticalOffset >= _messageScroll.ScrollableHeight - 80;
            _messages.Children.Clear();
            if (list.Count == 0)
            {
                var empty = Ui.Empty(ChatService.Mode switch
                {
                    ChatMode.Pm => "Belum ada pesan pribadi.",
                    ChatMode.Clan => !ChatService.ClanLoaded ? "Memuat chat clan…"
                        : !ChatService.HasClan ? me?.Name + " belum bergabung dengan clan.\nGanti karakter pengirim untuk chat clan lain."
                        : "Belum ada obrolan di clan " + ChatService.ClanName + ". Sapa anggota clan!",
                    _ => "Belum ada obrolan. Sapa pemain lain!"
                });
                empty.HorizontalAlignment = HorizontalAlignment.Center;
                empty.TextAlignment = TextAlignment.Center;
                empty.Margin = new Thickness(0, 40, 0, 0);
                _messages.Children.Add(empty);
            }
            // Runs over an empty list without effect, leaving only the placeholder added above.
            foreach (var m in list) _messages.Children.Add(Bubble(m));
            // Forced renders always jump to the newest message; unforced ones only if the user was
            // near the bottom.
            if (atBottom || force) _messageScroll.ScrollToEnd();
        }

        private UIElement Bubble(ChatEntry m)
        {
            // A timestamp of zero or less shows no time rather than a formatted one.
            var time = m.At > 0 ? Fmt.LocalTime(m.At) : "";

            // System entries get a centered pill with no sender, avatar or alignment by owner.
            if (m.IsSystem)
            {
                var pill = new Border
                {
                    Background = Ui.Hex("#1FF2B630"), BorderBrush = Ui.Hex("#4DFFCF5C"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 8, 0, 8),
                    MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new TextBlock
                    {
                        FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("GoldLight"),
                        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
                    }
                };
                Emoticons.Render(pill.Child as TextBlock, m.Text, 18);
                return pill;
            }

            var mine = ChatService.IsMine(m.From);
            // Messages made only of emoticons are drawn at twice the size (44 against 22) and
            // without a bubble background.
            var emojiOnly = Emoticons.OnlyEmoticons(m.Text);
            var text = new TextBlock
            {
                FontSize = 14, TextWrapping = TextWrapping.Wrap, LineHeight = 20,
                Foreground = mine ? Ui.Brush("OnGold") : Ui.Hex("#ECE6DA")
            };
            Emoticons.Render(text, m.Text, emojiOnly ? 44 : 22);
            UIElement bubble = emojiOnly ? text : new Border
            {
                Background = mine ? Ui.Res<Brush>("GoldGradient") : Ui.Brush("SurfaceHi"),
                CornerRadius = mine ? new CornerRadius(6, 2, 6, 6) : new CornerRadius(2, 6, 6, 6),
                Padding = new Thickness(12, 9, 12, 9), MaxWidth = 520,
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Child = text
            };
            // When emoji-only, the bubble is the TextBlock itself, so alignment must be set on it
            // directly since there is no Border to carry it.
            if (emojiOnly && bubble is FrameworkElement emoji)
                emoji.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

            if (mine)
            {
                // For own private messages with a recipient, the stamp names the recipient before
                // the time.
                var stamp = Ui.Text((m.IsPm && m.To.Length > 0 ? "ke " + m.To + " · " : "") + time, 11.5, "TextDim", false, false);
                stamp.HorizontalAlignment = HorizontalAlignment.Right;
                var mineCol = Ui.Column(3, stamp, bubble);
                // The 80-unit left margin keeps own messages on the right, mirroring the 80-unit
                // right margin on others' messages.
                mineCol.Margin = new Thickness(80, 6, 0, 6);
                return mineCol;
            }

            var head = new TextBlock { FontSize = 11.5, Foreground = Ui.Brush("TextDim") };
            head.Inlines.Add(new Run(m.From) { Foreground = Ui.Hex("#C2DDA8"), FontWeight = FontWeights.SemiBold });
            // The label marks private messages, then clan-channel messages, and otherwise shows
            // only the time.
            head.Inlines.Add("  ·  " + (m.IsPm ? "pesan pribadi · " : m.Channel == "clan" ? "clan · " : "") + time);
            var bubbleCol = Ui.Column(3, head, bubble);
            bubbleCol.Margin = new Thickness(10, 0, 80, 0);
            var side = Ui.Row(Ui.Avatar(m.From, 32), bubbleCol);
            side.Margin = new Thickness(0, 6, 0, 6);
            // Keeps the avatar at the top so it lines up with the name line rather than centering
            // against long messages.
            side.Children[0].SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            return side;
        }

        private void RenderPlayers()
        {
            // Own characters are dropped by name, and the rest sorted case-insensitively so order
            // does not depend on capitalisation.
            var others = ChatService.Players
                .Where(p => !ChatService.IsMine(p.Name))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The title counts all online players, including the user's own characters that are
            // left out of the list below.
            _playersTitle.Text = $"Online · {ChatService.Players.Count}";
            // Joins each player's EntityId and Level, for example ids 7 and 12 at levels 3 and 5
            // give "73,125"; an unchanged key skips the rebuild, which keeps hover states and
            // avoids flicker.
            var key = string.Join(",", others.Select(p => p.EntityId + p.Level.ToString()));
            // Tag is null on the first call, so the list is always built once.
            if (_players.Tag is string k && k == key) return;
            _players.Tag = key;
            _players.Children.Clear();
            foreach (var p in others)
            {
                var row = Ui.Row(
                    Ui.Avatar(p.Name, 30, false, true),
                    Ui.Column(0, Ui.Text(p.Name, 13.5, "Text", true, false), Ui.Text("Lv " + p.Level + (p.Title.Length > 0 ? " · " + p.Title : ""), 11.5, "TextMuted", false, false)));
                ((FrameworkElement)row.Children[1]).Margin = new Thickness(10, 0, 0, 0);
                var item = new Border
                {
                    Child = row, Padding = new Thickness(6), CornerRadius = new CornerRadius(3),
                    Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Kirim pesan ke " + p.Name
                };
                item.MouseEnter += (_, _) => item.Background = Ui.Hex("#0FFFFFFF");
                item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
                // Each foreach iteration has its own p, so every row opens a message to its own
                // player.
                item.MouseLeftButtonUp += (_, _) => StartPm(p);
                _players.Children.Add(item);
            }
            // Checked after the loop so the empty notice is the panel's only child when nobody
            // else is online.
            if (others.Count == 0)
                _players.Children.Add(Ui.Text("Tidak ada pemain lain yang online saat ini.", 12.5, "TextDim", false, true));
        }

        // ---------- actions ----------

        private void StartPm(OnlinePlayer p)
        {
            // Setting the mode and checking the private tab keeps the service state and the tab
            // strip in step before the forced redraw.
            _target = p;
            ChatService.Mode = ChatMode.Pm;
            _tabButtons[1].IsChecked = true;
            Render(true);
            _input.Focus();
        }

        private void PickTarget()
        {
            // The player list is taken once when the dialog opens, so players who come online
            // while it is open do not appear.
            var others = ChatService.Players.Where(p => !ChatService.IsMine(p.Name)).ToList();
            if (others.Count == 0) { Toast("Tidak ada pemain lain yang online saat ini.", false); return; }
            Main.ShowDialog(close =>
            {
                var list = new StackPanel();
                foreach (var p in others)
                {
                    var b = Ui.Button($"{p.Name} (Lv {p.Level})" + (p.Title.Length > 0 ? " - " + p.Title : ""), "BaseButton", (_, _) =>
                    {
                        // The dialog is closed before StartPm so focus can move back to the input
                        // box.
                        close();
                        StartPm(p);
                    });
                    b.HorizontalContentAlignment = HorizontalAlignment.Left;
                    b.Margin = new Thickness(0, 0, 0, 6);
                    list.Children.Add(b);
                }
                return Ui.Column(12,
                    Ui.Display("Kirim pesan ke", 20, "Cream"),
                    new ScrollViewer { MaxHeight = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list },
                    MainWindow.DialogButtons(("Tutup", "BaseButton", close)));
            });
        }

        private void PickSender()
        {
            var chars = AppState.Characters;
            // With no characters or only one there is nothing to switch to, so a toast replaces
            // the dialog.
            if (chars.Count == 0) { Toast("Akun ini belum punya karakter. Buat karakter di dalam game.", false); return; }
            if (chars.Count == 1) { Toast("Akun ini hanya punya satu karakter.", false); return; }
            Main.ShowDialog(close =>
            {
                var list = new StackPanel();
                foreach (var c in chars)
                {
                    // The current sender's button gets the ghost style to mark it among the
                    // choices.
                    var b = Ui.Button(c.Name, c.EntityId == ChatService.Sender?.EntityId ? "GhostButton" : "BaseButton", (_, _) =>
                    {
                        close();
                        // The active character is changed first, then the clan data is cleared so
                        // the old character's clan is not shown, and the clan is reloaded only
                        // when the clan tab is open.
                        AppState.SetActiveCharacter(c);
                        ChatService.ResetClan();
                        if (ChatService.Mode == ChatMode.Clan) _ = LoadClanAsync();
                    });
                    b.Margin = new Thickness(0, 0, 0, 6);
                    list.Children.Add(b);
                }
                return Ui.Column(12,
                    Ui.Display("Kirim chat sebagai", 20, "Cream"),
                    list,
                    MainWindow.DialogButtons(("Tutup", "BaseButton", close)));
            });
        }

        private Popup BuildEmojiPopup(UIElement anchor)
        {
            var emojiGrid = new UniformGrid { Columns = 6 };
            // Emoticons are numbered from 1 up to and including Emoticons.Count.
            for (var idx = 1; idx <= Emoticons.Count; idx++)
            {
                // The for-loop variable is shared by all iterations, so each button's closure
                // needs its own copy of the index.
                var n = idx;
                var b = new Button
                {
                    Style = Ui.Res<Style>("BaseButton"), Width = 48, Height = 48, Padding = new Thickness(4),
                    Margin = new Thickness(2), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Content = new System.Windows.Controls.Image { Source = Emoticons.Image(n), Stretch = Stretch.Uniform }
                };
                b.Click += (_, _) =>
                {
                    var tag = Emoticons.Tag(n);
                    // Example: 195 characters plus an 8-character tag make 203, over the 200
                    // limit, so nothing is inserted and the popup stays open.
                    if (_input.Text.Length + tag.Length > 200) { Toast("Pesan terlalu panjang.", false); return; }
                    // The tag goes in at the caret, not at the end, and the caret moves just past
                    // it so typing continues after the emoticon.
                    var at = _input.CaretIndex;
                    _input.Text = _input.Text.Insert(at, tag);
                    _input.CaretIndex = at + tag.Length;
                    _emojiPopup.IsOpen = false;
                    _input.Focus();
                };
                emojiGrid.Children.Add(b);
            }
            return new Popup
            {
                PlacementTarget = anchor, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true,
                Child = new Border
                {
                    Background = Ui.Brush("SurfaceHi"), BorderBrush = Ui.Brush("LineHi"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3), Padding = new Thickness(8), Child = emojiGrid
                }
            };
        }

        private async Task SendAsync()
        {
            // The disabled button doubles as the in-flight flag, since Enter calls this method
            // without going through the button.
            if (!_send.IsEnabled) return; // Enter while the previous send is still waiting
            var text = _input.Text.Trim();
            // Text that is empty after trimming is refused; the trimmed text is what gets sent.
            if (text.Length == 0) { Toast("Ketik pesan terlebih dahulu.", false); return; }
            // Sending a private message without a target opens the picker instead of failing
            // silently.
            if (ChatService.Mode == ChatMode.Pm && _target == null)
            {
                Toast("Pilih pemain tujuan terlebih dahulu.", false);
                PickTarget();
                return;
            }
            // Sending is blocked only once the clan has loaded and shows no clan; while loading is
            // still pending the send goes ahead.
            if (ChatService.Mode == ChatMode.Clan && ChatService.ClanLoaded && !ChatService.HasClan)
            {
                Toast(ChatService.Sender?.Name + " belum bergabung dengan clan.", false);
                return;
            }
            _send.IsEnabled = false;
            try
            {
                // The current mode and target go to the service, which reports success and a
                // message to show.
                var (ok, message) = await ChatService.SendAsync(ChatService.Mode, text, _target);
                // The message is shown either way, styled as an error when the send failed.
                Toast(message, !ok);
                // The input is cleared only on success, so a failed message can be retried without
                // retyping.
                if (ok) _input.Clear();
            }
            finally
            {
                // Runs even if the send throws, so the button cannot stay disabled and block later
                // sends.
                _send.IsEnabled = true;
                _input.Focus();
            }
        }
    }
}
