using NAudio.Wave;
using SoundTouch;

namespace StemCellResearch.Audio;

// Changes tempo and pitch independently of each other through SoundTouch.
public sealed class TimeStretchProvider : ISampleProvider {
    private readonly ISampleProvider _source;
    private readonly SoundTouchProcessor _processor = new();
    private readonly object _sync = new();
    private readonly float[] _input = new float[4096];
    private double _semitones;

    // Starts at 1 rather than relying on the processor having done so.
    private double _tempo = 1;

    // True once the end of the mix has been pushed through, so that the
    // flush is not pushed a second time.
    private bool _flushed;

    public TimeStretchProvider(ISampleProvider source) {
        _source = source;
        _processor.SampleRate = source.WaveFormat.SampleRate;
        _processor.Channels = source.WaveFormat.Channels;
        _processor.Tempo = 1;
        _processor.Pitch = 1;
        _processor.Rate = 1;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public double Tempo {
        get => _tempo;
        // The same range as the delay grid's tempos.
        set { lock (_sync) { _tempo = Math.Clamp(value, .25, 4); _processor.Tempo = _tempo; } }
    }

    public double PitchSemitones {
        get => _semitones;
        // Wider than the delay grid, which clamps anything beyond 12 semitones.
        set { lock (_sync) { _semitones = Math.Clamp(value, -24, 24); _processor.PitchSemiTones = _semitones; } }
    }

    public int QueuedFrames { get { lock (_sync) return _processor.AvailableSamples; } }

    public void Reset() {
        // Drops audio queued for the old position. Clearing the flag lets the next end be flushed.
        lock (_sync) { _processor.Clear(); _flushed = false; }
    }

    public int Read(float[] buffer, int offset, int count) {
        lock (_sync) {
            var channels = WaveFormat.Channels;
            // A count that is not a multiple of the channel count loses the remainder.
            var needed = count / channels;

            // Feeds the source in until enough frames are ready or the source runs dry.
            while (_processor.AvailableSamples < needed) {
                var read = _source.Read(_input, 0, _input.Length);
                if (read <= 0) {
                    // After the flush, reads return what is left and then 0, which ends the
                    // output.
                    if (_flushed) break;
                    // End of the mix: push the audio still held inside
                    // the stretcher through rather than dropping it.
                    _flushed = true;
                    _processor.Flush();
                    break;
                }
                // New input after a flush arms it again for the next end.
                _flushed = false;
                // The processor counts frames, not samples.
                _processor.PutSamples(_input.AsSpan(0, read), read / channels);
            }

            var frames = buffer.AsSpan(offset, needed * channels);
            // Cleared first so that a short delivery leaves silence rather
            // than stale samples.
            frames.Clear();
            var got = _processor.ReceiveSamples(frames, needed);
            return got * channels;
        }
    }
}
