/*
 * Plays a screen video in ScreenPlayer with an optional speaker video in SpeakerPlayer, laid over
 * it in a movable, hideable corner box whose corner and width come from saved settings. Setting
 * either path property loads that player, and once every loaded player has opened, both are
 * briefly played and rewound so a still frame shows. Play, Pause, Seek and slider scrubbing drive
 * both players together, and a 250 ms timer moves the slider, writes the time text and snaps the
 * speaker back when it drifts from the screen video. The play/pause button's glyph also serves as
 * the current play state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CaptureStudio.Models;
using CaptureStudio.Services;

namespace CaptureStudio.Views;

/// <summary>
/// Plays a screen recording with an optional speaker video shown as a movable picture-in-picture overlay,
/// keeping both players in sync.
/// </summary>
public partial class VideoPlaybackControl : UserControl
{
    /// <summary>
    /// A change calls LoadScreen, which stops playback and resets screen readiness before the new
    /// source opens.
    /// </summary>
    public static readonly DependencyProperty ScreenVideoPathProperty = DependencyProperty.Register(
        nameof(ScreenVideoPath), typeof(string), typeof(VideoPlaybackControl),
        new PropertyMetadata(null, OnScreenPathChanged));

    public static readonly DependencyProperty SpeakerVideoPathProperty = DependencyProperty.Register(
        nameof(SpeakerVideoPath), typeof(string), typeof(VideoPlaybackControl),
        new PropertyMetadata(null, OnSpeakerPathChanged));

    /// <summary>
    /// Runs only between Play and Pause or Stop, so the slider and time text change only while
    /// playing.
    /// </summary>
    private readonly DispatcherTimer _positionTimer;
    /// <summary>
    /// True while the slider thumb is held; UpdatePosition skips its work then, so it cannot pull
    /// the thumb away from the user.
    /// </summary>
    private bool _isScrubbing;
    /// <summary>
    /// Set by MediaOpened and cleared on each new source; TryShowFirstFrame waits until both needed
    /// flags are set.
    /// </summary>
    private bool _screenReady;
    private bool _speakerReady;
    /// <summary>
    /// True when a speaker path is set; every player call checks it before touching SpeakerPlayer.
    /// </summary>
    private bool _hasSpeaker;
    private bool _dragging;
    private Point _dragStart;

    public string ScreenVideoPath
    {
        get => (string)GetValue(ScreenVideoPathProperty);
        set => SetValue(ScreenVideoPathProperty, value);
    }

    public string SpeakerVideoPath
    {
        get => (string)GetValue(SpeakerVideoPathProperty);
        set => SetValue(SpeakerVideoPathProperty, value);
    }

    public VideoPlaybackControl()
    {
        InitializeComponent();
        _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _positionTimer.Tick += (_, _) => UpdatePosition();
        // Stops the players and timer when the control leaves the visual tree.
        Unloaded += (_, _) => Stop();

        // Settings are read once here, so placement changes made later apply only to controls
        // created afterwards.
        var settings = AppSettingsStore.Load();
        ApplyPipPlacement(settings.SpeakerVideoCorner, settings.SpeakerVideoSize);
    }

    private void ApplyPipPlacement(SpeakerVideoCorner corner, SpeakerVideoSize size)
    {
        // Any size other than Small or Large, Medium included, gets 180.
        PipBorder.Width = size switch
        {
            SpeakerVideoSize.Small => 140,
            SpeakerVideoSize.Large => 260,
            _ => 180
        };

        var horizontal = corner is SpeakerVideoCorner.TopLeft or SpeakerVideoCorner.BottomLeft
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
        var vertical = corner is SpeakerVideoCorner.TopLeft or SpeakerVideoCorner.TopRight
            ? VerticalAlignment.Top
            : VerticalAlignment.Bottom;
        // Pads only the two sides touching the chosen corner; for BottomRight this gives (0, 0,
        // 12, 12).
        var margin = new Thickness(
            horizontal == HorizontalAlignment.Left ? 12 : 0,
            vertical == VerticalAlignment.Top ? 12 : 0,
            horizontal == HorizontalAlignment.Right ? 12 : 0,
            vertical == VerticalAlignment.Bottom ? 12 : 0);

        PipBorder.HorizontalAlignment = horizontal;
        PipBorder.VerticalAlignment = vertical;
        PipBorder.Margin = margin;
        // The show button takes the same spot, so it appears where the hidden box was.
        ShowPipButton.HorizontalAlignment = horizontal;
        ShowPipButton.VerticalAlignment = vertical;
        ShowPipButton.Margin = margin;
    }

    private static void OnScreenPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((VideoPlaybackControl)d).LoadScreen((string)e.NewValue);

    private static void OnSpeakerPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((VideoPlaybackControl)d).LoadSpeaker((string)e.NewValue);

    private void LoadScreen(string path)
    {
        // Only a new screen source stops playback; a new speaker source does not.
        Stop();
        _screenReady = false;
        ScreenPlayer.Source = string.IsNullOrEmpty(path) ? null : new Uri(path);
    }

    private void LoadSpeaker(string path)
    {
        _hasSpeaker = !string.IsNullOrEmpty(path);
        _speakerReady = false;
        PipBorder.Visibility = _hasSpeaker ? Visibility.Visible : Visibility.Collapsed;
        // A new speaker source clears any earlier hide, so the box shows again.
        ShowPipButton.Visibility = Visibility.Collapsed;
        SpeakerPlayer.Source = _hasSpeaker ? new Uri(path) : null;
    }

    private void ScreenPlayer_MediaOpened(object sender, RoutedEventArgs e)
    {
        _screenReady = true;
        // If the duration is unknown, the slider keeps its earlier maximum.
        if (ScreenPlayer.NaturalDuration.HasTimeSpan)
        {
            PositionSlider.Maximum = ScreenPlayer.NaturalDuration.TimeSpan.TotalSeconds;
        }
        TryShowFirstFrame();
    }

    private void SpeakerPlayer_MediaOpened(object sender, RoutedEventArgs e)
    {
        _speakerReady = true;
        TryShowFirstFrame();
    }

    /// <summary>Once every player is open, briefly plays and rewinds so the first frame is shown.</summary>
    private void TryShowFirstFrame()
    {
        if (!_screenReady || (_hasSpeaker && !_speakerReady))
        {
            return;
        }

        ScreenPlayer.Play();
        if (_hasSpeaker)
        {
            SpeakerPlayer.Play();
        }
        // Shows the play glyph because playback is paused straight after, and PlayPause_Click
        // reads this glyph as the state.
        PlayPauseButton.Content = "▶";

        // Queued at Render priority, so the pause and rewind to zero run after the current handler
        // ends, on a later dispatcher pass.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ScreenPlayer.Pause();
            ScreenPlayer.Position = TimeSpan.Zero;
            if (_hasSpeaker)
            {
                SpeakerPlayer.Pause();
                SpeakerPlayer.Position = TimeSpan.Zero;
            }
        }), DispatcherPriority.Render);
    }

    public void Play()
    {
        ScreenPlayer.Play();
        if (_hasSpeaker)
        {
            SpeakerPlayer.Play();
        }
        // Set to the pause glyph, so the next click on the button pauses.
        PlayPauseButton.Content = "⏸";
        _positionTimer.Start();
    }

    public void Pause()
    {
        ScreenPlayer.Pause();
        if (_hasSpeaker)
        {
            SpeakerPlayer.Pause();
        }
        PlayPauseButton.Content = "▶";
        _positionTimer.Stop();
    }

    public void Seek(TimeSpan position)
    {
        if (ScreenPlayer.Source == null)
        {
            return;
        }

        // With a 60 s duration, a seek to 75 s lands at 60 s; with an unknown duration, only
        // negatives are raised to zero, so −5 s gives 0.
        var target = ScreenPlayer.NaturalDuration.HasTimeSpan
            ? Clamp(position, TimeSpan.Zero, ScreenPlayer.NaturalDuration.TimeSpan)
            : position < TimeSpan.Zero ? TimeSpan.Zero : position;

        ScreenPlayer.Position = target;
        if (_hasSpeaker)
        {
            SpeakerPlayer.Position = target;
        }
        // Sets the slider at once rather than waiting up to 250 ms for the next tick.
        PositionSlider.Value = target.TotalSeconds;
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    public void Stop()
    {
        _positionTimer.Stop();
        ScreenPlayer.Stop();
        SpeakerPlayer.Stop();
        PlayPauseButton.Content = "▶";
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (ScreenPlayer.Source == null)
        {
            return;
        }

        // Compares the glyph text, so any other content, the pause glyph included, leads to Pause.
        if (Equals(PlayPauseButton.Content, "▶"))
        {
            Play();
            return;
        }
        Pause();
    }

    /// <summary>
    /// At the end the button goes back to play and the timer stops, with the position left at the
    /// end.
    /// </summary>
    private void ScreenPlayer_MediaEnded(object sender, RoutedEventArgs e) => Pause();

    private void UpdatePosition()
    {
        if (_isScrubbing)
        {
            return;
        }

        var position = ScreenPlayer.Position;
        // Pull the speaker video back in line when it drifts.
        if (_hasSpeaker && Math.Abs((SpeakerPlayer.Position - position).TotalSeconds) > 0.3)
        {
            // With the screen at 10.0 s and the speaker at 10.4 s, the gap of 0.4 s is over 0.3,
            // so the speaker jumps to 10.0 s.
            SpeakerPlayer.Position = position;
        }

        PositionSlider.Value = position.TotalSeconds;
        var duration = ScreenPlayer.NaturalDuration.HasTimeSpan ? ScreenPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
        // Whole minutes are not wrapped into hours: 125 s shows as 02:05 and 3725 s as 62:05.
        TimeText.Text = $"{(int)position.TotalMinutes:00}:{position.Seconds:00} / {(int)duration.TotalMinutes:00}:{duration.Seconds:00}";
    }

    private void PositionSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isScrubbing = true;
    }

    private void PositionSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isScrubbing = false;
        // The slider holds seconds, so its value maps straight to a position; both players jump
        // there on release.
        var position = TimeSpan.FromSeconds(PositionSlider.Value);
        ScreenPlayer.Position = position;
        if (_hasSpeaker)
        {
            SpeakerPlayer.Position = position;
        }
    }

    private void HidePip_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the box; the speaker player keeps running and stays in sync.
        PipBorder.Visibility = Visibility.Collapsed;
        ShowPipButton.Visibility = Visibility.Visible;
    }

    private void ShowPip_Click(object sender, RoutedEventArgs e)
    {
        PipBorder.Visibility = Visibility.Visible;
        ShowPipButton.Visibility = Visibility.Collapsed;
    }

    private void PipBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        // Taken relative to Stage so the offsets share one frame of reference while the box moves.
        _dragStart = e.GetPosition(Stage);
        PipBorder.CaptureMouse();
    }

    private void PipBorder_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        var current = e.GetPosition(Stage);
        // Adds just the change since the last move, then resets the start point, so each move
        // applies only its own delta on top of the corner placement.
        PipTransform.X += current.X - _dragStart.X;
        PipTransform.Y += current.Y - _dragStart.Y;
        _dragStart = current;
    }

    private void PipBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragging = false;
        // Releases the capture taken on press, so other elements get the mouse again.
        PipBorder.ReleaseMouseCapture();
    }
}
