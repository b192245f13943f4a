/*
 * Builds the launcher's sign-in screen in code: a backdrop with a left-side scrim and branding, a
 * server-status capsule, and a right-aligned card that switches between login and registration.
 * The tab RadioButtons drive SetMode, which shows or hides the register-only fields. The submit
 * button and the activation timer both go through SubmitAsync, which validates input and posts a
 * form. On success it stores the returned owner key in the game folder, signs in through AppState
 * and hands control to the main window's shell. State shared across these paths includes
 * _register, _requireActivation (filled by LoadConfigAsync), _localKey (filled by
 * DetectLocalCharacter via Reset) and the activation polling counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using SolviLin.Launcher.Controls;
using SolviLin.Launcher.Services;
using Newtonsoft.Json.Linq;

namespace SolviLin.Launcher.Pages;

/// <summary>
/// Auth stage: static key art with a right-aligned glass card for login and registration.
/// </summary>
public sealed class AuthView : UserControl
{
    /// <summary>
    /// Owning window, used for toasts and for EnterShell once sign-in succeeds.
    /// </summary>
    private readonly MainWindow _main;

    private readonly RadioButton _tabLogin, _tabRegister;
    private readonly TextBlock _title, _subtitle, _message;
    private readonly TextBlock _serverText, _actBadge;
    /// <summary>
    /// _passwordReveal is a plain-text twin of _password; only one of the two is visible at a time,
    /// and TogglePassword copies the value across on each swap.
    /// </summary>
    private readonly TextBox _email, _passwordReveal, _activation;
    private readonly PasswordBox _password, _confirm;
    private readonly StackPanel _registerOnly, _activationGroup;
    private readonly Border _bindPanel;
    private readonly CheckBox _bind, _remember;
    private readonly Button _submit, _eye;
    private readonly TextBlock _forgot;
    private readonly Ellipse _serverDot;

    /// <summary>
    /// True while the DAFTAR tab is active; it selects the register endpoint and turns on the
    /// confirm, activation and bind checks.
    /// </summary>
    private bool _register;
    /// <summary>
    /// Stays false until the /email/config reply arrives, so until then the badge reads OPSIONAL
    /// and the client-side activation check is skipped.
    /// </summary>
    private bool _requireActivation;
    /// <summary>
    /// Trimmed first non-blank line of a local .key file, or null when none is found; it is sent as
    /// bind_owner when binding is chosen.
    /// </summary>
    private string? _localKey;
    private DispatcherTimer? _activationTimer;
    /// <summary>
    /// Poll count for the current run: StartActivationPolling sets it to 1, each tick adds one
    /// before retrying, and the run ends at 20.
    /// </summary>
    private int _activationChecks;

    public AuthView(MainWindow main)
    {
        _main = main;
        var root = new Grid();

        // Grid children draw in the order they are added, so the backdrop and scrim go first and
        // the branding and card paint over them.
        root.Children.Add(new Backdrop(0.55));
        root.Children.Add(new Rectangle
        {
            // Soft scrim from the left edge, so the glass card on the right stays legible.
            Fill = new LinearGradientBrush(
                Color.FromArgb(0, 0x0B, 0x11, 0x16), Color.FromArgb(235, 0x0B, 0x11, 0x16), 0),
        });

        var head = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(56, 0, 0, 56),
        };
        var logo = new Rectangle
        {
            Width = 300, Height = 130, HorizontalAlignment = HorizontalAlignment.Left,
            Fill = Ui.Brush("Cream"),
        };
        // The PNG's alpha acts only as a mask and the Cream fill supplies the colour, so the logo
        // shows as a single-colour silhouette.
        logo.OpacityMask = new ImageBrush(Ui.Asset("project_d_logo.png"))
        {
            Stretch = Stretch.Uniform, AlignmentX = AlignmentX.Left,
        };
        head.Children.Add(logo);
        head.Children.Add(new TextBlock
        {
            Text = "D A W N   ·   N E V E R F A D E",
            FontFamily = Ui.Res<FontFamily>("DisplayFont"),
            FontSize = 14,
            Foreground = Ui.Brush("GoldLight"),
            Margin = new Thickness(4, 8, 0, 18),
        });
        head.Children.Add(new TextBlock
        {
            Text = "Jelajahi pulau prasejarah, jinakkan dinosaurus, dan bangun tempat bertahan hidupmu bersama survivor lain.",
            FontSize = 14, Foreground = Ui.Brush("TextSoft"), TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440, Margin = new Thickness(4, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
        });
        root.Children.Add(head);

        _serverDot = new Ellipse { Width = 8, Height = 8, Fill = Ui.Brush("GreyDot"), Margin = new Thickness(0, 0, 8, 0) };
        _serverText = new TextBlock { Text = "MEMERIKSA…", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextSoft") };

        var top = Ui.Row(
            new TextBlock { Text = "LAUNCHER v" + Api.LauncherVersion, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextSoft"), VerticalAlignment = VerticalAlignment.Center },
            Ui.Capsule(new Border
            {
                Background = Ui.Hex("#B8141311"), BorderBrush = Ui.Hex("#14FFFFFF"),
                BorderThickness = new Thickness(1), Padding = new Thickness(10, 5, 12, 5),
                Margin = new Thickness(14, 0, 0, 0), Child = Ui.Row(_serverDot, _serverText),
            }));
        top.Margin = new Thickness(56, 54, 0, 0);
        top.VerticalAlignment = VerticalAlignment.Top;
        top.HorizontalAlignment = HorizontalAlignment.Left;
        root.Children.Add(top);

        // ── Card ──────────────────────────────────────────────────────
        var content = new StackPanel();

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 22) };
        // The shared GroupName makes the two tabs exclusive; checking one unchecks the other and
        // raises Checked only on the newly checked tab.
        _tabLogin = new RadioButton { Content = "MASUK", GroupName = "auth", Style = Ui.Res<Style>("PillTab"), IsChecked = true };
        _tabRegister = new RadioButton { Content = "DAFTAR", GroupName = "auth", Style = Ui.Res<Style>("PillTab") };
        // Checked fires only on a change to checked, so setting IsChecked = true on a tab that is
        // already checked does not run SetMode again.
        _tabLogin.Checked += (_, _) => SetMode(false);
        _tabRegister.Checked += (_, _) => SetMode(true);
        tabs.Children.Add(_tabLogin);
        tabs.Children.Add(_tabRegister);
        content.Children.Add(tabs);

        _title = new TextBlock { Style = Ui.Res<Style>("H1"), FontSize = 24, TextWrapping = TextWrapping.Wrap };
        _subtitle = new TextBlock { Style = Ui.Res<Style>("Muted"), FontSize = 13.5, Margin = new Thickness(0, 6, 0, 12) };
        content.Children.Add(_title);
        content.Children.Add(_subtitle);

        _email = new TextBox();
        content.Children.Add(Field("EMAIL", _email, "nama@email.com"));

        _password = new PasswordBox();
        _passwordReveal = new TextBox { Visibility = Visibility.Collapsed };

        _eye = new Button
        {
            Style = Ui.Res<Style>("IconButton"), Content = "\uE890",
            Width = 34, Height = 34, Padding = new Thickness(0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 4, 0),
            ToolTip = "Tampilkan password", IsTabStop = false,
        };
        _eye.Click += (_, _) => TogglePassword();

        // The PasswordBox, its reveal twin and the eye button share one Grid cell, so they
        // overlap, and the right-aligned eye sits over the edge of whichever input is visible.
        var passwordSlot = new Grid();
        passwordSlot.Children.Add(_password);
        passwordSlot.Children.Add(_passwordReveal);
        passwordSlot.Children.Add(_eye);
        content.Children.Add(Field("PASSWORD", passwordSlot));

        _registerOnly = new StackPanel { Visibility = Visibility.Collapsed };
        _confirm = new PasswordBox();
        _registerOnly.Children.Add(Field("ULANGI PASSWORD", _confirm));

        // Upper casing applies only to typed text; SubmitAsync also applies ToUpperInvariant
        // before sending.
        _activation = new TextBox { CharacterCasing = CharacterCasing.Upper };
        _actBadge = new TextBlock
        {
            FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("GoldLight"),
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        _activationGroup = new StackPanel();
        var actLabel = Ui.Row(Label("KODE AKTIVASI"), _actBadge);
        actLabel.Margin = new Thickness(0, 14, 0, 6);
        _activationGroup.Children.Add(actLabel);
        _activationGroup.Children.Add(WithHint(_activation, "Kode aktivasi"));

        // Checked by default, but it only has an effect in register mode when a local key was
        // found.
        _bind = new CheckBox { IsChecked = true };
        _bindPanel = new Border
        {
            Background = Ui.Hex("#1AF2B630"), BorderBrush = Ui.Hex("#4DFFCF5C"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 14, 0, 0),
            Child = _bind,
        };
        _registerOnly.Children.Add(_bindPanel);
        content.Children.Add(_registerOnly);
        content.Children.Add(_activationGroup);

        // The initial state comes from saved settings, and the final state is passed to
        // AppState.SignIn.
        _remember = new CheckBox { Content = "Tetap masuk", IsChecked = AppState.Settings.RememberMe };
        _forgot = new TextBlock
        {
            Text = "Lupa password?", Foreground = Ui.Brush("GoldLight"),
            FontSize = 12.5, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
        };
        _forgot.MouseLeftButtonUp += (_, _) =>
        {
            // With no Discord link in the feed, a toast is shown instead of opening a browser.
            if (Feed.Discord != null) Ui.OpenUrl(Feed.Discord);
            else _main.Toast("Hubungi admin di Discord untuk reset password.");
        };
        // A DockPanel fills its remaining space with the last child, so _forgot is docked right
        // and added before _remember.
        var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(_forgot, Dock.Right);
        footer.Children.Add(_forgot);
        footer.Children.Add(_remember);
        content.Children.Add(footer);

        _message = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        content.Children.Add(_message);

        // IsDefault lets Enter trigger submit from any field on the card.
        _submit = new Button { Style = Ui.Res<Style>("GoldButton"), Height = 52, FontSize = 17, Margin = new Thickness(0, 18, 0, 0), IsDefault = true };
        _submit.Click += async (_, _) => await SubmitAsync();
        content.Children.Add(_submit);

        var help = new TextBlock
        {
            FontSize = 12.5, Foreground = Ui.Brush("TextDim"), Margin = new Thickness(0, 16, 0, 0),
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center,
        };
        help.Inlines.Add("Butuh bantuan? ");
        help.Inlines.Add(new Run("Gabung Discord") { Foreground = Ui.Brush("GoldLight") });
        help.MouseLeftButtonUp += (_, _) =>
        {
            if (Feed.Discord != null) Ui.OpenUrl(Feed.Discord);
            else _main.Toast("Hubungi admin di Discord komunitas.");
        };
        content.Children.Add(help);

        // Glass card with a soft gold border and drop shadow.
        var card = new Border
        {
            Background = Ui.Hex("#F01F1D1A"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x47, 0xF2, 0xB6, 0x30)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(30, 28, 30, 26), Width = 430,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 40, 64, 20),
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = 0.5 },
            Child = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        root.Children.Add(card);

        Content = root;
        // _tabLogin was checked in its initializer before its Checked handler was attached, so
        // SetMode never ran for it; this call fills the title, subtitle and button text for login
        // mode.
        SetMode(false);

        // WPF can raise Loaded again when the control re-enters the visual tree, and each time it
        // replays the entrance animation and fetches the config again.
        Loaded += (_, _) =>
        {
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(520)));
            var slide = new TranslateTransform(0, 24);
            card.RenderTransform = slide;
            slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(520)) { EasingFunction = new CubicEase() });
            // The config request is not awaited, so focus moves right away and the badge updates
            // whenever the reply lands.
            LoadConfigAsync();
            (string.IsNullOrEmpty(_email.Text) ? (IInputElement)_email : _password).Focus();
        };
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
        Foreground = Ui.Brush("TextMuted"),
    };

    /// <summary>
    /// A hint is attached only when the input is a TextBox, so the password fields and the password
    /// grid get a caption but no placeholder.
    /// </summary>
    private static StackPanel Field(string label, FrameworkElement input, string? hint = null)
    {
        var caption = Label(label);
        caption.Margin = new Thickness(0, 14, 0, 6);
        return Ui.Column(0, caption, hint != null && input is TextBox tb ? WithHint(tb, hint) : input);
    }

    /// <summary>
    /// Placeholder stays visible as a hint until the user types. Hit-testing is
    /// off so clicks pass through to the input beneath.
    /// </summary>
    private static Grid WithHint(TextBox box, string hint)
    {
        var g = new Grid();
        var t = new TextBlock
        {
            Text = hint, Foreground = Ui.Brush("TextDim"), FontSize = 13.5,
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // The placeholder starts visible, which matches an empty box; text set in code, such as by
        // Reset, also raises TextChanged and hides it.
        box.TextChanged += (_, _) => t.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        g.Children.Add(box);
        g.Children.Add(t);
        return g;
    }

    public void SetServer(string text, Brush dot)
    {
        _serverText.Text = text;
        _serverDot.Fill = dot;
    }

    /// <summary>
    /// Restores the remembered email, clears both password inputs and the confirm box, rescans for
    /// a local key, and returns to the login tab. The activation code text is kept. If login is
    /// already checked, SetMode does not run.
    /// </summary>
    public void Reset()
    {
        _email.Text = AppState.Settings.Email ?? "";
        _password.Password = "";
        _passwordReveal.Text = "";
        _confirm.Password = "";
        ShowMessage(null, false);
        DetectLocalCharacter();
        _tabLogin.IsChecked = true;
    }

    private void SetMode(bool register)
    {
        // Switching tabs cancels any pending activation polling, so a poll can never submit under
        // the other mode.
        StopActivationPolling();
        _register = register;
        _title.Text = register ? "Buat akun Survivor" : "Selamat datang kembali, Survivor";
        _subtitle.Text = register ? "Satu akun untuk semua karakter kamu di Pulau Durango." : "Masuk untuk melanjutkan petualanganmu.";
        _registerOnly.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        _activationGroup.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        // The bind option appears only in register mode and only when DetectLocalCharacter found a
        // key.
        _bindPanel.Visibility = register && _localKey != null ? Visibility.Visible : Visibility.Collapsed;
        _forgot.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
        _actBadge.Text = _requireActivation ? "WAJIB" : "OPSIONAL";
        _submit.Content = register ? "BUAT AKUN" : "MASUK";
        ShowMessage(null, false);
    }

    // ── Password reveal (Show/Hide toggle to verify what was typed) ──
    private void TogglePassword()
    {
        // Reveal when the plain-text twin is currently hidden. The value is copied before swapping
        // so an edit made in either control carries over.
        bool reveal = _passwordReveal.Visibility != Visibility.Visible;
        if (reveal) _passwordReveal.Text = _password.Password; else _password.Password = _passwordReveal.Text;
        _passwordReveal.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
        _password.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
        _eye.Content = reveal ? "\uED1A" : "\uE890";
        _eye.ToolTip = reveal ? "Sembunyikan password" : "Tampilkan password";
    }

    /// <summary>
    /// Reads whichever control is visible, because edits made while revealed are copied back to the
    /// PasswordBox only on the next toggle.
    /// </summary>
    private string Password => _passwordReveal.Visibility == Visibility.Visible ? _passwordReveal.Text : _password.Password;

    private void ShowMessage(string? text, bool error)
    {
        // Passing null hides the line; any non-null text, even an empty one, shows it.
        _message.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        _message.Text = text ?? "";
        _message.Foreground = Ui.Brush(error ? "Red" : "GoldLight");
    }

    private async Task LoadConfigAsync()
    {
        var r = await Api.GetAsync("/email/config", false);
        if (r.Ok && r.Json != null)
        {
            // Only a literal true counts, so a missing or null field leaves activation optional. A
            // failed request keeps the previous value.
            _requireActivation = r.Json.Value<bool?>("require_activation_code") == true;
            _actBadge.Text = _requireActivation ? "WAJIB" : "OPSIONAL";
        }
    }

    private void DetectLocalCharacter()
    {
        // Cleared first so a key from an earlier scan is never kept once its file is gone.
        _localKey = null;
        try
        {
            // Search order: account.key in the game directory, then the first *.key file in
            // LocalAppData\Durango. An empty path makes the later File.Exists check false.
            string path = System.IO.Path.Combine(AppState.GameDir, "account.key");
            if (!File.Exists(path))
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Durango");
                path = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.key").FirstOrDefault() ?? "" : "";
            }
            if (File.Exists(path))
                _localKey = File.ReadAllLines(path).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
        }
        catch { /* no local key */ }

        if (string.IsNullOrEmpty(_localKey)) _localKey = null;
        if (_localKey != null)
        {
            // Keys longer than 16 characters are cut to 12 plus an ellipsis. For example, a
            // 20-character key shows its first 12 characters, while a 16-character key is shown
            // whole.
            string id = _localKey.Length > 16 ? _localKey[..12] + "…" : _localKey;
            _bind.Content = new TextBlock
            {
                Text = $"Hubungkan karakter yang tersimpan di PC ini (ID {id}) ke akun baru. Survivor, skill dan pulaumu ikut pindah.",
                TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                Foreground = Ui.Brush("TextSoft"), MaxWidth = 320,
            };
        }
    }

    private async Task SubmitAsync()
    {
        string email = _email.Text.Trim();
        string password = Password;
        // The email is trimmed and must contain an @ and be at most 254 characters; no further
        // format check is done here.
        if (email.Length == 0 || !email.Contains('@') || email.Length > 254)
        { ShowMessage("Masukkan alamat email yang valid.", true); return; }
        if (password.Length < 8 || password.Length > 128)
        { ShowMessage("Password harus 8–128 karakter.", true); return; }
        if (_register && password != _confirm.Password)
        { ShowMessage("Konfirmasi password tidak cocok.", true); return; }
        // A required activation code is checked client-side only when registering; on login the
        // code is sent only if the user typed one.
        if (_register && _requireActivation && string.IsNullOrWhiteSpace(_activation.Text))
        { ShowMessage("Kode aktivasi wajib diisi untuk mendaftar.", true); return; }

        // A disabled submit button marks a request in flight, and ActivationTimer_Tick checks this
        // to avoid starting an overlapping submit.
        _submit.IsEnabled = false;
        _submit.Content = "MENGHUBUNGKAN…";
        ShowMessage(null, false);

        try
        {
            var fields = new Dictionary<string, string> { ["email"] = email, ["password"] = password };
            string code = _activation.Text.Trim().ToUpperInvariant();
            // The same code is sent under both field names.
            if (code.Length > 0) { fields["activation_code"] = code; fields["code"] = code; }
            // Binding sends the locally found key so the server can attach that character to the
            // new account.
            if (_register && _bind.IsChecked == true && _localKey != null) fields["bind_owner"] = _localKey;

            var reply = await Api.PostFormAsync(_register ? "/email/register" : "/email/login", fields, false);

            // Error is treated as a transport-level failure with readable text. With no error but
            // no JSON body, only the HTTP status can be reported.
            if (reply.Error != null) { ShowMessage(reply.Error, true); return; }
            if (reply.Json == null) { ShowMessage($"Layanan login sedang tidak tersedia (HTTP {reply.Status}).", true); return; }

            if (!reply.Ok)
            {
                // A rejected reply flagged activation_required goes to HandleActivation instead of
                // showing a plain failure.
                if (reply.Json.Value<bool?>("activation_required") == true) { HandleActivation(reply.Json); return; }
                ShowMessage(reply.ErrorText("Login gagal. Coba lagi."), true);
                return;
            }

            string? token = reply.Json.Value<string>("token");
            // A literal "null" string is treated the same as a missing token.
            if (string.IsNullOrWhiteSpace(token) || token == "null")
            { ShowMessage("Server tidak memberikan token sesi. Coba lagi.", true); return; }

            string? owner = reply.Json.Value<string>("owner");
            // Takes the name of the first entry in account.characters when that field is a JSON
            // array; otherwise it is null.
            string? character = reply.Json["account"]?["characters"] is JArray chars
                ? chars.FirstOrDefault()?["name"]?.ToString() : null;

            // The returned owner overwrites account.key in the game directory. A write failure is
            // ignored, so sign-in still goes ahead.
            if (!string.IsNullOrEmpty(owner)) // adopt the linked character for the game client
                try { File.WriteAllText(System.IO.Path.Combine(AppState.GameDir, "account.key"), owner); }
                catch { }

            // Polling stops before leaving the view, so no tick resubmits after sign-in.
            StopActivationPolling();
            AppState.SignIn(token, email, owner, character, _remember.IsChecked == true);
            _main.EnterShell();
            _main.Toast("Selamat datang kembali, survivor!");
        }
        finally
        {
            // This runs on every early return as well. The label uses _register as it is now,
            // which HandleActivation may already have switched to login.
            _submit.IsEnabled = true;
            _submit.Content = _register ? "BUAT AKUN" : "MASUK";
        }
    }

    private void HandleActivation(JObject reply)
    {
        string message = reply.Value<string>("error") ?? "Akun menunggu aktivasi dari admin.";

        // Checking the login tab runs SetMode(false) at once, so _register is false from here on.
        // The password is then written to both inputs so either one holds it for the next login
        // attempt.
        if (reply.Value<bool?>("account_registered") == true && _register)
        {
            string carry = Password;
            _tabLogin.IsChecked = true; // retry plain login so the code can be entered
            _password.Password = carry;
            _passwordReveal.Text = carry;
        }

        // Accounts awaiting admin approval are polled. The count shown is 1 on a fresh start, or
        // the current count when a poll triggered this reply.
        if (reply.Value<string>("activation_state") == "pending_approval")
        {
            StartActivationPolling();
            ShowMessage($"Akun menunggu aktivasi dari admin. Launcher mengecek ulang otomatis tiap 30 detik (cek {_activationChecks}/20).", false);
            return;
        }

        // In any other activation state a code is needed, so the code field is shown and marked
        // required whatever the config said.
        StopActivationPolling();
        _activationGroup.Visibility = Visibility.Visible;
        _actBadge.Text = "WAJIB";
        _activation.Focus();
        ShowMessage(message + " Masukkan kode aktivasi, lalu tekan " + (_register ? "BUAT AKUN" : "MASUK") + " lagi.", true);
    }

    private void StartActivationPolling()
    {
        // The timer is created once and reused across polling runs.
        _activationTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Removing before adding keeps exactly one handler attached however often polling is
        // started.
        _activationTimer.Tick -= ActivationTimer_Tick;
        _activationTimer.Tick += ActivationTimer_Tick;
        // The count restarts only when the timer is idle, so repeated pending replies during a run
        // do not reset it.
        if (!_activationTimer.IsEnabled) { _activationChecks = 1; _activationTimer.Start(); }
    }

    private async void ActivationTimer_Tick(object? sender, EventArgs e)
    {
        // Trace: start sets 1, then ticks resubmit at counts 2 through 20, and the next tick
        // stops, giving 19 retries about 30 seconds apart. Polling also stops once the view is
        // hidden.
        if (_activationChecks >= 20 || !IsVisible)
        {
            StopActivationPolling();
            ShowMessage("Akun masih menunggu aktivasi admin. Tekan MASUK untuk mengecek lagi.", false);
            return;
        }
        // A tick that finds a request still in flight is skipped without counting.
        if (!_submit.IsEnabled) return; // already checking
        _activationChecks++;
        // The resubmit uses the current field values and mode, which after a successful
        // registration is login.
        await SubmitAsync();
    }

    private void StopActivationPolling()
    {
        // Stop also zeroes the counter, so the next StartActivationPolling begins a fresh run.
        _activationTimer?.Stop();
        _activationChecks = 0;
    }
}
