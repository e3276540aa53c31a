/*
 * Holds the state of one practice song and drives its playback. Load cancels any earlier load,
 * resets every per-song value, decodes the file, and then works out tempo, waveform peaks and
 * duration on a worker thread, while key estimation runs separately. Only the newest load may
 * publish its results. Loop locators, playhead and monitoring level are notifying properties, and
 * Play, Stop, Seek and the loop methods turn them into positions on the owned transport. While
 * playing, Tick copies meter peaks and the audible position back into the properties. ExportAsync
 * renders the current tempo and pitch to a file off the UI thread.
 */
using StemCellResearch.Audio;

namespace StemCellResearch.Models;

/// <summary>
/// One song with its own decoded audio, engine, tempo/pitch, locators and
/// detected key.
/// </summary>
public sealed class SongModel : PracticeTarget, IDisposable
{
    /// <summary>
    /// Owns the mix engine, time-stretch stage and meter used for playback, and is released in
    /// Dispose.
    /// </summary>
    private readonly Transport _transport = new();
    /// <summary>
    /// Cancelled and replaced by each Load, so a slower earlier load cannot publish its results
    /// over a newer one.
    /// </summary>
    private CancellationTokenSource? _loadToken;
    private string _fileName = "No song loaded";
    private string _status = "Choose a WAV, AIFF, or MP3 file to begin.";
    /// <summary>
    /// Set by TuneTo440 and cleared by OnFineCentsChanged. If it is still set when the next song
    /// loads, FineCents is reset to zero, so one song's reference correction is not carried over.
    /// </summary>
    private bool _tunedToReference;
    /// <summary>
    /// True once the user has placed, dragged or enabled locators. While it is false,
    /// PlaceZoomLocators may move them to follow the zoom, and CaptureState leaves them out.
    /// </summary>
    private bool _locatorsSetByUser;
    private bool _busy, _playing;
    private SongKeyEstimate? _keyEstimate;
    /// <summary>
    /// Keeps the analyzer's raw value even when Load halves it for practice. It stays zero until
    /// analysis finishes, which keeps CanPlay false.
    /// </summary>
    private double _detectedBpm;
    private float[] _waveform = [];
    private double _duration, _loopStart, _loopEnd;
    private bool _loopEnabled, _selectPassage;
    private double _playhead;
    private double _volume = 0.8;
    /// <summary>Your chosen monitoring level for this song (0..1).</summary>
    public double Volume
    {
        get => _volume;
        set
        {
            // Set reports whether the value changed, so the meter gain is only touched on a real
            // change; a request of 1.4 is stored as 1.
            if (!Set(ref _volume, Math.Clamp(value, 0, 1), nameof(Volume))) return;
            UpdateMonitorVolume();
        }
    }

    private bool _isMuted;

