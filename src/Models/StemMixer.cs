using StemCellResearch.Audio;

namespace StemCellResearch.Models;

/// <summary>
/// Plays downloaded stems through the shared clock: every track is added to it at the same frame,
/// so starting them together stays together, and the loop is free once they're there.
/// </summary>
public sealed partial class StemMixer : PracticeTarget, IDisposable
{
    /// <summary>True once a stem has been loaded — the mixer only has something to offer after one stem arrives.</summary>
    public override bool HasAudio => Duration > 0;

    /// <summary>Sets the practice tempo and pitch.</summary>
    public void SetTempo(double original, double target, double semitones, double cents) =>
        SetPractice(original, target, semitones, cents);

    /// <summary>
    /// The tempo ratio is held within 0.25–4 before it reaches the stretcher.
    /// </summary>
    protected override void ApplyRate() => _transport.Stretch.Tempo = Math.Clamp(Ratio, 0.25, 4.0);

    protected override void ApplyPitch() => _transport.Stretch.PitchSemitones = PitchSemitones;

    /// <summary>Where every track is now, from the clock.</summary>
    public double Position =>
        IsPlaying ? Math.Min(Duration, _transport.PlayheadSeconds(0)) : Cue;

    /// <summary>Where the playhead is drawn, ahead of the sound by the given lookahead.</summary>
    public double DisplayPosition(double lookahead) =>
        IsPlaying ? Math.Min(Duration, _transport.PlayheadSeconds(lookahead)) : Cue;

    private bool _isPlaying;
    private double _duration;
    private double _cue;

    private readonly Transport _transport = new();

    /// <summary>Track name to gain 0–1. Absent means full level.</summary>
    private readonly Dictionary<string, float> _volumes = [];
    public HashSet<string> Muted { get; } = [];
    public HashSet<string> Soloed { get; } = [];
    public Dictionary<string, string> TrackErrors { get; } = [];

    public StemMixer()
    {
        _transport.Ended += () => { IsPlaying = false; Cue = _transport.PlayheadSeconds(); PlaybackError = _transport.LastError; };
    }

    public bool IsPlaying { get => _isPlaying; private set => Set(ref _isPlaying, value); }
    /// <summary>Length of the loaded stems, in seconds.</summary>
    public double Duration { get => _duration; private set => Set(ref _duration, value); }
    /// <summary>Where the next play begins.</summary>
    public double Cue { get => _cue; private set => Set(ref _cue, value); }
    public bool LoopEnabled { get => _loopEnabled; private set => Set(ref _loopEnabled, value); }
    /// <summary>
    /// Raises even when the value is unchanged.
    /// </summary>
    public (double Start, double End)? LoopRange { get => _loopRange; private set { _loopRange = value; Raise(nameof(LoopRange)); } }
    /// <summary>
    /// A range kept while looping is off does not affect playback.
    /// </summary>
    private (double Start, double End)? ActiveLoop => LoopEnabled ? LoopRange : null;

    public string? PlaybackError { get => _playbackError; private set => Set(ref _playbackError, value); }

    private bool _loopEnabled;
    private (double Start, double End)? _loopRange;
    private string? _playbackError;

    private SongKeyEstimate? _key;
    public override SongKeyEstimate? KeyEstimate => _key;

    /// <summary>The song's key estimate, shown beside the current one.</summary>
    public void SetKey(SongKeyEstimate? value)
    {
        _key = value;
        Raise(nameof(KeyEstimate));
        RaiseDerived();
    }

    /// <summary>Add one decoded track to the clock.</summary>
    public void Load(string decodedWav, string name)
    {
        try
        {
            var track = new MixTrack(name, decodedWav);
            bool wasPlaying = IsPlaying;
            // Paused around the add, so Play sets the engine position and loop again with the new
            // track in place.
            if (wasPlaying)
                Pause();

            _transport.Engine.Add(track);
            // The gain is applied at once, so a stem arriving while muted or soloed out stays
            // silent.
            _transport.Engine.SetGain(name, OutputVolume(name));
            TrackErrors.Remove(name);

            // Length is in frames at 44100 per second. Example: 2,646,000 frames is 60 s.
            Duration = _transport.Engine.Length / 44100.0;

            // A loop past the new end is trimmed to it, or dropped if it starts past it.
            if (LoopRange is { } range && range.End > Duration)
                LoopRange = range.Start < Duration ? (range.Start, Duration) : null;

            Raise(nameof(HasAudio));
            RaiseDerived();

            if (wasPlaying)
                Play();
        }
        catch (Exception e)
        {
            // A failed track is recorded by name; tracks already loaded keep playing.
            TrackErrors[name] = $"Cannot play {Capitalize(name)}: {e.Message}";
            LevelsChanged?.Invoke();
        }
    }

