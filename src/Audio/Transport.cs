using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace StemCellResearch.Audio;

// Playback through the stretcher to the output device. The song position is
// carried in the audio rather than in a second clock: the amount of audio the
// device itself has played is asked for, and it is allowed for that the
// stretcher holds its answer for a delay after taking it in. Once anchored,
// wall time is used to move the position on.
public sealed class Transport : IDisposable {
    private const int LatencyMs = 80;
    /// <summary>
    /// Captured at construction, so it must be built on the window thread. Null falls back to a
    /// direct call.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private WasapiOut? _output;
    private int _bytesPerSecond = 1;
    private bool _stopping;
    private double _startSeconds;
    private double _playStarted;

    // The stretcher's delay for the tempo and pitch at the start of playback.
    private double _stretchDelay;
    private double _anchorTempo;

    // Not yet anchored while the first audio is still being produced, and
    // re-anchored whenever the tempo moves so that the playhead keeps its
    // velocity across the change instead of jumping to match it.
    private double _anchorSong;
    private double _anchorTime;
    private bool _anchored;
    public TimeStretchProvider Stretch { get; }
    public MeterProvider Meter { get; }
    public PlaybackEngine Engine { get; } = new();
    public bool IsPlaying { get; private set; }
    public string? LastError { get; private set; }
    public event Action? Ended;

    public Transport() {
        // The mix feeds the stretcher, which feeds the meter.
        Stretch = new TimeStretchProvider(Engine);
        Meter = new MeterProvider(Stretch);
    }

    public bool Play() {
        if (IsPlaying) return true;
        LastError = null;
        Stretch.Reset();
        WasapiOut? output = null;
        try {
            output = new WasapiOut(AudioClientShareMode.Shared, true, LatencyMs);
            output.Init(new SampleToWaveProvider(Meter));
            output.PlaybackStopped += OnStopped;
            _stopping = false;
            // Song seconds at 44100 frames a second.
            _startSeconds = Engine.Position / 44100d;
            _anchored = false;
            _anchorTempo = Stretch.Tempo;
            _stretchDelay = StretchDelay.Seconds(Stretch.Tempo, Stretch.PitchSemitones);
            // At least 1, so DeviceSeconds never divides by zero.
            _bytesPerSecond = Math.Max(1, output.OutputWaveFormat.AverageBytesPerSecond);
            // Starts the .6 second limit for anchoring.
            _playStarted = _clock.Elapsed.TotalSeconds;
            output.Play();
            // Kept only once the device has started, so a failed start leaves no device behind.
            _output = output;
            IsPlaying = true;
            return true;
        }
        catch (Exception ex) {
            output?.Dispose();
            LastError = "Could not start audio playback: " + ex.Message;
            return false;
        }
    }

    // Pausing keeps the position of the sound that was actually heard.
    public void Pause() {
        if (!IsPlaying) return;
        // Taken before Halt. Afterwards the playhead would report the engine position, which is
        // ahead by the audio still buffered.
        var song = PlayheadSeconds() * 44100d;
        Halt();
        Engine.Position = (long)Math.Round(song);
        Stretch.Reset();
    }

    private void Halt() {
        IsPlaying = false;
        var output = _output;
        _output = null;
        if (output is null) return;

        // Marks the stop as our own, so OnStopped ignores the event it raises.
        _stopping = true;
        try { output.Stop(); } catch { }
        output.PlaybackStopped -= OnStopped;
        output.Dispose();
    }

    // PlaybackStopped arrives on the audio service thread and any UI
    // work it starts belongs on the window thread.
    private void OnStopped(object? sender, StoppedEventArgs e) {
        if (_stopping) return;
        if (_ui is null) { Stop(sender, e); return; }
        _ui.Post(_ => Stop(sender, e), null);
    }