    /// <summary>Mutes monitoring without touching <see cref="Volume"/>, so
    /// unmuting returns to exactly the level you had before.</summary>
    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            if (!Set(ref _isMuted, value, nameof(IsMuted))) return;
            UpdateMonitorVolume();
        }
    }

    public void ToggleMute() => IsMuted = !IsMuted;

    /// <summary>
    /// Muting is applied as zero gain on the meter stage, so Volume itself is left as it was.
    /// </summary>
    private void UpdateMonitorVolume() => _transport.Meter.Volume = IsMuted ? 0 : (float)Volume;
    private double _meterLeft, _meterRight;

    public SongModel()
    {
        // When playback ends on its own, the playhead is taken from what was last heard. A
        // transport error, if any, replaces the status, and the meters are drained.
        _transport.Ended += () => { Playing = false; Playhead = _transport.AudibleSeconds; Status = _transport.LastError ?? Status; ClearMeters(); };
    }

    public string FileName { get => _fileName; private set => Set(ref _fileName, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public bool Busy
    {
        get => _busy;
        // CanPlay and HasSong both read Busy, so they are re-raised whenever it changes.
        private set { if (Set(ref _busy, value)) { Raise(nameof(CanPlay)); Raise(nameof(HasSong)); } }
    }
    public bool Playing
    {
        get => _playing;
        // CanRescaleSource depends on Playing, so the source tempo can only be rescaled while
        // stopped.
        private set { if (Set(ref _playing, value)) Raise(nameof(CanRescaleSource)); }
    }
    public override SongKeyEstimate? KeyEstimate => _keyEstimate;
    private void SetKey(SongKeyEstimate? value)
    {
        _keyEstimate = value;
        Raise(nameof(KeyEstimate));
        RaiseDerived();
    }
    public override double DetectedBpm => _detectedBpm;
    public override bool ShowsDetectedBpm => true;
    public override bool CanRescaleSource => !Playing;
    public string? SourcePath { get; private set; }
    public string? DecodedPath { get; private set; }
    public override bool HasAudio => SourcePath is not null;
    public bool HasSong => SourcePath is not null || Busy;
    public bool CanPlay => !Busy && _detectedBpm > 0;
    public float[] Waveform
    {
        get => _waveform;
        private set => Set(ref _waveform, value);
    }
    public double Duration
    {
        get => _duration;
        private set => Set(ref _duration, value);
    }
    public bool SelectPassage
    {
        get => _selectPassage;
        set => Set(ref _selectPassage, value);
    }
    public double LoopStart
    {
        get => _loopStart;
        private set { if (Set(ref _loopStart, value)) Raise(nameof(SelectedPassage)); }
    }
    public double LoopEnd
    {
        get => _loopEnd;
        private set { if (Set(ref _loopEnd, value)) Raise(nameof(SelectedPassage)); }
    }
    public bool LoopEnabled
    {
        get => _loopEnabled;
        private set => Set(ref _loopEnabled, value);
    }
    public double Playhead
    {
        get => _playhead;
        private set => Set(ref _playhead, value);
    }
    /// <summary>Left/right output peak for the wide stereo meters in the transport.</summary>
    public double MeterLeft
    {
        get => _meterLeft;
        private set => Set(ref _meterLeft, value);
    }
    public double MeterRight
    {
        get => _meterRight;
        private set => Set(ref _meterRight, value);
    }
    /// <summary>
    /// A passage counts only when the locators are ordered, lie inside the song and are narrower
    /// than the whole file. With Duration 200, locators 0 and 200 give null, while 10 and 200 give
    /// (10, 200).
    /// </summary>
    public (double Start, double End)? SelectedPassage =>
        double.IsFinite(Duration) && LoopStart >= 0 && LoopEnd <= Duration && LoopStart < LoopEnd && (LoopStart > 0 || LoopEnd < Duration)
            ? (LoopStart, LoopEnd) : null;

    /// <summary>
    /// Ratio is bounded to 0.25–4 before it reaches the stretcher, so a ratio of 5 plays at 4x.
    /// </summary>
    protected override void ApplyRate() => _transport.Stretch.Tempo = Math.Clamp(Ratio, 0.25, 4);
    protected override void ApplyPitch() => _transport.Stretch.PitchSemitones = PitchSemitones;
    protected override void OnFineCentsChanged() => _tunedToReference = false;

    /// <summary>
    /// Locators are saved only when the user set them or a loop is on, so automatic zoom locators
    /// are not restored as a passage.
    /// </summary>
    public PracticeState CaptureState() => new()
    {
        SourceBpm = SourceBpm,
        TargetBpm = TargetBpm,
        Semitones = Semitones,
        FineCents = FineCents,
        LoopEnabled = LoopEnabled,
        LoopStart = _locatorsSetByUser || LoopEnabled ? LoopStart : null,
        LoopEnd = _locatorsSetByUser || LoopEnabled ? LoopEnd : null,
        Position = Playhead,
    };

    private void ApplyState(PracticeState state)
    {
        // Saved semitones are rounded and kept within ±6, and fine tuning within ±100 cents.
        SetPractice(state.SourceBpm, state.TargetBpm,
            Math.Clamp(Math.Round(state.Semitones), -6, 6), Math.Clamp(state.FineCents, -100, 100));
        // Accepts a saved end up to 0.01 s past the current duration and then trims it to
        // Duration. A saved loop outside the song is ignored entirely.
        if (state.LoopStart is { } start && state.LoopEnd is { } end &&
            start >= 0 && end <= Duration + 0.01 && start < end)
        {
            _locatorsSetByUser = true;
            LoopStart = start;
            LoopEnd = Math.Min(end, Duration);
            LoopEnabled = state.LoopEnabled;
        }
        // The saved position is kept inside the newly decoded song.
        Playhead = Math.Clamp(state.Position, 0, Duration);
    }

    public event Action? SourceChanged;

    /// <summary>
    /// Declared async void, so callers cannot await it. Failures other than cancellation end up in
    /// Status inside the method.
    /// </summary>
    public async void Load(string path, PracticeState? restore = null)
    {
        // Stops playback and clears every per-song value before decoding starts, so the UI shows
        // the new file name and an empty, busy state at once.
        Stop();
        _loadToken?.Cancel();
        // This token belongs to this load only; a later Load cancels it.
        var token = (_loadToken = new()).Token;
        SourcePath = path; DecodedPath = null;
        _transport.Engine.Clear();
        SetKey(null);
        SelectPassage = false;
        if (_tunedToReference) FineCents = 0;
        _locatorsSetByUser = false;
        LoopEnabled = false;
        Waveform = []; Duration = 0; LoopStart = 0; LoopEnd = 0; Playhead = 0; _detectedBpm = 0;
        FileName = Path.GetFileName(path);
        Busy = true;
        Status = "Reading the song…";
        Raise(nameof(HasAudio));
        RaiseDerived();
        SourceChanged?.Invoke();
        try
        {
            var decoded = await AudioDecoder.DecodeAsync(path, token);
            if (token.IsCancellationRequested) return;
            DecodedPath = decoded;
            Status = "Analyzing tempo…";
            // Key estimation is started but not awaited. Its continuation runs on the UI context
            // and applies the result only if the token is live, the task succeeded, and the same
            // path is still loaded.
            _ = Task.Run(() => SongKeyAnalyzer.Estimate([decoded], token), token)
                .ContinueWith(
                    t =>
                    {
                        if (!token.IsCancellationRequested && t.IsCompletedSuccessfully && SourcePath == path)
                        {
                            SetKey(t.Result);
                        }
                    },
                    TaskScheduler.FromCurrentSynchronizationContext());
            // Tempo, peaks and duration are computed together off the UI thread.
            var result = await Task.Run(() =>
            {
                var bpm = Analysis.EstimateBpm(decoded);
                var peaks = Analysis.Peaks(decoded, 2 * 1024 * 1024, token);
                var duration = AudioDecoder.DurationSeconds(decoded);
                return (bpm, peaks, duration);
            }, token);
            // Checks both the token and the path, so results from a superseded load are dropped.
            if (token.IsCancellationRequested || SourcePath != path) return;
            _transport.Engine.Add(new MixTrack("song", decoded));
            // Estimates of 160 BPM or more are treated as double time: 170 becomes 85 for
            // practice, while 150 stays 150.
            var detected = result.bpm >= 160 ? result.bpm / 2 : result.bpm;
            Waveform = result.peaks;
            Duration = result.duration;
            // The locators start out spanning the full song.
            LoopEnd = result.duration;
            _detectedBpm = result.bpm;
            // A valid saved state wins over the estimate. Otherwise source and target tempo both
            // start at the detected value, and the current pitch settings are kept.
            if (restore?.IsValid == true)
            {
                ApplyState(restore);
                Status = $"Reopened with your settings: {TargetBpm:0} BPM" +
                    (Semitones != 0 ? $", {Semitones:+0;-0} semitones." : ".");
            }
            else
            {
                SetPractice(detected, detected, Semitones, FineCents);
                Status = $"Estimated tempo: {detected:0.0} BPM. Verify by listening; half/double time can be ambiguous.";
            }
            Busy = false;
            Raise(nameof(CanPlay));
            RaiseDerived();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // An error from a load that has since been replaced does not overwrite the newer
            // song's status.
            if (SourcePath != path) return;
            Status = $"Could not analyze: {ex.Message}";
            Busy = false;
        }
    }

    /// <summary>
    /// Follows the view's zoom until the user takes over the locators. At zoom 1 or less they span
    /// the song; otherwise they frame a window of Duration / (2 × zoom) around the cue. For
    /// example, Duration 240 and zoom 2 give half = 30, so a cue at 100 yields 70–130.
    /// </summary>
    public void PlaceZoomLocators(double cue, double zoom)
    {
        if (_locatorsSetByUser || LoopEnabled || Duration <= 0) return;
        var half = Duration / (4 * zoom);
        LoopStart = zoom <= 1 ? 0 : Math.Max(0, cue - half);
        LoopEnd = zoom <= 1 ? Duration : Math.Min(Duration, cue + half);
    }

    public void SetPassage(double start, double end)
    {
        // The negated comparisons also reject NaN for either bound.
        if (!(start >= 0) || !(end <= Duration) || !(start < end)) return;
        if (Playing) Stop();
        SelectPassage = true;
        _locatorsSetByUser = true;
        LoopStart = start;
        LoopEnd = end;
        LoopEnabled = true;
        Playhead = start;
    }

    /// <summary>Clears the looped passage back to the whole song, so exports
    /// and playback use the entire file instead of the last loop you drew.</summary>
    public void ClearLoop()
    {
        if (Playing) Stop();
        LoopEnabled = false;
        _locatorsSetByUser = false;
        SelectPassage = false;
        LoopStart = 0;
        LoopEnd = Duration;
        Raise(nameof(LoopIsSet));
    }

    public bool LoopIsSet => _locatorsSetByUser || LoopEnabled;

    /// <summary>
    /// The fraction is of the whole song and is clamped into it. Each locator is kept at least 0.1
    /// s from the other where there is room: with LoopEnd 50, dragging the start to 60 leaves it at
    /// 49.9.
    /// </summary>
    public void SetLocator(bool isStart, double fraction)
    {
        if (Duration <= 0) return;
        _locatorsSetByUser = true;
        var time = Math.Min(Duration, Math.Max(0, fraction * Duration));
        if (isStart) LoopStart = Math.Min(time, Math.Max(0, LoopEnd - 0.1));
        else LoopEnd = Math.Max(time, Math.Min(Duration, LoopStart + 0.1));
        if (Playing) Stop();
    }

    public void Seek(double fraction)
    {
        // A NaN or infinite fraction is ignored.
        if (Duration <= 0 || !double.IsFinite(fraction)) return;
        var wasPlaying = Playing;
        if (wasPlaying) Stop();
        Playhead = Math.Min(Duration, Math.Max(0, fraction * Duration));
        // Jumping outside an enabled loop switches the loop off, so playback continues from the
        // new spot instead of being held to the old passage.
        if (LoopEnabled && (Playhead < LoopStart || Playhead >= LoopEnd)) LoopEnabled = false;
        // Playback resumes only if it was running and the target is before the very end.
        if (wasPlaying && Playhead < Duration) Play();
    }

    public void ToggleLoop()
    {
        LoopEnabled = !LoopEnabled;
        if (LoopEnabled) _locatorsSetByUser = true;
        // Restarting is what applies the change, because the engine loop is only set inside Play.
        if (Playing) { Stop(); Play(); }
    }

    public override void TuneTo440()
    {
        // Needs a tuning estimate from key analysis; without one nothing changes.
        if (KeyEstimate?.Tuning?.CorrectionCents is not { } cents) return;
        FineCents = cents;
        _tunedToReference = true;
    }

    /// <summary>Returns to the locator and plays the selected section.</summary>
    public void PlayFromLoop()
    {
        if (!Playing && LoopEnabled && Duration > 0) Playhead = LoopStart;
        Play();
    }

    /// <summary>
    /// Where the playhead line should be drawn right now: the stored playhead
    /// when stopped, otherwise the transport's position with the given
    /// lookahead, never past the end of the song.
    /// </summary>
    public double DisplayPlayhead(double lookahead) =>
        !Playing ? Playhead : Math.Min(Duration, _transport.PlayheadSeconds(lookahead));

    public void Play()
    {
        // Play also works as a toggle: calling it while already playing stops playback.
        if (DecodedPath is null || !CanPlay) return;
        if (Playing)
        {
            Stop();
            return;
        }
        // Positions run at a fixed 44100 per second, so a loop start of 2.5 s becomes position
        // 110250.
        const long rate = 44100;
        var length = _transport.Engine.Length;
        long loopStart = 0, loopEnd = length;
        if (LoopEnabled)
        {
            // The loop is clamped into the engine's length and is at least one position long, even
            // if the locators collapse together.
            loopStart = Math.Clamp((long)(LoopStart * rate), 0, Math.Max(0, length - 1));
            loopEnd = Math.Max(loopStart + 1, Math.Min(length, (long)(LoopEnd * rate)));
            _transport.Engine.Loop = (loopStart, loopEnd);
        }
        else
        {
            _transport.Engine.Loop = null;
        }
        // Keep a playhead already inside the chosen loop (so Looped→full mid-song
        // resumes exactly where it is instead of jumping to the loop start); if
        // it's outside (a stale loop that never lined up), start at the loop.
        var playhead = (long)(Playhead * rate);
        // With a loop of 100–200 s, a playhead at 150 s resumes at 150 s, while a playhead at 250
        // s starts at 100 s.
        var position = playhead >= loopStart && playhead < loopEnd ? playhead : loopStart;
        _transport.Engine.Position = position;
        // Tempo, pitch and level are pushed again before each start, so the transport reflects the
        // latest settings.
        ApplyRate();
        ApplyPitch();
        UpdateMonitorVolume();
        // Playing becomes true only when the transport reports a successful start.
        if (_transport.Play())
        {
            Playing = true;
            Status = "Playing • pitch preserved.";
        }
        else Status = _transport.LastError ?? "Playback failed.";
    }

    public void Stop()
    {
        // The heard position is read before pausing, so the stored playhead matches what was last
        // audible.
        if (_transport.IsPlaying) { var position = _transport.AudibleSeconds; _transport.Pause(); Playhead = Math.Min(Duration, position); }
        Playing = false;
        ClearMeters();
    }

    /// <summary>Zeroes the drawn meter AND drains whatever stale peak was left
    /// in the provider, so nothing (notably a Stop() mid-song) makes the meter
    /// reappear or indicate while nothing is playing.</summary>
    private void ClearMeters()
    {
        _transport.Meter.TakePeaks();
        MeterLeft = 0; MeterRight = 0;
    }

    public void Tick()
    {
        if (!Playing) return;
        var (left, right) = _transport.Meter.TakePeaks();
        // A meter falls by a factor of 0.76 per tick unless a new peak is higher, so 1.0 decays to
        // 0.76 and then to about 0.58.
        MeterLeft = Math.Max(left, MeterLeft * 0.76); MeterRight = Math.Max(right, MeterRight * 0.76);
        Playhead = Math.Min(Duration, _transport.AudibleSeconds);
    }

    public async Task ExportAsync(string destination)
    {
        if (DecodedPath is null) return;
        // Only the destination's extension chooses the format; "aif" and "aiff" both produce AIFF.
        var format = Path.GetExtension(destination).TrimStart('.').ToLowerInvariant();
        if (format is not ("wav" or "aif" or "aiff" or "mp3"))
        {
            Status = "Choose WAV, AIFF, or MP3.";
            return;
        }
        Stop();
        Busy = true;
        Status = $"Exporting {format.ToUpperInvariant()}…";
        // Path, ratio and pitch are copied before the worker starts, so later changes made on the
        // UI do not affect this render.
        var decoded = DecodedPath;
        var ratio = Ratio;
        var pitch = PitchSemitones;
        var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            await Task.Run(async () =>
            {
                // A WAV is rendered next to the destination and moved into place once complete.
                // Other formats are rendered to a temporary WAV first and then converted.
                var wav = format == "wav" ? destination + ".part.wav" : temp;
                Transport.Render(decoded, wav, ratio, pitch, 1f);
                if (format == "wav") File.Move(wav, destination, true);
                else await AudioDecoder.ConvertAsync(temp, destination, format == "mp3" ? "mp3" : "aiff");
            });
            Status = $"Exported: {Path.GetFileName(destination)}";
        }
        catch (Exception ex)
        {
            Status = $"Export failed: {ex.Message}";
        }
        finally
        {
            // Both intermediate files are removed whatever the outcome, and any errors while
            // deleting them are ignored.
            try { File.Delete(temp); } catch { }
            try { File.Delete(destination + ".part.wav"); } catch { }
            Busy = false;
        }
    }

    public void Dispose() => _transport.Dispose();
}