    /// <summary>Upper-cases the first letter, so track names read as names in messages.</summary>
    public static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>The level set for the track, before mute and solo.</summary>
    public float Volume(string name) => _volumes.TryGetValue(name, out var v) ? v : 1f;

    /// <summary>What is actually heard and saved.</summary>
    public float OutputVolume(string name) =>
        Muted.Contains(name) || Soloed.Count > 0 && !Soloed.Contains(name) ? 0f : Volume(name);

    public void SetVolume(string name, float value)
    {
        // Non-finite levels are ignored, and an unchanged level raises nothing.
        if (!float.IsFinite(value))
            return;
        float clamped = Math.Clamp(value, 0f, 1f);
        if (Volume(name) == clamped)
            return;
        _volumes[name] = clamped;
        // Goes through OutputVolume, so raising a muted track's level keeps it silent.
        _transport.Engine.SetGain(name, OutputVolume(name));
        LevelsChanged?.Invoke();
    }

    public void SetMuted(string name, bool value)
    {
        if (value)
            Muted.Add(name);
        else
            Muted.Remove(name);
        ApplyLevels();
    }

    public void SetSoloed(string name, bool value)
    {
        if (value)
            Soloed.Add(name);
        else
            Soloed.Remove(name);
        ApplyLevels();
    }

    private void ApplyLevels()
    {
        // Every track is recomputed, since one solo changes what all the others output.
        foreach (var track in _transport.Engine.Tracks)
            _transport.Engine.SetGain(track.Name, OutputVolume(track.Name));
        LevelsChanged?.Invoke();
    }

    public MixState Capture()
    {
        var state = new MixState();
        state.Practice = new PracticeState
        {
            SourceBpm = SourceBpm, TargetBpm = TargetBpm, Semitones = Semitones, FineCents = FineCents,
            LoopEnabled = LoopEnabled,
            LoopStart = LoopRange?.Start,
            LoopEnd = LoopRange?.End,
            Position = Position,
        };
        // Copies, so later changes do not alter the captured state.
        state.Volumes = new Dictionary<string, float>(_volumes);
        state.Muted = Muted.ToList();
        state.Soloed = Soloed.ToList();
        return state;
    }

    public void Restore(MixState state)
    {
        // Restore always leaves playback paused.
        Pause();
        // Merged: tracks absent from the state keep their current level; non-finite values are
        // skipped.
        foreach (var (name, value) in state.Volumes)
            if (float.IsFinite(value))
                _volumes[name] = Math.Clamp(value, 0f, 1f);
        Muted.Clear();
        foreach (var n in state.Muted)
            Muted.Add(n);
        Soloed.Clear();
        foreach (var n in state.Soloed)
            Soloed.Add(n);
        ApplyLevels();

        var practice = state.Practice;
        if (practice.IsValid)
            SetPractice(practice.SourceBpm, practice.TargetBpm,
                Math.Clamp(Math.Round(practice.Semitones), -6, 6), Math.Clamp(practice.FineCents, -100, 100));

        // The loop is restored only when valid and audio is loaded, with its end trimmed to the
        // duration; otherwise the current loop stays.
        if (practice is { LoopStart: { } ls, LoopEnd: { } le }
            && ls >= 0 && ls < le && Duration > 0)
        {
            LoopRange = (ls, Math.Min(le, Duration));
            LoopEnabled = practice.LoopEnabled;
        }
        Cue = Math.Clamp(practice.Position, 0, Duration);
    }