    private void Stop(object? sender, StoppedEventArgs e) {
        // Ignores a stop from a device that has since been replaced, such as after a seek restarts
        // playback.
        if (!ReferenceEquals(sender, _output)) return;
        // Taken before Halt, for the same reason as in Pause.
        var heard = PlayheadSeconds() * 44100d;
        Halt();
        if (e.Exception is not null) LastError = "Audio playback stopped: " + e.Exception.Message;
        // A device error keeps the place that was heard; running out of audio leaves it at the end.
        Engine.Position = e.Exception is null ? Engine.Length : (long)Math.Round(heard);
        Ended?.Invoke();
    }

    public void Seek(long frame) {
        var wasPlaying = IsPlaying;
        if (wasPlaying) Halt();
        Engine.Position = frame;
        Stretch.Reset();
        // Seeking to the end or past it stays stopped.
        if (wasPlaying && frame < Engine.Length) Play();
    }

    public double PlayheadSeconds(double lookahead = 0) {
        if (!IsPlaying) return Engine.Position / 44100d;
        var now = _clock.Elapsed.TotalSeconds;
        var tempo = Stretch.Tempo;

        // Before the stretcher has produced anything the device reports
        // silence, and counting that as played would move the playhead
        // while nothing is heard.
        double raw;
        if (!_anchored) {
            // Device time counts as song only after the stretcher's delay has passed.
            var fed = DeviceSeconds() - _stretchDelay;
            // Output seconds times tempo gives song seconds. Two heard seconds at tempo 1.5 is 3
            // seconds of song.
            raw = _startSeconds + Math.Max(0, fed) * _anchorTempo;
            // Anchors after 30 ms of real audio, or after .6 seconds regardless, so a device that
            // never reports a position still moves.
            if (fed > .03 || now - _playStarted > .6) {
                _anchored = true;
                _anchorSong = raw;
                _anchorTime = now;
            }
        }
        else {
            // Moving the tempo slider re-anchors here, which keeps the
            // line moving at whatever speed is being heard rather than
            // jumping to it.
            if (Math.Abs(tempo - _anchorTempo) > 1e-9) {
                // Banks the time played at the old tempo before switching.
                _anchorSong += (now - _anchorTime) * _anchorTempo;
                _anchorTime = now;
                _anchorTempo = tempo;
            }
            // The lookahead is wall time, scaled by the current tempo.
            raw = _anchorSong + (now - _anchorTime + lookahead) * _anchorTempo;
        }
        return Wrap(raw);
    }

    // Seconds of audio the device reports having played since it was
    // told to play.
    private double DeviceSeconds() {
        // Bytes played over bytes a second. An error counts as nothing played.
        try { return _output is { } output ? output.GetPosition() / (double)_bytesPerSecond : 0; }
        catch { return 0; }
    }

    // Playing inside a looped section that began within it, the position
    // wraps back to the section's start. The result is kept within the mix.
    private double Wrap(double song) {
        var rate = 44100d;
        // Wraps only if playback started inside the section, with 1 ms of slack. Starting before
        // the section plays straight through it.
        if (Engine.Loop is var (a, b) && _startSeconds >= a / rate - .001
            && _startSeconds < b / rate && b > a && song >= b / rate)
            song = a / rate + (song - a / rate) % ((b - a) / rate);
        return Math.Clamp(song, 0, Engine.Length / rate);
    }

    public double AudibleSeconds => PlayheadSeconds();

    public void Dispose() {
        Halt();
        Engine.Dispose();
    }

    // Renders a stem to disk at the given tempo and pitch through the same
    // stretcher the player uses, with the level baked in when it is not unity.
    public static void Render(string decodedWav, string destination, double tempo, double semitones, float level = 1) {
        using var engine = new PlaybackEngine();
        engine.Add(new MixTrack("render", decodedWav));
        var stretch = new TimeStretchProvider(engine) { Tempo = tempo, PitchSemitones = semitones };
        ISampleProvider source = stretch;
        // No volume stage at unity.
        if (Math.Abs(level - 1) > .0001f)
            source = new VolumeSampleProvider(stretch) { Volume = level };
        // Written as 24-bit PCM. Writing reads until 0, so the stretcher's flushed tail is
        // included.
        WaveFileWriter.CreateWaveFile(destination, new SampleToWaveProvider24(source));
    }
}
