using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace SolviLin.Launcher.Controls;

/// <summary>
/// Arena backdrop. The video is embedded in the exe and unpacked to %TEMP% on
/// first use — MediaElement wants a file path, and this way we need no loose
/// asset next to the launcher. If it cannot play (codec, decode error) the
/// element is collapsed and the static image carries the screen alone.
/// </summary>
public sealed class Backdrop : Grid
{
    /// <summary>
    /// Shared by every instance. It stays null while the resource is missing, so each later Play
    /// tries the extraction again.
    /// </summary>
    private static string? _videoPath;
    private readonly MediaElement _video;

    public Backdrop(double darken = 0.55)
    {
        ClipToBounds = true;

        var still = new Image
        {
            Source = Ui.Asset("bg_launcher.jpg"),
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The origin sits near the right edge to match the right alignment, so the zoom grows
        // leftward and the anchored side barely moves.
        still.RenderTransformOrigin = new Point(0.85, 0.5);
        var zoom = new ScaleTransform(1, 1);
        still.RenderTransform = zoom;
        // One animation drives both axes, so the scale stays uniform. It runs 1.0 to 1.08 over 22
        // s and back, a 44 s cycle.
        var drift = new DoubleAnimation(1.0, 1.08, TimeSpan.FromSeconds(22))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        zoom.BeginAnimation(ScaleTransform.ScaleXProperty, drift);
        zoom.BeginAnimation(ScaleTransform.ScaleYProperty, drift);
        Children.Add(still);

        _video = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            IsMuted = true,
            Stretch = Stretch.UniformToFill,
            Opacity = 0,
        };
        // Fade in only once we know it actually plays — no black flash when the
        // codec turns out to be missing.
        _video.MediaOpened += (_, _) =>
            _video.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(800)));
        // Loops the clip by rewinding to the start and playing again.
        _video.MediaEnded += (_, _) => { _video.Position = TimeSpan.Zero; _video.Play(); };
        _video.MediaFailed += (_, _) => _video.Visibility = Visibility.Collapsed;
        Children.Add(_video);

        Children.Add(new Rectangle
        {
            Fill = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromArgb((byte)(255 * darken * 0.6), 0x0B, 0x11, 0x16), 0),
                new GradientStop(Color.FromArgb(0, 0x0B, 0x11, 0x16), 0.3),
                new GradientStop(Color.FromArgb((byte)(255 * darken * 0.4), 0x0B, 0x11, 0x16), 0.6),
                new GradientStop(Color.FromArgb(0xFF, 0x0B, 0x11, 0x16), 1),
            }, 90),
        });

        // Loaded can fire again after Unloaded. Source is set only once, so a reload resumes the
        // paused clip.
        Loaded += (_, _) => Play();
        Unloaded += (_, _) => _video.Pause();
    }

    private void Play()
    {
        try
        {
            _videoPath ??= ExtractVideo();
            if (_videoPath is null) { _video.Visibility = Visibility.Collapsed; return; }
            if (_video.Source is null)
                _video.Source = new Uri(_videoPath);
            _video.Play();
        }
        catch
        {
            _video.Visibility = Visibility.Collapsed;
        }
    }

    private static string? ExtractVideo()
    {
        // The name must match the embedded resource name exactly; otherwise the stream is null.
        using var stream = typeof(Backdrop).Assembly.GetManifestResourceStream("bg_video.mp4");
        if (stream is null) return null;
        var dir = Path.Combine(Path.GetTempPath(), "PelnoZoLauncher");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "bg_video.mp4");
        // Skip the write when the file is already there and the right size.
        if (!File.Exists(path) || new FileInfo(path).Length != stream.Length)
        {
            // Create truncates an existing file. Read sharing lets another reader open it while
            // the copy runs.
            using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            stream.CopyTo(file);
        }
        return path;
    }
}