    /// <summary>Sets the loop from either edge of a drag; a loop shorter than one sample is refused.</summary>
    public void SetLoop(double anchor, double tip)
    {
        if (!double.IsFinite(anchor) || !double.IsFinite(tip) || Duration <= 0)
            return;
        double start = Math.Max(0, Math.Min(anchor, tip));
        double end = Math.Min(Duration, Math.Max(anchor, tip));
        // Anything shorter than one sample at 44100 Hz is refused and changes nothing.
        if (end - start < 1.0 / 44100)
            return;

        bool wasPlaying = IsPlaying;
        if (wasPlaying)
            Pause();

        LoopRange = (start, end);
        LoopEnabled = true;
        // The next play starts at the loop's start.
        Cue = start;

        if (wasPlaying)
            Play();
    }

    /// <summary>Nudges either edge by what the arrow keys ask. Shorter than twenty milliseconds, it is refused, so the loop can never collapse.</summary>
    public void AdjustLoop(double start, double end)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end) || Duration <= 0)
            return;
        double a = Math.Max(0, Math.Min(start, end));
        double b = Math.Min(Duration, Math.Max(start, end));
        // A request under 20 ms leaves the loop as it was.
        if (b - a < 0.02)
            return;

        bool wasPlaying = IsPlaying;
        if (wasPlaying)
            Pause();

        LoopRange = (a, b);
        LoopEnabled = true;
        // The cue stays if it lies inside the new loop; otherwise it moves to the start.
        if (Cue < a || Cue >= b)
            Cue = a;

        if (wasPlaying)
            Play();
    }

    /// <summary>Removes the loop and stops returning to it — the whole song again.</summary>
    public void ClearLoop()
    {
        // Looping is turned off first, so playback continues without the loop before the range is
        // removed.
        SetLoopEnabled(false);
        LoopRange = null;
    }

    /// <summary>Back to the loop's start when stopped, then plays.</summary>
    public void PlayFromLoop()
    {
        if (!IsPlaying && ActiveLoop is { } loop)
            Cue = loop.Start;
        Play();
    }

    public void Play()
    {
        if (IsPlaying || Duration <= 0)
            return;

        double start;
        if (ActiveLoop is { } loop)
            start = Cue >= loop.Start && Cue < loop.End ? Cue : loop.Start;
        else
            start = Cue >= Duration ? 0 : Cue;

        long rate = 44100;
        // Seconds are truncated to frames. Example: 1.5 s is frame 66150.
        _transport.Engine.Loop = ActiveLoop is { } l
            ? ((long)(l.Start * rate), (long)(l.End * rate))
            : null;
        _transport.Engine.Position = (long)(start * rate);

        // Cleared before trying; on failure IsPlaying stays false and the cue is unchanged.
        PlaybackError = null;
        ApplyRate();
        ApplyPitch();
        if (!_transport.Play())
        {
            PlaybackError = _transport.LastError;
            return;
        }

        Cue = start;
        IsPlaying = true;
    }

    public void Pause()
    {
        if (!IsPlaying)
            return;
        // Read before pausing, so the cue is where the sound stopped.
        double at = Position;
        _transport.Pause();
        IsPlaying = false;
        Cue = at;
    }

    public void Stop()
    {
        Pause();
        // Stop returns to the loop's start while looping, otherwise to 0.
        Cue = ActiveLoop?.Start ?? 0;
    }

    public void Seek(double seconds)
    {
        if (!double.IsFinite(seconds))
            return;
        bool wasPlaying = IsPlaying;
        // Paused so that Play restarts the engine from the new cue.
        Pause();
        Cue = Math.Min(Duration, Math.Max(0, seconds));

        // Dragging the playhead out of the loop means the loop is no longer what is being worked on.
        if (ActiveLoop is { } loop && (Cue < loop.Start || Cue >= loop.End))
            LoopEnabled = false;

        // A seek to the very end stays stopped.
        if (wasPlaying && Cue < Duration)
            Play();
    }

    public void Reset()
    {
        // Stopped before the engine is cleared.
        Stop();
        LoopEnabled = false;
        LoopRange = null;
        Cue = 0;

        _transport.Engine.Clear();
        Duration = 0;
        Muted.Clear();
        Soloed.Clear();
        _volumes.Clear();
        TrackErrors.Clear();
        PlaybackError = null;

        Raise(nameof(HasAudio));
        RaiseDerived();
        LevelsChanged?.Invoke();
    }

    /// <summary>Raised when a level, a mute, or a solo changes — the waveform is sampled, not bound, so it has to be told.</summary>
    public event Action? LevelsChanged;

    public void Dispose() => _transport.Dispose();
}
