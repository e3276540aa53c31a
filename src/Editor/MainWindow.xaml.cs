/*
 * Coordinates two players in one window: a single-song editor (`_song`, drawn by `Waveform`) and a
 * multi-stem mixer (`Mixer`, owned by `_stems`). `_mixSelected` decides which one is shown and
 * which one may sound. Change notifications from every model go through `QueueRefresh`, which
 * coalesces them into one `RefreshAll`. `RefreshAll` pushes model state into the controls while
 * `_updating` is set, so the controls' own change handlers ignore that echo. Playhead motion runs
 * in `OnFrame`, which is attached to the render loop only while either player is playing. Session
 * state goes to `RecentSessions` on a 30-second timer, before another song loads, when a
 * separation finishes and on closing, and `OpenRecent` reads it back.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using StemCellResearch.Controls;
using StemCellResearch.Models;
using StemCellResearch.Views;
namespace StemCellResearch;

/// <summary>The Song Editor and the Studio Stem Mixer talk to different player
/// objects, but the session restore, recent list, YouTube downloader and stem
/// separation still have one owner here.</summary>
public partial class MainWindow
{
    /// <summary>Deepest waveform zoom.</summary>
    private const double MaxZoom = 1024;

    /// <summary>
    /// Lower-case extensions with a leading dot, because `IsAudio` lower-cases the dropped file's
    /// extension before looking it up. The Open dialog's filter lists the same formats in its own
    /// string, so adding a format means changing both places.
    /// </summary>
    private static readonly string[] AudioExtensions =
        [".wav", ".aif", ".aiff", ".mp3", ".m4a", ".flac", ".ogg", ".aac", ".wma", ".opus"];

    /// <summary>Song properties that change on every frame of playback.</summary>
    private static readonly HashSet<string> PerFrameProperties = ["Playhead", "MeterLeft", "MeterRight"];

    /// <summary>
    /// Semi-transparent white for the part of a progress-filled button not yet reached; `PaintFill`
    /// puts it to the right of the accent stop.
    /// </summary>
    private static readonly Color FillEmpty = Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// The Song Editor's model; `Waveform` and the editor practice panel both point at this same
    /// instance.
    /// </summary>
    private readonly SongModel _song = new();
    /// <summary>
    /// Owns the separation work, the stem names and files, and the mixer that plays them.
    /// </summary>
    private readonly StemSeparation _stems = new();
    private readonly AudioDownloader _downloader = new();
    /// <summary>
    /// One entry per stem name. Only `RebuildRowsIfNeeded` fills it, and it always holds the same
    /// rows as `TrackRows.Children`.
    /// </summary>
    private readonly Dictionary<string, TrackRow> _rows = [];
    /// <summary>
    /// Reads through `_stems` on every access rather than keeping its own reference.
    /// </summary>
    private StemMixer Mixer => _stems.Mixer;

    /// <summary>
    /// True while the Studio Stem Mixer tab is active. It picks the visible panel, which player
    /// Space, Back, Ctrl+L and the zoom keys act on, and what `CaptureSession` records as the tab
    /// to reopen.
    /// </summary>
    private bool _mixSelected;
    /// <summary>
    /// False until the constructor's last steps, so handlers fired by `InitializeComponent` setting
    /// initial values return early, and `RefreshAll` does nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while code writes values into controls, so slider, toggle and radio handlers don't send
    /// those values back into the models. The zoom sync methods save and restore it because they
    /// can run inside `RefreshAll`, which has already set it.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// True from the moment a refresh is queued until it runs; further requests in between are
    /// dropped.
    /// </summary>
    private bool _refreshQueued;

    /// <summary>
    /// Waveform zoom factor: 1 shows the whole song, and it is kept in [1, `MaxZoom`].
    /// </summary>
    private double _zoom = 1;
    /// <summary>
    /// Waveform scroll as a fraction from 0 to 1 of the scrollable range, not of the song; see
    /// `ShowTime` for how it maps to a time.
    /// </summary>
    private double _scroll;
    /// <summary>Whether OnFrame is subscribed to the render loop; only while
    /// audio is actually running.</summary>
    private bool _framesOn;

    /// <summary>Build only when the file or stem count changes.</summary>
    private string _rowsKey = "";

    /// <summary>Session state is small, but a force kill can't wait for Closing.</summary>
    private readonly DispatcherTimer _sessionSaver =
        new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>One rendered track row. Keeping the controls named avoids a
    /// tree search every refresh.</summary>
    private sealed class TrackRow
    {
        /// <summary>
        /// Stem name; also the key in `_rows` and in the mixer's mute, solo, volume and error
        /// lookups.
        /// </summary>
        public required string Name;
        public required Grid Root;
        public required StemLaneView Lane;
        public required ToggleButton Mute, Solo;
        public required Slider Volume;
        /// <summary>
        /// `Status` occupies the same grid cell as `Controls` and is shown instead of it until the
        /// stem's file exists. `Error` sits in the row below.
        /// </summary>
        public required TextBlock Percent, Status, Error;
        /// <summary>
        /// The middle grid holding mute, solo, lane, volume and More; `RefreshRows` toggles its
        /// visibility as a whole.
        /// </summary>
        public required FrameworkElement Controls;
        public required Button More;
    }

    /// <summary>
    /// Wiring order matters. Event subscriptions come first and `_ready` is set last, so nothing
    /// that fires during setup runs a refresh against half-built state. A single `RefreshAll` then
    /// brings every control into line.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Fixed text shown in the window; nothing else reads it.
        VersionText.Text = "v4.0";
        Waveform.Model = _song;
        // The practice panel binds Speed, Pitch, BPM and the loop toggle
        // itself; pointing it at the real models avoids writing a second
        // set of properties just to forward them.
        EditorPractice.DataContext = _song;
        // The stems practice panel binds straight to the mixer, just as the editor's binds to
        // `_song`.
        StemsPractice.DataContext = Mixer;
        // Runs while `_ready` is false, so the new buttons' `Checked` handlers can't change
        // `_stems.Layout` during setup; `RefreshEditor` later checks the right one.
        BuildLayoutButtons();

        // Property cascades are batched. The waveform already has a direct
        // playhead channel and should not also redraw on every frame.
        foreach (INotifyPropertyChanged model in new INotifyPropertyChanged[] { _song, _stems, Mixer, _downloader })
            model.PropertyChanged += (sender, e) =>
            {
                // Skips only `_song`'s playhead and meter changes. Any other property of any of
                // the four models queues a full refresh, which would otherwise happen on every
                // frame of playback.
                if (sender == _song && e.PropertyName is { } property && PerFrameProperties.Contains(property)) return;
                QueueRefresh();
            };
        // The row set is rebuilt at once, so the queued refresh that follows finds rows to fill.
        _stems.TracksChanged += () => { RebuildRowsIfNeeded(); QueueRefresh(); };
        Mixer.LevelsChanged += QueueRefresh;
        // A newly loaded source starts unzoomed and scrolled to the start, and the editor tab
        // comes forward to show it.
        _song.SourceChanged += () => { SetZoom(1, 0); SelectEditor(); };

        // These events are reached through the type name, so one handler serves every lane; a
        // zoom, scroll or loop change in any lane redraws all of them.
        StemLaneView.SharedChanged += RedrawLanes;
        StemLaneView.ViewChanged += OnLaneViewChanged;
        // The gesture supplies a relative factor, so it is applied to the lanes' current zoom.
        StemLaneView.ZoomGesture += factor => LaneZoom(StemLaneView.Zoom * factor);
        // The waveform panned itself; recording the position keeps later `SetZoom` calls from
        // jumping back to an old scroll.
        Waveform.Panned += value =>
        {
            _scroll = value;
            SyncZoomControls();
        };
        Waveform.Scrubbing += _ => UpdateClock();
        // Gesture zoom never places locators; only the buttons and keyboard shortcuts do.
        Waveform.ZoomGesture += factor => ChangeZoom(_zoom * factor, placeMarkers: false);

        // Preview (tunnelling) key events reach the window before the focused control, so
        // shortcuts work whatever has focus.
        PreviewKeyDown += OnPreviewKeyDown;
        DragEnter += OnDragOver;
        DragOver += OnDragOver;
        DragLeave += (_, _) => SetDropHighlight(false);
        Drop += OnDrop;
        // The window handle exists only from here on, so the title-bar styling and the message
        // hook for the horizontal wheel are attached at this point.
        SourceInitialized += (_, _) =>
        {
            DarkTitleBar.Apply(this);
            var source = System.Windows.Interop.HwndSource.FromHwnd(
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);
        };

        // Saved stems are restored after the window has loaded, and focus is cleared so no control
        // starts out focused.
        Loaded += (_, _) =>
        {
            _stems.RestoreOnLaunch();
            Keyboard.ClearFocus();
        };

        // Periodic save; together with `Closing` this limits what a hard kill can lose to about 30
        // seconds.
        _sessionSaver.Tick += (_, _) => CaptureSession();
        _sessionSaver.Start();
        // Queued onto the window's dispatcher rather than run inline inside whatever raised the
        // change.
        RecentSessions.Changed += () => Dispatcher.BeginInvoke(new Action(RebuildRecent));
        RebuildRecent();

        // Order matters: the session is captured while both players still hold their state, and
        // only then is separation cancelled and the players disposed.
        Closing += (_, _) =>
        {
            CaptureSession();    // don't lose what the current song had reached
            _stems.Cancel();
            _song.Dispose();
            Mixer.Dispose();
        };

        // The slider is set under `_updating`, so `Volume_ValueChanged` doesn't write the same
        // value back.
        _updating = true;
        VolumeSlider.Value = _song.Volume;
        _updating = false;
        // From here on handlers act and refreshes run; the first `RefreshAll` syncs every control.
        _ready = true;
        RefreshAll();
    }

    /// <summary>
    /// Nothing redraws directly here; the `Status` change reaches the screen through the
    /// property-change path and `QueueRefresh`.
    /// </summary>
    public void ShowError(string message) => _song.Status = "Something went wrong: " + message;

    // ---- Switching between the two players ----

    /// <summary>Switch to the Studio Stem Mixer. The Song Editor stops so only
    /// one player is heard.</summary>
    private void SelectMix()
    {
        // Stopping the editor first guarantees that only one player is heard once the mixer tab is
        // active.
        if (_song.Playing) _song.Stop();
        _mixSelected = true;
        RefreshAll();
    }

    /// <summary>
    /// Pauses rather than stops the mixer, and does so unconditionally.
    /// </summary>
    private void SelectEditor()
    {
        Mixer.Pause();
        _mixSelected = false;
        RefreshAll();
    }

    /// <summary>
    /// `RefreshAll` also sets the tab's `IsChecked`. By then `_mixSelected` already matches, so
    /// this handler does nothing and can't loop back into another refresh.
    /// </summary>
    private void EditorTab_Checked(object sender, RoutedEventArgs e)
    {
        if (_ready && _mixSelected) SelectEditor();
    }

    /// <summary>
    /// Same guard as the editor tab: it acts only when the tab really changes.
    /// </summary>
    private void StemsTab_Checked(object sender, RoutedEventArgs e)
    {
        if (_ready && !_mixSelected) SelectMix();
    }

    // ---- Opening ----

    private void OpenSong()
    {
        // No second dialog while the song model is busy.
        if (_song.Busy) return;
        var dialog = new OpenFileDialog
        {
            Title = "Open Song",
            Filter = "Audio files|*.wav;*.aif;*.aiff;*.mp3;*.m4a;*.flac;*.ogg;*.aac;*.wma;*.opus|All files|*.*",
        };
        // `ShowDialog` returns a nullable bool, so only an explicit true (OK) loads the file.
        if (dialog.ShowDialog(this) == true)
            LoadSong(dialog.FileName);
    }

    /// <summary>
    /// The outgoing song's state is captured before `Load` replaces it, and the editor tab is
    /// selected so the new song is what's shown. The null second argument means no saved state is
    /// passed, unlike `OpenRecent`.
    /// </summary>
    private void LoadSong(string path)
    {
        CaptureSession();
        SelectEditor();
        _song.Load(path, null);
    }

    /// <summary>Whether loaded stems came from the song currently in the editor. Saved
    /// stems of a *different* song must never be captioned with it.</summary>
    private bool StemsBelongToSong => _song.SourcePath != null && _stems.SongPath != null
                                      && string.Equals(Path.GetFullPath(_song.SourcePath),
                                                       Path.GetFullPath(_stems.SongPath),
                                                       StringComparison.OrdinalIgnoreCase);

    /// <summary>Remember where each tab had reached.</summary>
    private void CaptureSession()
    {
        // Runs from the timer, before loads, after separation and on closing; any exception is
        // swallowed so a failed save can't interrupt those paths.
        try
        {
            // Stems count as worth saving only if they have audio, aren't mid-separation and have
            // a folder on disk.
            bool mixReady = Mixer.Duration > 0 && !_stems.Separating && _stems.OutputFolder is not null;
            // Stems belong to a song; never pair one song with another song's stems.
            bool belongs = StemsBelongToSong;
            // The song counts as worth saving only once it has a path, has finished loading and
            // has a positive duration.
            bool songReady = _song.SourcePath is not null && !_song.Busy && _song.Duration > 0;

            // The editor entry is keyed by the song path with no stem folder. The lambda fills in
            // the stored record.
            if (songReady)
                RecentSessions.Upsert(_song.SourcePath!, null, song =>
                {
                    song.Title = _song.FileName;
                    song.SongPath = _song.SourcePath;
                    song.Song = _song.CaptureState();
                    song.SongVolume = _song.Volume;
                    // Reopening lands on the mixer only if the mixer tab was active and the stems
                    // are ready and belong to this song.
                    song.ShowStems = _mixSelected && mixReady && belongs;
                }, true);

            // A second entry, keyed by song path and stem folder, is written when stems are ready.
            // Stems from a different song are saved only while the mixer tab is showing them.
            if (mixReady && (_mixSelected || belongs))
                RecentSessions.Upsert(_stems.SongPath, _stems.OutputFolder!, session =>
                {
                    // An existing title is kept. A new one prefers the stems' song name and falls
                    // back to the folder name.
                    if (session.Title.Length == 0)
                        session.Title = _stems.MixSongName ?? Path.GetFileName(_stems.OutputFolder);
                    // Only fills a missing song path and never overwrites one already stored.
                    session.SongPath ??= _stems.SongPath;
                    session.StemFolder = _stems.OutputFolder;
                    session.StemCount = _stems.Names.Length;
                    session.Mix = Mixer.Capture();
                    // With no usable editor song, this entry can only be shown on the mixer tab.
                    if (!songReady) session.ShowStems = true;
                }, true);
        }
        catch { }   // a failed save shouldn't surface as an error
    }

    /// <summary>
    /// `async void` because it is called from click handlers; everything after the `await`
    /// continues on the UI thread.
    /// </summary>
    private async void OpenRecent(RecentSession entry)
    {
        // Opening another song while separating is refused with a status message rather than
        // cancelling the work.
        if (_stems.Separating)
        {
            _song.Status = "Wait for the separation to finish (or press Stop) before opening another song.";
            return;
        }
        // `CanOpen` false means the entry is shown but can't be loaded. The message goes to both
        // status lines, since the home screen shows `EmptyStatus`.
        if (!entry.CanOpen)
        {
            _song.Status = $"“{entry.Title}” was moved or deleted, so it can’t be reopened.";
            EmptyStatus.Text = _song.Status;
            return;
        }

        // Same rule as `LoadSong`: save the current song before replacing it, then silence both
        // players.
        CaptureSession();       // don't lose what the current song had reached
        Mixer.Pause();
        if (_song.Playing) _song.Stop();

        // The song part and the stems part of an entry are restored separately; either can exist
        // without the other.
        if (entry.SongExists)
        {
            SelectEditor();
            _song.Load(entry.SongPath!, entry.Song);
            _song.Volume = entry.SongVolume;
            // Guarded so the slider update doesn't write the same volume back through
            // `Volume_ValueChanged`.
            _updating = true;
            VolumeSlider.Value = _song.Volume;
            _updating = false;
        }

        bool restoredStems = false;
        // Read before the stems load: the periodic save may rewrite the entry meanwhile.
        var (savedMix, showStems) = (entry.Mix, entry.ShowStems);
        // The saved mix is applied only when the stem set actually opened, so it never lands on
        // stems that failed to load.
        if (entry.StemsExist)
        {
            // While awaiting, the 30-second saver can run `CaptureSession`; that is why `savedMix`
            // and `showStems` were copied above.
            restoredStems = await _stems.OpenSetAsync(entry.StemFolder!);
            if (restoredStems && savedMix is { } mix)
                Mixer.Restore(mix);
        }

        // The mixer tab comes forward when stems were restored and either the entry was saved on
        // that tab or there is no song to show instead.
        if (restoredStems && (showStems || !entry.SongExists))
        {
            StemsTab.IsChecked = true;
            SelectMix();
        }

        // Touch it so the list reflects when it was last opened.
        RecentSessions.Upsert(entry.SongPath, entry.StemFolder, _ => { }, true);
        // The final refresh picks up every model change made above in one pass.
        RefreshAll();
    }

    /// <summary>
    /// The home list shows the six most recent entries; the Recent menu (`Recent_Click`) shows up
    /// to twelve.
    /// </summary>
    private void RebuildRecent()
    {
        RecentList.Children.Clear();
        var items = RecentSessions.Items.Take(6).ToList();
        foreach (var entry in items)
            RecentList.Children.Add(RecentRow(entry));

        // The home panel is hidden when there are no entries, and so is the header button, since
        // both read the same list.
        RecentPanel.Visibility = Vis(items.Count > 0);
        RecentButton.Visibility = Vis(RecentSessions.Items.Count > 0);
        // The recent list already offers the last stems, so the separate
        // button stays hidden while it has entries.
        LastStemsButton.Tag = items.Count > 0 ? "hidden" : null;

        // The constructor calls this before `_ready` is set, so the refresh is skipped there.
        if (_ready) RefreshAll();
    }

    /// <summary>
    /// `DockPanel` docks children in the order they are added. The icon goes left, then remove and
    /// time go right (time ends up just left of remove), and the title/summary stack, added last,
    /// fills what remains.
    /// </summary>
    private UIElement RecentRow(RecentSession entry)
    {
        var icon = new TextBlock
        {
            Style = (Style)FindResource("Icon"), FontSize = 16,
            Margin = new Thickness(0, 0, 12, 0),
            Text = entry.StemsExist ? "\uE81E" : "\uE8D6",
            // Not AccentSoft: that's a dark tinted fill, useless as an icon colour.
            Foreground = (Brush)FindResource(entry.CanOpen ? "Accent" : "TextTertiary"),
        };
        var title = new TextBlock { Text = entry.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var detail = new TextBlock { Text = entry.Summary, Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
        var when = new TextBlock { Text = entry.When, Style = (Style)FindResource("Caption"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(title);
        text.Children.Add(detail);
        var remove = new Button { Style = (Style)FindResource("BorderlessButton"), Content = "\uE711", FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 10, Foreground = (Brush)FindResource("TextTertiary"), Margin = new Thickness(8, 0, 0, 0), ToolTip = "Remove from this list (the files are kept)", VerticalAlignment = VerticalAlignment.Center };
        // Marking `Click` handled stops it bubbling to the surrounding row button's `Click`
        // handler, which would otherwise open the entry being removed.
        remove.Click += (_, e) => { e.Handled = true; RecentSessions.Remove(entry); };
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(remove, Dock.Right);
        DockPanel.SetDock(when, Dock.Right);
        row.Children.Add(icon);
        row.Children.Add(remove);
        row.Children.Add(when);
        row.Children.Add(text);
        var button = new Button
        {
            Content = row,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 8, 8, 8),
            Margin = new Thickness(0, 0, 0, 6),
            ToolTip = entry.SongPath ?? entry.StemFolder,
            // Not Enabled: a disabled button forwards every wheel event to its
            // parent, and scrolling over the list couldn't scroll it.
            Opacity = entry.CanOpen ? 1 : 0.6,
        };
        // Each row captures its own entry, so a later `RebuildRecent` doesn't change which entry a
        // live row opens.
        button.Click += (_, _) => OpenRecent(entry);
        return button;
    }

    /// <summary>Everything that's been opened lately, including the ones dropped
    /// off the home screen's list.</summary>
    private void Recent_Click(object sender, RoutedEventArgs e)
    {
        // Built fresh each time the button is clicked, so it always reflects the current list.
        var menu = new ContextMenu { PlacementTarget = RecentButton, Placement = PlacementMode.Bottom };
        foreach (var entry in RecentSessions.Items.Take(12))
        {
            var header = new StackPanel();
            header.Children.Add(new TextBlock { Text = entry.Title, FontWeight = FontWeights.SemiBold });
            // Same summary and time as the home rows, joined on one dimmed line.
            header.Children.Add(new TextBlock { Text = entry.Summary + "  ·  " + entry.When, FontSize = 11.5, Opacity = 0.7 });
            // Entries that can't be opened are shown disabled here. The home rows instead stay
            // enabled and only dim.
            var item = new MenuItem { Header = header, IsEnabled = entry.CanOpen };
            item.Click += (_, _) => OpenRecent(entry);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // ---- The home screen ----

    private void OpenSong_Click(object sender, RoutedEventArgs e) => OpenSong();

    private void YouTube_Click(object sender, RoutedEventArgs e) => ShowYouTube();

    private void LastStems_Click(object sender, RoutedEventArgs e) => SelectMix();

    /// <summary>
    /// With no song open this button opens one. Otherwise it returns to the editor, where
    /// separation starts.
    /// </summary>
    private void StemsEmpty_Click(object sender, RoutedEventArgs e)
    {
        if (_song.SourcePath is null) { OpenSong(); return; }
        EditorTab.IsChecked = true;
        SelectEditor();
    }

    /// <summary>
    /// Modal dialog; an imported file goes through `LoadSong`, so the current session is saved
    /// first.
    /// </summary>
    private void ShowYouTube()
    {
        var window = new YouTubeWindow(_downloader) { Owner = this };
        window.Imported += path => LoadSong(path);
        window.ShowDialog();
    }

    // ---- Loading ----

    private static bool IsAudio(string path) =>
        AudioExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Dropping a file onto the window loads it.</summary>
    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Accepts any file drop while dragging; the audio check happens only at drop time, so a
        // rejected file still gets a status message.
        bool ok = e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        SetDropHighlight(ok);
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        SetDropHighlight(false);
        // Only the first dropped file is used; an empty or non-file payload does nothing.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        string path = paths[0];
        // The check is by extension only (see `IsAudio`).
        if (IsAudio(path)) LoadSong(path);
        else _song.Status = $"“{Path.GetFileName(path)}” isn’t an audio file. Drop a WAV, AIFF or MP3.";
    }

    private void SetDropHighlight(bool on)
    {
        // Highlighted, the outline uses the accent brushes. Otherwise it falls back to a faint
        // white stroke and no fill.
        DropOutline.Stroke = on ? (Brush)FindResource("Accent") : new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
        DropOutline.Fill = on ? (Brush)FindResource("AccentSoft") : Brushes.Transparent;
    }

    // ---- Waveform zoom ----

    private void SetZoom(double zoom, double scroll)
    {
        // Both values are clamped here, so callers may pass anything: a zoom of 0.5 becomes 1 and
        // a scroll of -0.2 becomes 0.
        _zoom = Math.Clamp(zoom, 1, MaxZoom);
        _scroll = Math.Clamp(scroll, 0, 1);
        Waveform.SetView(_zoom, _scroll);
        Waveform.RefreshCursor();
        SyncZoomControls();
    }

    /// <summary>
    /// Scrolls, without changing zoom, so that `time` sits in the middle of the view where
    /// possible. The scroll fraction is (f − span/2) / (1 − span), where f is time/duration and
    /// span is 1/zoom. At zoom 4, a time halfway through gives (0.5 − 0.125) / 0.75 = 0.5, centred.
    /// A time at 10% gives a negative value that is clamped to 0, so the view stays at the start.
    /// </summary>
    private void ShowTime(double time)
    {
        if (_song.Duration <= 0) return;
        double fraction = Math.Min(1, Math.Max(0, time / _song.Duration));
        double span = 1 / _zoom;
        SetZoom(_zoom, _zoom <= 1 ? 0 : Math.Min(1, Math.Max(0, (fraction - span / 2) / (1 - span))));
    }

    /// <summary>Zoom around the time currently displayed. The zoom buttons
    /// also place locators there; gestures and the slider don't.</summary>
    private void ChangeZoom(double value, bool placeMarkers)
    {
        // Reads the time shown before `_zoom` changes, then lets `ShowTime` centre that same time
        // at the new zoom, so zooming doesn't lose the place.
        if (_song.Duration <= 0) return;
        double shown = Math.Min(_song.Duration, Math.Max(0, Waveform.DisplayedTime));
        _zoom = Math.Clamp(value, 1, MaxZoom);
        ShowTime(shown);
        // Locators are placed only for button and keyboard zoom.
        if (placeMarkers) _song.PlaceZoomLocators(shown, _zoom);
    }

    /// <summary>
    /// The slider works on log2 of the zoom: 1× is 0, 2× is 1 and `MaxZoom` 1024 is 10. So one
    /// slider step means one doubling.
    /// </summary>
    private void SyncZoomControls()
    {
        bool was = _updating;
        _updating = true;
        ZoomSlider.Value = Math.Log2(_zoom);
        _updating = was;

        // Below 10× one decimal is shown (for example "1.5×"); from 10× up, a whole number
        // ("16×").
        ZoomText.Text = _zoom < 10 ? $"{_zoom:0.#}×" : $"{_zoom:0}×";
        ZoomOutButton.IsEnabled = _zoom > 1;
        ZoomInButton.IsEnabled = _zoom < MaxZoom;
        FitButton.IsEnabled = _zoom > 1;
    }

    /// <summary>
    /// Each press doubles or halves the zoom; `ChangeZoom` clamps the result, so pressing at 1024×
    /// or at 1× has no further effect.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ChangeZoom(_zoom * 2, placeMarkers: true);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ChangeZoom(_zoom / 2, placeMarkers: true);
    private void ZoomFit_Click(object sender, RoutedEventArgs e) => ChangeZoom(1, placeMarkers: true);

    /// <summary>
    /// The slider value is an exponent, so 3 means 2³ = 8×.
    /// </summary>
    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _updating) return;
        // Dragging the slider over a thousand positions would litter the
        // song with that many markers.
        ChangeZoom(Math.Pow(2, e.NewValue), placeMarkers: false);
    }

    // ---- Editing tools ----

    private void ClearLoop_Click(object sender, RoutedEventArgs e) => _song.ClearLoop();

    /// <summary>
    /// Shared by both tool radio buttons; whichever one fires, the state is read from `SelectTool`.
    /// </summary>
    private void Tool_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready || _updating) return;
        _song.SelectPassage = SelectTool.IsChecked == true;
    }

    private void LoopToggle_Click(object sender, RoutedEventArgs e)
    {
        _song.ToggleLoop();
    }

    /// <summary>
    /// Silences the mixer and brings the editor tab forward before playing.
    /// </summary>
    private void PlayEditor()
    {
        SelectEditor();
        _song.PlayFromLoop();
    }

    /// <summary>
    /// Acts as a toggle: it stops when playing, and otherwise starts only if the song can play.
    /// </summary>
    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_song.Playing) { _song.Stop(); return; }
        if (_song.CanPlay) PlayEditor();
    }

    /// <summary>Back goes to where playback would start. With Loop on that is
    /// the loop's own start.</summary>
    private void ReturnToStart()
    {
        // The two players take different units. `Mixer.Seek` gets the loop start (or 0) as it
        // stands, while `_song.Seek` gets a fraction, the start divided by duration. For example,
        // a loop at 30 s in a 120 s song seeks to 0.25.
        if (_mixSelected)
        {
            if (Mixer.Duration > 0) Mixer.Seek(Mixer.LoopEnabled ? (Mixer.LoopRange?.Start ?? 0) : 0);
        }
        else
        {
            if (_song.Duration <= 0) return;
            double start = _song.LoopEnabled ? _song.LoopStart : 0;
            _song.Seek(start / _song.Duration);
            // Scrolls the waveform so the new start is visible when zoomed in.
            ShowTime(start);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ReturnToStart();

    private void Mute_Click(object sender, RoutedEventArgs e) => _song.ToggleMute();

    /// <summary>
    /// `_updating` blocks the echo when `RefreshEditor` or `OpenRecent` set the slider from the
    /// model.
    /// </summary>
    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_ready && !_updating) _song.Volume = e.NewValue;
    }

    /// <summary>
    /// `async void` exists only to adapt the click signature; the work is in `ExportSong`, which
    /// Ctrl+E also awaits.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e) => await ExportSong();

    private async Task ExportSong()
    {
        // Export needs a playable song with a source path; otherwise it returns silently.
        if (!_song.CanPlay || _song.SourcePath is null) return;
        var dialog = new SaveFileDialog
        {
            Title = "Export Audio",
            FileName = Path.GetFileNameWithoutExtension(_song.SourcePath) + " - Stem Cell Research.wav",
            Filter = "WAV audio|*.wav|AIFF audio|*.aiff|MP3 audio|*.mp3",
            AddExtension = true,
        };
        // The chosen path, with its extension, is passed on to the song model as it stands.
        if (dialog.ShowDialog(this) == true)
            await _song.ExportAsync(dialog.FileName);
    }

    // ---- Song Editor separation controls ----

    /// <summary>Built from StemLayout.All so the buttons can't drift out of
    /// step with the layouts the engine recognises.</summary>
    private void BuildLayoutButtons()
    {
        // The buttons carry their `StemLayout` in `Tag`. `RefreshEditor` matches them against
        // `_stems.Layout` by reference, so the current layout must be one of the `StemLayout.All`
        // instances.
        LayoutButtons.Children.Clear();
        foreach (var layout in StemLayout.All)
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("Segment"),
                GroupName = "Layout",
                Content = layout.Title,
                Tag = layout,
                Padding = new Thickness(11, 4, 11, 4),
            };
            button.Checked += (_, _) =>
            {
                // Ignored during setup and while `RefreshEditor` checks the button for the current
                // layout.
                if (_ready && !_updating && button.Tag is StemLayout selected)
                    _stems.Layout = selected;
            };
            LayoutButtons.Children.Add(button);
        }
    }

    /// <summary>
    /// Rebuilt on each click, so the check marks show the current format.
    /// </summary>
    private void FormatPicker_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = FormatPicker, Placement = PlacementMode.Bottom };

        var mp3 = new MenuItem { Header = "MP3", IsChecked = _stems.UseMp3 };
        mp3.Click += (_, _) => _stems.UseMp3 = true;

        var wav = new MenuItem { Header = "Lossless WAV", IsChecked = !_stems.UseMp3 };
        wav.Click += (_, _) => _stems.UseMp3 = false;

        menu.Items.Add(mp3);
        menu.Items.Add(wav);
        menu.Items.Add(new Separator());

        // The header says whether a key is stored without showing it.
        var settings = new MenuItem { Header = MvSep.HasKey ? "MVSep API Key… (saved)" : "MVSep API Key…" };
        settings.Click += (_, _) => EditMvSepKey();
        menu.Items.Add(settings);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Choosing the server when none is configured opens the settings dialog first. If it is still
    /// unconfigured afterwards, the server stays disabled, and `RefreshAll` (via `RefreshEditor`)
    /// flips the radio buttons back to the PC.
    /// </summary>
    private void RunOn_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready || _updating) return;

        if (sender == RunOnServer)
        {
            if (!StemServer.IsConfigured) new ServerSettingsWindow { Owner = this }.ShowDialog();
            StemServer.Enabled = StemServer.IsConfigured;
        }
        else StemServer.Enabled = false;

        RefreshAll();
    }

    /// <summary>
    /// The dialog may change the configuration, so the run-on choice is re-evaluated afterwards.
    /// </summary>
    private void ServerSettings_Click(object sender, RoutedEventArgs e)
    {
        new ServerSettingsWindow { Owner = this }.ShowDialog();
        RefreshAll();
    }

    private void StopSeparation_Click(object sender, RoutedEventArgs e) => StopSeparation();

    /// <summary>Stop whichever tab is separating. Both Stop buttons stay
    /// disabled until the work has actually wound down.</summary>
    private void StopSeparation()
    {
        // Both buttons are disabled at once, and `RefreshEditor` re-enables them only when
        // `_stems.Working` turns false, so Stop can't be pressed twice while cancelling.
        if (!_stems.Working) return;
        SeparateStopButton.IsEnabled = false;
        StemsStopButton.IsEnabled = false;
        _stems.Cancel();
    }

    /// <summary>
    /// True only when the dialog closed with OK; cancelling returns false.
    /// </summary>
    private bool EditMvSepKey() =>
        new MvSepKeyWindow { Owner = this }.ShowDialog() == true;

    /// <summary>
    /// Gathers what the separation needs from the editor, then hands it to `_stems` with a callback
    /// that runs on completion.
    /// </summary>
    private void StartSeparation(bool selectionOnly)
    {
        if (_song.Busy || _stems.Separating) return;
        string? decoded = _song.DecodedPath;
        if (decoded is null || _song.SourcePath is null) return;
        // A cloud layout needs a key; if none is stored, the key dialog opens and a cancel aborts
        // the separation.
        if (_stems.Layout.IsCloud && !MvSep.HasKey && !EditMvSepKey()) return;

        (double Start, double End)? selection = null;
        // Separating a selection needs a marked passage and keeps the Select tool on; separating
        // the whole song switches it off.
        if (selectionOnly)
        {
            if (_song.SelectedPassage is not { } passage)
            {
                _song.Status = "Select a passage first: choose Select, then drag across the waveform.";
                return;
            }
            _song.SelectPassage = true;
            selection = passage;
        }
        else _song.SelectPassage = false;

        // The editor stops so it isn't playing while the work runs.
        if (_song.Playing) _song.Stop();

        // A snapshot of the editor's practice settings, stored with the separation, including the
        // passage bounds as a two-element array when separating a selection.
        var practice = new StemPractice
        {
            Song = Path.GetFileName(_song.SourcePath),
            SourcePath = _song.SourcePath,
            SelectionArray = selection is { } range ? new[] { range.Start, range.End } : null,
            OriginalBpm = _song.SourceBpm,
            TargetBpm = _song.TargetBpm,
            Semitones = _song.Semitones,
            FineCents = _song.FineCents,
            KeyEstimate = _song.KeyEstimate,
        };

        // The inline progress fill is shown only when the server handles this layout.
        if (StemServer.Handles(_stems.Layout)) BeginFill(selectionOnly);

        // Decoded audio is separated, not the original file.
        _stems.Separate(decoded, practice.Song, practice, () =>
        {
            // The completion switches to the mixer only if the editor still holds the same decoded
            // file. If another song was loaded meanwhile, the user stays put. Either way the
            // session is captured.
            if (_song.DecodedPath == decoded)
            {
                StemsTab.IsChecked = true;
                SelectMix();
            }
            CaptureSession();
        });
    }

    // ---- Inline progress ----

    private DispatcherTimer? _fillTimer;
    /// <summary>
    /// Non-null exactly while a button is showing a progress fill; `RefreshEditor` uses this to
    /// keep the other separate button disabled.
    /// </summary>
    private Button? _fillButton;
    private TextBlock? _fillText;

    /// <summary>Progress rendered directly into the button the user pressed.
    /// Left-to-right, accent colour, smoothly eased between the server's
    /// startup updates so it never jumps.</summary>
    private double _fillShown;
    /// <summary>
    /// Clears any earlier fill first, so only one timer and one painted button exist at a time. The
    /// pressed button stops taking clicks until `EndFill`.
    /// </summary>
    private void BeginFill(bool selection)
    {
        EndFill();
        _fillButton = selection ? SeparateSelectionButton : SeparateWholeButton;
        _fillText = selection ? SeparateSelectionText : SeparateWholeText;
        _fillShown = 0;
        _fillButton.IsHitTestVisible = false;
        _fillButton.Foreground = Brushes.White;
        _fillText.Text = "Starting GPU…";
        PaintFill(0);

        // A 16 ms tick gives roughly 60 repaints a second for smooth easing.
        _fillTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _fillTimer.Tick += (_, _) =>
        {
            // The fill ends as soon as separation stops, whether it finished, failed or was
            // cancelled.
            if (!_stems.Separating) { EndFill(); RefreshAll(); return; }
            // With no startup progress reported, the target is the current value, so the fill
            // holds still.
            double target = StemServer.StartupProgress ?? _fillShown;
            // Each tick moves 8% of the remaining gap. Going from 0 toward 0.5, it reaches 0.04,
            // then about 0.077, and after about 28 ticks (roughly 0.45 s) 90% of the gap is
            // covered.
            _fillShown += (target - _fillShown) * 0.08;
            // The easing only approaches its target, so once the target is 1 the value snaps to 1
            // past 0.995.
            if (target >= 1 && _fillShown > 0.995) _fillShown = 1;
            // The text is set only when it differs, so full progress writes it once.
            if (_fillShown >= 1 && _fillText is { } text && text.Text != "Separating…") text.Text = "Separating…";
            PaintFill(_fillShown);
        };
        _fillTimer.Start();
    }

    /// <summary>
    /// Two pairs of stops meet at the same offset, which gives a hard edge instead of a blend. At
    /// 0.3 the button is accent from 0 to 0.3 and `FillEmpty` from 0.3 to 1. The brush is frozen,
    /// since a new one is built on every tick.
    /// </summary>
    private void PaintFill(double progress)
    {
        if (_fillButton is null) return;
        var accent = (Color)FindResource("AccentColor");
        double done = Math.Clamp(progress, 0, 1);
        var fill = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        fill.GradientStops.Add(new GradientStop(accent, 0));
        fill.GradientStops.Add(new GradientStop(accent, done));
        fill.GradientStops.Add(new GradientStop(FillEmpty, done));
        fill.GradientStops.Add(new GradientStop(FillEmpty, 1));
        fill.Freeze();
        _fillButton.Background = fill;
    }

    /// <summary>
    /// `ClearValue` drops the local background and foreground so the style's values apply again.
    /// Both labels are reset, whichever button was filling.
    /// </summary>
    private void EndFill()
    {
        _fillTimer?.Stop();
        _fillTimer = null;
        if (_fillButton is not null)
        {
            _fillButton.ClearValue(BackgroundProperty);
            _fillButton.ClearValue(ForegroundProperty);
            _fillButton.IsHitTestVisible = true;
        }
        SeparateWholeText.Text = "Separate Whole Song";
        SeparateSelectionText.Text = "Separate Selection";
        _fillButton = null;
        _fillText = null;
    }

    private void SeparateWhole_Click(object sender, RoutedEventArgs e) => StartSeparation(false);
    private void SeparateSelection_Click(object sender, RoutedEventArgs e) => StartSeparation(true);

    /// <summary>
    /// Opens the last output folder, or the stems root when there is none.
    /// </summary>
    private void ShowStemFolder_Click(object sender, RoutedEventArgs e) =>
        AppPaths.OpenFolder(_stems.OutputFolder ?? AppPaths.StemRoot);

    // ---- Studio Stem Mixer ----

    private void MixPlay_Click(object sender, RoutedEventArgs e)
    {
        // Selecting the mixer also stops the editor, so the toggle starts the mixer alone.
        SelectMix();
        if (Mixer.IsPlaying) Mixer.Pause(); else Mixer.PlayFromLoop();
    }

    /// <summary>Zoom the lanes, anchored so the playhead (or the loop's middle)
    /// stays put.</summary>
    private void LaneZoom(double zoom)
    {
        // Without audio there is nothing to zoom.
        double duration = Mixer.Duration;
        if (duration <= 0)
            return;

        // With a loop set, the anchor is its midpoint (a loop from 10 to 20 s anchors at 15 s);
        // otherwise it is the playback position.
        double anchor = Mixer.LoopEnabled && Mixer.LoopRange is { } loop ? (loop.Start + loop.End) / 2 : Mixer.Position;
        StemLaneView.ZoomAround(zoom, anchor, duration);
    }

    /// <summary>Zoom or scroll changed: every row redraws, not just one.</summary>
    private void OnLaneViewChanged()
    {
        // All lanes share one view, so every one redraws.
        foreach (var row in _rows.Values)
            row.Lane.Redraw();
        SyncLaneZoomControls();
    }

    /// <summary>
    /// Syncs the lane zoom and scroll controls from the shared lane view, guarding `_updating` the
    /// same way `SyncZoomControls` does.
    /// </summary>
    private void SyncLaneZoomControls()
    {
        double zoom = StemLaneView.Zoom;
        double duration = Mixer.Duration;
        double viewSpan = StemLaneView.ViewSpan(duration);
        bool was = _updating;
        _updating = true;
        LaneZoomSlider.Value = Math.Log2(zoom);
        // The scroll slider is the view start as a fraction of how far it can move. With 200 s of
        // audio and a 50 s view starting at 75 s, that is 75 / 150 = 0.5. When the view covers
        // everything, the slider stays at 0.
        LaneScrollSlider.Value = duration - viewSpan > 0
            ? StemLaneView.ViewStart / (duration - viewSpan) : 0;
        _updating = was;

        LaneZoomText.Text = zoom < 10 ? $"{zoom:0.#}×" : $"{zoom:0}×";
        LaneZoomOutButton.IsEnabled = zoom > 1;
        LaneZoomInButton.IsEnabled = zoom < StemLaneView.MaxZoom;
        LaneFitButton.IsEnabled = zoom > 1;

        // The "Viewing" line appears only when zoomed in on loaded audio.
        bool zoomed = zoom > 1 && duration > 0;
        LaneViewRow.Visibility = Vis(zoomed);
        LaneViewText.Text = "Viewing " + TimeFormat.Short(StemLaneView.ViewStart)
            + " – " + TimeFormat.Short(StemLaneView.ViewStart + viewSpan);
    }

    /// <summary>
    /// Each button first makes the mixer the active player, then zooms like the keyboard shortcuts.
    /// </summary>
    private void LaneZoomIn_Click(object sender, RoutedEventArgs e) { SelectMix(); LaneZoom(StemLaneView.Zoom * 2); }
    private void LaneZoomOut_Click(object sender, RoutedEventArgs e) { SelectMix(); LaneZoom(StemLaneView.Zoom / 2); }
    private void LaneZoomFit_Click(object sender, RoutedEventArgs e) { SelectMix(); LaneZoom(1); }

    private void LaneZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _updating) return;
        // Same exponent mapping as the waveform's zoom slider: slider value v means 2^v.
        LaneZoom(Math.Pow(2, e.NewValue));
    }

    private void LaneScroll_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _updating) return;
        double duration = Mixer.Duration;
        // The inverse of the mapping in `SyncLaneZoomControls`: 0.5 on a 200 s set with a 50 s
        // view starts the view at 75 s.
        StemLaneView.SetView(StemLaneView.Zoom, e.NewValue * (duration - StemLaneView.ViewSpan(duration)), duration);
    }

    /// <summary>Playback only moves the view when the playhead leaves it.</summary>
    private void TurnLanePage(double time)
    {
        // Nothing moves when unzoomed or when there is no audio.
        double zoom = StemLaneView.Zoom;
        double duration = Mixer.Duration;
        if (zoom <= 1 || duration <= 0) return;
        double start = StemLaneView.ViewStart;
        double span = StemLaneView.ViewSpan(duration);
        // Once the playhead leaves the view, the view restarts at the playhead itself. With a 30 s
        // view over 0–30 s, playing past 30 s moves it to start at that time.
        if (time > start + span || time < start)
            StemLaneView.SetView(zoom, time, duration);
    }

    /// <summary>
    /// Stop follows the same pattern: make the mixer active first, then act.
    /// </summary>
    private void MixStop_Click(object sender, RoutedEventArgs e) { SelectMix(); Mixer.Stop(); }

    private void MixLoop_Click(object sender, RoutedEventArgs e)
    {
        // The toggle's new state is read before `SelectMix`, because `SelectMix` runs
        // `RefreshAll`, which resets `IsChecked` from `Mixer.LoopEnabled` and that hasn't changed
        // yet.
        bool on = MixLoopToggle.IsChecked == true;
        SelectMix();
        Mixer.SetLoopEnabled(on);
    }

    /// <summary>
    /// Clearing the loop doesn't switch tabs; the mixer's change notifications refresh the display.
    /// </summary>
    private void MixClearLoop_Click(object sender, RoutedEventArgs e) => Mixer.ClearLoop();

    /// <summary>Rows are rebuilt only when the stem set changes; otherwise
    /// they are just refreshed.</summary>
    private void RebuildRowsIfNeeded()
    {
        // The key joins the stem names in order with whether rows are shown, so two names give
        // something like "a,b|True". Reordering, adding or removing a stem, or toggling row
        // display forces a rebuild.
        string key = string.Join(",", _stems.Names) + "|" + _stems.ShowsStemRows;
        // With an unchanged key the existing rows are kept, and only their values are refreshed.
        if (key == _rowsKey) { RefreshRows(); return; }
        _rowsKey = key;

        TrackRows.Children.Clear();
        _rows.Clear();
        // A rebuilt set starts with the lanes unzoomed and scrolled to the start.
        StemLaneView.SetView(1, 0, Mixer.Duration);

        // With stems hidden, the old rows are still cleared and nothing new is built.
        if (!_stems.ShowsStemRows)
            return;

        // Shorter lanes when there are more than four stems.
        double lane = _stems.Names.Length > 4 ? 44 : 56;
        // Rows are added in the order of `_stems.Names`.
        foreach (string name in _stems.Names)
        {
            var row = MakeRow(name, lane);
            _rows[name] = row;
            TrackRows.Children.Add(row.Root);
        }
        // New rows start empty; this fills them with the mixer's current values.
        RefreshRows();
    }

    /// <summary>
    /// Builds one stem's row: a two-row grid holding a name column plus controls, with an error
    /// line underneath. The controls are wired to the mixer by stem name.
    /// </summary>
    private TrackRow MakeRow(string name, double laneHeight)
    {
        string label = StemMixer.Capitalize(name);

        var root = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Name column, then the controls.
        var beside = new Grid();
        // A fixed 90-pixel name column; the error line's left margin of 90 lines it up under the
        // controls.
        beside.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        beside.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var nameCell = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        nameCell.Children.Add(new StemIcon(name) { Margin = new Thickness(0, 0, 8, 0) });
        nameCell.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
        beside.Children.Add(nameCell);

        var middle = new Grid();
        Grid.SetColumn(middle, 1);
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var switchStyle = (Style)FindResource("StemSwitch");
        var mute = new ToggleButton
        {
            Content = "M",
            Style = switchStyle,
            ToolTip = $"Mute {name}",
            Tag = new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x52)),
        };
        AutomationProperties.SetName(mute, "Mute " + name);
        // `IsChecked` is read before `SelectMix`, whose `RefreshAll` resets the toggle from the
        // mixer's current state. The same goes for solo below.
        mute.Click += (_, _) => { bool on = mute.IsChecked == true; SelectMix(); Mixer.SetMuted(name, on); };

        var solo = new ToggleButton
        {
            Content = "S",
            Style = switchStyle,
            ToolTip = $"Solo {name}",
            Margin = new Thickness(6, 0, 0, 0),
            Tag = new SolidColorBrush(Color.FromRgb(0x75, 0xE3, 0x94)),
        };
        AutomationProperties.SetName(solo, "Solo " + name);
        solo.Click += (_, _) => { bool on = solo.IsChecked == true; SelectMix(); Mixer.SetSoloed(name, on); };
        Grid.SetColumn(solo, 1);

        // Any interaction with a lane makes the mixer the active player.
        var lane = new StemLaneView
        {
            StemName = name,
            Stems = _stems,
            Height = laneHeight,
            Margin = new Thickness(10, 0, 10, 0),
            OnInteract = () => SelectMix(),
            ToolTip = "Click or drag to move all tracks together. With Loop on, drag to set the loop, or drag the green and orange handles (hold Alt for fine moves).",
        };
        Grid.SetColumn(lane, 2);

        // Volume runs from 0 to 1 and is shown as a percentage next to the slider.
        var volume = new Slider { Minimum = 0, Maximum = 1, Width = 84, Foreground = StemStyle.Color(name) };
        AutomationProperties.SetName(volume, label + " volume");
        var percent = new TextBlock
        {
            Style = (Style)FindResource("Mono"), Width = 36,
            TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
        };
        // Skipped while `RefreshRows` or a refresh sets the value; a user drag switches to the
        // mixer, sets the stem's volume and updates the percentage.
        volume.ValueChanged += (_, e) =>
        {
            if (_updating) return;
            SelectMix();
            Mixer.SetVolume(name, (float)e.NewValue);
            percent.Text = $"{e.NewValue * 100:0}%";
        };
        var volumeStack = new StackPanel { Orientation = Orientation.Horizontal, ToolTip = $"Adjust {name} playback volume" };
        volumeStack.Children.Add(volume);
        volumeStack.Children.Add(percent);
        Grid.SetColumn(volumeStack, 3);

        var more = new Button
        {
            Style = (Style)FindResource("IconButton"),
            Content = "\uE712",
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = $"Edit or export {name}",
        };
        AutomationProperties.SetName(more, "More for " + name);
        // Each row's menu is bound to its own stem name and anchored to its own button.
        more.Click += (_, _) => ShowTrackMenu(name, more);
        Grid.SetColumn(more, 4);

        middle.Children.Add(mute);
        middle.Children.Add(solo);
        middle.Children.Add(lane);
        middle.Children.Add(volumeStack);
        middle.Children.Add(more);

        beside.Children.Add(middle);

        // Shown in place of the controls until the stem has arrived.
        var status = new TextBlock
        {
            Style = (Style)FindResource("Mono"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 0),
        };
        // Shares column 1 with the controls grid; `RefreshRows` shows exactly one of the two.
        Grid.SetColumn(status, 1);
        beside.Children.Add(status);

        var error = new TextBlock
        {
            Style = (Style)FindResource("Caption"),
            Foreground = (Brush)FindResource("Warning"),
            Margin = new Thickness(90, 2, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // The error line sits in the row below and stays collapsed until the mixer reports an
        // error for this stem.
        Grid.SetRow(error, 1);
        root.Children.Add(beside);
        root.Children.Add(error);

        return new TrackRow { Name = name, Root = root, Lane = lane, Mute = mute, Solo = solo, Volume = volume, Percent = percent, Status = status, Error = error, Controls = middle, More = more };
    }

    /// <summary>
    /// No menu appears when the stem has no original file. The original's extension names the
    /// export item (upper case) and the saved file (lower case).
    /// </summary>
    private void ShowTrackMenu(string name, FrameworkElement anchor)
    {
        if (_stems.OriginalStem(name) is not { } original)
            return;
        string ext = Path.GetExtension(original).TrimStart('.').ToUpperInvariant();

        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };

        var open = new MenuItem { Header = "Open in Song Editor", IsEnabled = !_song.Busy };
        // The editor tab is checked first; `LoadSong` then captures the session and selects the
        // editor itself.
        open.Click += (_, _) => { EditorTab.IsChecked = true; LoadSong(original); };

        // Both export items are disabled while this stem is already exporting.
        var exportOriginal = new MenuItem { Header = $"Export Original {ext}…", IsEnabled = !_stems.ExportingStems.Contains(name) };
        exportOriginal.Click += (_, _) => ExportStem(name, practice: false, ext.ToLowerInvariant());

        var practiceExport = new MenuItem { Header = "Export Practice WAV…", IsEnabled = !_stems.ExportingStems.Contains(name) };
        practiceExport.Click += (_, _) => ExportStem(name, practice: true, "wav");

        menu.Items.Add(open);
        menu.Items.Add(new Separator());
        menu.Items.Add(exportOriginal);
        menu.Items.Add(practiceExport);
        menu.IsOpen = true;
    }

    private void ExportStem(string name, bool practice, string ext)
    {
        // The suggested file name combines the stem set's song name without its extension, the
        // capitalised stem name and an optional " - Practice" part. With a song of "Take.mp3" it
        // starts "Take - " and, for a practice export, ends " - Practice.wav".
        string song = _stems.MixSongName is { } loaded ? Path.GetFileNameWithoutExtension(loaded) + " - " : "";
        var dialog = new SaveFileDialog
        {
            Title = practice ? "Export Practice WAV" : "Export Original Stem",
            FileName = song + StemMixer.Capitalize(name) + (practice ? " - Practice." : ".") + ext,
            Filter = $"{ext.ToUpperInvariant()} audio|*." + ext,
            AddExtension = true,
        };
        // A cancelled dialog exports nothing.
        if (dialog.ShowDialog(this) != true)
            return;

        _stems.ExportStem(name, practice, dialog.FileName);
    }

    /// <summary>
    /// Writes mixer state into every row under `_updating`, so the slider and toggle handlers don't
    /// send it back to the mixer.
    /// </summary>
    private void RefreshRows()
    {
        _updating = true;
        foreach (var row in _rows.Values)
        {
            // A stem counts as finished once its file is present; until then the row shows its
            // download status instead of its controls.
            bool finished = _stems.StemFiles.ContainsKey(row.Name);
            row.Controls.Visibility = finished ? Visibility.Visible : Visibility.Collapsed;
            row.Status.Visibility = finished ? Visibility.Collapsed : Visibility.Visible;
            row.Status.Text = _stems.DownloadStatus(row.Name);

            row.Mute.IsChecked = Mixer.Muted.Contains(row.Name);
            row.Solo.IsChecked = Mixer.Soloed.Contains(row.Name);
            float vol = Mixer.Volume(row.Name);
            row.Volume.Value = vol;
            row.Percent.Text = $"{vol * 100:0}%";
            row.More.IsEnabled = !_stems.ExportingStems.Contains(row.Name);

            // The error line is shown only for stems with an entry in `TrackErrors`.
            bool failed = Mixer.TrackErrors.TryGetValue(row.Name, out string? error);
            row.Error.Text = error ?? "";
            row.Error.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;

            row.Lane.Redraw();
        }
        _updating = false;
    }

    /// <summary>
    /// Runs on every shared lane change: the clock, each lane and the loop label are brought up to
    /// date together.
    /// </summary>
    private void RedrawLanes()
    {
        UpdateMixClock();
        foreach (var row in _rows.Values)
            row.Lane.Redraw();
        MixLoopText.Text = MixLoopLabel();
    }

    /// <summary>The loop being dragged, else the mixer's loop.</summary>
    private string MixLoopLabel()
    {
        // Empty when looping is off. While a loop is being dragged, the draft shown in the lanes
        // takes precedence over the mixer's stored loop.
        if (!Mixer.LoopEnabled) return "";
        if ((StemLaneView.DraftLoop ?? Mixer.LoopRange) is not { } loop)
            return "Drag across any track to mark the loop.";
        return TimeFormat.Precise(loop.Start) + " – " + TimeFormat.Precise(loop.End);
    }

    /// <summary>
    /// `_framesOn` records whether `OnFrame` is subscribed, so it is added or removed once per
    /// change and never subscribed twice.
    /// </summary>
    private void UpdateFrameLoop()
    {
        bool on = _song.Playing || Mixer.IsPlaying;
        if (on == _framesOn) return;
        _framesOn = on;
        if (on) CompositionTarget.Rendering += OnFrame;
        else CompositionTarget.Rendering -= OnFrame;
    }

    private TimeSpan _lastFrame;
    private void OnFrame(object? sender, EventArgs e)
    {
        // A repeated rendering time means the same frame, so it is skipped.
        if (e is RenderingEventArgs rendering)
        {
            // Rendering can fire more than once per display frame.
            if (rendering.RenderingTime == _lastFrame) return;
            _lastFrame = rendering.RenderingTime;
        }
        // Once both players have stopped, the handler unsubscribes itself.
        if (!_song.Playing && !Mixer.IsPlaying) { UpdateFrameLoop(); return; }

        // Editor tab: the song advances, the meters and playhead update, and the clock follows.
        if (!_mixSelected)
        {
            if (!_song.Playing) return;
            _song.Tick();
            MeterLeft.Value = _song.MeterLeft;
            MeterRight.Value = _song.MeterRight;
            Waveform.RefreshPlayhead();
            UpdateClock();
            return;
        }

        // Mixer tab: every lane gets the same time and the view pages along with it; a scrub in
        // progress takes precedence over the playback time on the clock.
        if (Mixer.IsPlaying)
        {
            double time = Mixer.DisplayPosition(0.02);

            // Zoomed in, the view follows the playhead a page at a time.
            TurnLanePage(time);

            foreach (var row in _rows.Values)
            {
                row.Lane.Time = time;
                row.Lane.RefreshPlayhead();
            }
            MixClock.Text = TimeFormat.Precise(StemLaneView.ScrubSeconds ?? time);
        }
    }

    /// <summary>
    /// The clock shows the waveform's displayed time, which follows scrubbing, rather than the
    /// model's position.
    /// </summary>
    private void UpdateClock()
    {
        ClockText.Text = TimeFormat.Precise(Waveform.DisplayedTime);
        DurationText.Text = "/ " + TimeFormat.Short(_song.Duration);
    }

    /// <summary>
    /// While the mixer plays, `OnFrame` moves the lane playheads. When it is stopped, they are set
    /// here from `Mixer.Position`.
    /// </summary>
    private void UpdateMixClock()
    {
        MixClock.Text = TimeFormat.Precise(StemLaneView.ScrubSeconds ?? Mixer.Position);
        MixDuration.Text = "/ " + TimeFormat.Short(Mixer.Duration);
        if (!Mixer.IsPlaying)
        {
            foreach (var row in _rows.Values)
            {
                row.Lane.Time = Mixer.Position;
                row.Lane.RefreshPlayhead();
            }
        }
    }

    // ---- Refreshing ----

    private void QueueRefresh()
    {
        // A burst of changes becomes one refresh: the first call queues it, and later calls return
        // until it has run. `DataBind` priority is above `Render`, so the refresh lands before the
        // next frame is drawn.
        if (_refreshQueued) return;
        _refreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
        {
            _refreshQueued = false;
            RefreshAll();
        }));
    }

    /// <summary>
    /// Collapsed, not hidden, so invisible elements take no layout space.
    /// </summary>
    private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Pushes the full state of both players into the window. `_updating` is held throughout, and
    /// released in `finally` even if a step throws.
    /// </summary>
    private void RefreshAll()
    {
        if (!_ready) return;
        _updating = true;
        try
        {
            // The stems tab counts as having stems when the mixer has audio or rows are being
            // shown during separation, and then shows the stem count.
            bool hasStems = Mixer.Duration > 0 || _stems.ShowsStemRows;
            bool separating = _stems.Separating;
            // These writes fire the tab `Checked` handlers, which do nothing because
            // `_mixSelected` already matches.
            EditorTab.IsChecked = !_mixSelected;
            StemsTab.IsChecked = _mixSelected;
            StemsTab.Content = hasStems ? $"Studio Stems ({_stems.Names.Length})" : "Studio Stems";
            OpenSongButton.IsEnabled = !_song.Busy;
            SongBar.Visibility = Vis(_song.HasSong || _mixSelected);
            SongBarIcon.Text = _mixSelected ? "\uE81E" : "\uE8D6";
            // On the mixer tab with stems loaded, the bar names the stems' song, or "Saved stem
            // set" when unknown; otherwise it names the editor's file.
            SongName.Text = _mixSelected && Mixer.Duration > 0
                ? _stems.MixSongName ?? "Saved stem set"
                : _song.FileName;
            SongPassage.Text = _mixSelected && _stems.PassageDescription.Length > 0 ? "· " + _stems.PassageDescription : "";
            SongSpinner.Visibility = Vis(_song.Busy && !_mixSelected);
            SongStatus.Text = _mixSelected ? "" : _song.Status;
            SongStatus.ToolTip = SongStatus.Text.Length > 0 ? SongStatus.Text : null;

            // The home screen shows only on the editor tab with no song loaded.
            bool empty = !_mixSelected && !_song.HasSong;
            EmptyState.Visibility = Vis(empty);
            MainScroll.Visibility = Vis(!empty);
            EditorPanel.Visibility = Vis(!_mixSelected);
            StemsPanel.Visibility = Vis(_mixSelected);
            // Hidden when `RebuildRecent` has tagged it, that is when the recent list already
            // offers the stems.
            LastStemsButton.Visibility = Vis(Mixer.Duration > 0 && LastStemsButton.Tag is null);
            LastStemsText.Text = "Open your last stems" + (_stems.MixSongName is { } mixName ? " · " + mixName : "");
            EmptyStatus.Text = _song.Status;

            RefreshEditor(separating);
            RefreshStems(separating);
            // Playback may just have started or stopped, so the frame subscription is rechecked on
            // every refresh.
            UpdateFrameLoop();
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Brings the editor panel's tools, transport, volume, layout and separation controls into line
    /// with `_song` and `_stems`.
    /// </summary>
    private void RefreshEditor(bool separating)
    {
        bool loaded = _song.Duration > 0;
        NavigateTool.IsChecked = !_song.SelectPassage;
        SelectTool.IsChecked = _song.SelectPassage;
        LoopToggle.IsChecked = _song.LoopEnabled;
        ClearLoopButton.Visibility = Vis(loaded && _song.LoopIsSet);
        WaveToolbar.IsEnabled = loaded;
        ZoomControls.IsEnabled = loaded;
        SelectionText.Text = _song.SelectedPassage is { } selected
            ? TimeFormat.Precise(selected.Start) + " – " + TimeFormat.Precise(selected.End)
            : "";
        Waveform.RefreshCursor();

        PlayButton.Content = _song.Playing ? "\uE769" : "\uE768";
        PlayButton.ToolTip = _song.Playing ? "Pause  (Space)" : "Play  (Space)";
        PlayButton.IsEnabled = _song.Playing || _song.CanPlay;
        BackButton.IsEnabled = loaded;
        BackButton.ToolTip = _song.LoopEnabled ? "Back to the start of the loop  (Ctrl+←)" : "Back to the start  (Ctrl+←)";
        UpdateClock();
        if (!_song.Playing)
        {
            MeterLeft.Value = 0;
            MeterRight.Value = 0;
        }
        MuteButton.Content = _song.IsMuted ? "\uE74F" : "\uE767";
        MuteButton.Foreground = (Brush)FindResource(_song.IsMuted ? "Warning" : "TextSecondary");
        MuteButton.ToolTip = _song.IsMuted ? "Unmute song" : "Mute song";
        // Safe to set here because `RefreshAll` holds `_updating`.
        VolumeSlider.Value = _song.Volume;
        VolumeText.Text = $"{_song.Volume * 100:0}%";
        ExportButton.IsEnabled = _song.CanPlay;

        // A reference comparison, so only the button holding the very same `StemLayout` instance
        // is checked.
        foreach (RadioButton button in LayoutButtons.Children)
            button.IsChecked = button.Tag == (object)_stems.Layout;
        LayoutHost.IsEnabled = !separating;
        LayoutDetail.Text = _stems.Layout.Detail;
        RunOnRow.Visibility = Vis(!_stems.Layout.IsCloud);
        RunOnHost.IsEnabled = !separating;
        // The server counts as selected only when it is both enabled and configured.
        bool onServer = StemServer.Enabled && StemServer.IsConfigured;
        RunOnServer.IsChecked = onServer;
        RunOnPc.IsChecked = !onServer;
        FormatText.Text = _stems.UseMp3 ? "MP3" : "Lossless WAV";
        FormatPicker.IsEnabled = !separating;

        bool filling = _fillButton is not null;
        // `&&` binds before `||`. While a fill runs the row stays enabled; otherwise it needs an
        // idle song and separation plus decoded audio.
        SeparateRow.IsEnabled = filling || !(_song.Busy || separating) && _song.DecodedPath != null;
        SeparateWholeButton.IsEnabled = !filling || _fillButton == SeparateWholeButton;
        // The selection button needs a marked passage and, during a fill, must itself be the
        // button filling.
        SeparateSelectionButton.IsEnabled = _song.SelectedPassage.HasValue && (!filling || _fillButton == SeparateSelectionButton);
        SeparateSelectionButton.ToolTip = _song.SelectedPassage.HasValue
            ? "Separate only the marked passage  (Ctrl+Shift+R)"
            : "Mark a passage on the waveform first";
        // The hint shows the marked passage if there is one, otherwise a tip that depends on zoom
        // and tool.
        if (_song.SelectedPassage is { } passage)
            SeparateHint.Text = TimeFormat.Precise(passage.Start) + " – " + TimeFormat.Precise(passage.End);
        else if (_zoom > 1 && !_song.SelectPassage)
            SeparateHint.Text = "Tip: choose Select, then drag across the waveform.";
        else
            SeparateHint.Text = "Tip: drag across the waveform to separate just one part.";

        // Progress and messages on this panel belong to the open song only when the separation
        // source is this song's decoded file.
        bool thisSong = _stems.SeparationSource != null && _stems.SeparationSource == _song.DecodedPath;
        SeparateProgress.Visibility = Vis(thisSong && _stems.Working);
        // The Stop buttons disabled by `StopSeparation` come back here once the work has wound
        // down.
        if (!_stems.Working)
        {
            SeparateStopButton.IsEnabled = true;
            StemsStopButton.IsEnabled = true;
        }
        SeparateProgressText.Text = ProgressLine();
        SeparateMessage.Visibility = Vis(thisSong && _stems.Message.Length > 0);
        SeparateMessage.Text = _stems.Message;
        SeparateShowFolder.Visibility = Vis(_stems.OutputFolder != null);
    }

    /// <summary>The Stems panel's own elements; the rows, lanes and clock refresh themselves.</summary>
    private void RefreshStems(bool separating)
    {
        // Brings the mixer panel's transport, empty state, messages and rows into line with
        // `Mixer` and `_stems`.
        bool loaded = Mixer.Duration > 0;
        StemsShowFolder.Visibility = Vis(_stems.OutputFolder != null);
        StemTransport.Visibility = Vis(loaded);
        MixPlayButton.Content = Mixer.IsPlaying ? "\uE769" : "\uE768";
        MixPlayButton.ToolTip = Mixer.IsPlaying ? "Pause  (Space)" : "Play  (Space)";
        MixLoopToggle.IsChecked = Mixer.LoopEnabled;
        MixLoopText.Text = MixLoopLabel();
        MixClearLoop.Visibility = Vis(Mixer.LoopEnabled || Mixer.LoopRange is not null);
        LaneZoomControls.IsEnabled = loaded;

        bool songOpen = _song.SourcePath is not null;
        // The empty message is hidden while separating, since rows and progress show then.
        StemsEmpty.Visibility = Vis(!_stems.ShowsStemRows && !separating);
        StemsEmptyText.Text = songOpen
            ? "Press “Separate Whole Song” in the Song Editor to split this song into stems."
            : "Open a song in the Song Editor, then press “Separate Whole Song”.";
        StemsEmptyButton.Content = songOpen ? "Go to Song Editor…" : "Open a song…";

        StemsProgress.Visibility = Vis(_stems.Working);
        StemsProgressText.Text = ProgressLine();
        StemsMessage.Text = _stems.Message;
        StemsMessage.Visibility = Vis(_stems.Message.Length > 0);
        ExportMessage.Text = _stems.ExportMessage;
        ExportMessage.Visibility = Vis(_stems.ExportMessage.Length > 0);
        PlaybackError.Text = Mixer.PlaybackError ?? "";
        PlaybackError.Visibility = Vis(Mixer.PlaybackError is not null);

        // Rows are rebuilt only if the stem set changed, then the lane zoom controls and clock are
        // synced.
        RebuildRowsIfNeeded();
        SyncLaneZoomControls();
        UpdateMixClock();
    }

    /// <summary>
    /// Shared by both progress lines: completed stems out of the total, then elapsed minutes and
    /// zero-padded seconds.
    /// </summary>
    private string ProgressLine() =>
        $"{_stems.CompletedStems} of {_stems.Names.Length} tracks   ·   {_stems.ElapsedSeconds / 60}:{_stems.ElapsedSeconds % 60:00} elapsed";

    // ---- Keyboard ----

    private void TogglePlayback()
    {
        // A playing player is silenced first. Only when neither plays does this start the one on
        // the active tab.
        if (Mixer.IsPlaying) { Mixer.Pause(); return; }
        if (_song.Playing) { _song.Stop(); return; }
        if (_mixSelected && Mixer.Duration > 0) { Mixer.PlayFromLoop(); return; }
        if (!_mixSelected && _song.CanPlay) _song.PlayFromLoop();
    }

    /// <summary>
    /// Mirrors `TogglePlayback`'s cases, so Space is marked handled only when it will do something.
    /// </summary>
    private bool CanTogglePlayback() =>
        Mixer.IsPlaying || _song.Playing
        || (_mixSelected && Mixer.Duration > 0)
        || (!_mixSelected && _song.CanPlay);

    /// <summary>
    /// `async void` because `ExportSong` is awaited for Ctrl+E.
    /// </summary>
    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports `Key.System` and puts the real key in `SystemKey`.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys modifiers = Keyboard.Modifiers;
        bool ctrl = modifiers.HasFlag(ModifierKeys.Control);
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);
        bool inTextBox = Keyboard.FocusedElement is TextBox;

        // Escape cancels separation only with no modifiers, outside a text box, and only while
        // work runs.
        if (key == Key.Escape && modifiers == ModifierKeys.None && !inTextBox && _stems.Working)
        {
            StopSeparation();
            e.Handled = true;
            return;
        }
        // When nothing can play, Space is left unhandled so it reaches the focused control.
        if (key == Key.Space && modifiers == ModifierKeys.None && !inTextBox)
        {
            if (CanTogglePlayback())
            {
                TogglePlayback();
                e.Handled = true;
            }
            return;
        }
        // Everything below needs Ctrl; other keys pass through untouched.
        if (!ctrl) return;

        switch (key)
        {
            case Key.O when !shift:
                OpenSong();
                break;
            case Key.Y when shift:
                ShowYouTube();
                break;
            case Key.E when !shift:
                // Handled before the export awaits, while the key is still routing.
                e.Handled = true;
                if (!_mixSelected) await ExportSong();
                break;
            case Key.L when !shift:
                if (_mixSelected)
                {
                    if (Mixer.Duration > 0) Mixer.SetLoopEnabled(!Mixer.LoopEnabled);
                }
                else if (_song.Duration > 0) _song.ToggleLoop();
                break;
            // Ctrl+R separates the whole song and Ctrl+Shift+R the marked passage.
            case Key.R:
                StartSeparation(shift);
                break;
            case Key.D1:
            case Key.NumPad1:
                SelectEditor();
                break;
            case Key.D2:
            case Key.NumPad2:
                SelectMix();
                break;
            // The main keyboard's plus and minus keys count as well as the keypad's. They act on
            // the lanes or the waveform, whichever tab is active.
            case Key.Add:
            case Key.OemPlus:
                if (_mixSelected) LaneZoom(StemLaneView.Zoom * 2);
                else ChangeZoom(_zoom * 2, placeMarkers: true);
                break;
            case Key.Subtract:
            case Key.OemMinus:
                if (_mixSelected) LaneZoom(StemLaneView.Zoom / 2);
                else ChangeZoom(_zoom / 2, placeMarkers: true);
                break;
            case Key.D0:
            case Key.NumPad0:
                if (_mixSelected) LaneZoom(1);
                else ChangeZoom(1, placeMarkers: true);
                break;
            case Key.Left:
                // In a text box Ctrl+Left is left to the text box for moving the caret.
                if (inTextBox) return;
                ReturnToStart();
                break;
            default:
                // Unlisted Ctrl combinations return unhandled so controls still receive them.
                return;
        }
        // Only the recognised shortcuts reach this line.
        e.Handled = true;
    }

    /// <summary>Horizontal wheel (WM_MOUSEHWHEEL) pans whichever view is
    /// under the pointer while zoomed in.</summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Hooked in `SourceInitialized`; every other message returns at once without being marked
        // handled.
        const int WM_MOUSEHWHEEL = 0x020E;
        if (msg != WM_MOUSEHWHEEL) return IntPtr.Zero;

        // The wheel delta is the high word of `wParam`, sign-extended by the `short` cast. A high
        // word of 0xFF88, for example, becomes −120.
        int delta = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
        // The editor pans only when the pointer is over the waveform and it is zoomed in.
        if (!_mixSelected && Waveform.IsMouseOver && _zoom > 1)
        {
            Waveform.PanBy(delta * 0.6);
            handled = true;
        }
        else if (_mixSelected && StemLaneView.Zoom > 1)
        {
            // On the mixer tab, the row whose lane is under the pointer pans; if no lane is under
            // it, the message is left unhandled.
            var row = _rows.Values.FirstOrDefault(r => r.Lane.IsMouseOver);
            if (row != null)
            {
                row.Lane.PanByPixels(delta * 0.6);
                handled = true;
            }
        }
        // The return value is always zero; whether the message was consumed is reported only
        // through `handled`.
        return IntPtr.Zero;
    }
}
