using NAudio.Wave;

namespace StemCellResearch.Audio;

// Applies the master volume to the whole mix and reports the loudest
// left and right seen since the last look.
public sealed class MeterProvider : ISampleProvider {
    private readonly ISampleProvider _source;
    private readonly object _sync = new();
    private float _left, _right;

    // The master level.
    public volatile float Volume = 1;

    public MeterProvider(ISampleProvider source) { _source = source; }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count) {
        var read = _source.Read(buffer, offset, count);
        // Read once, so a change from another thread cannot give one block two different levels.
        var volume = Volume;
        float l = 0, r = 0;
        // Steps through whole left/right pairs of interleaved stereo.
        for (var i = 0; i + 1 < read; i += 2) {
            var a = buffer[offset + i] * volume;
            var b = buffer[offset + i + 1] * volume;
            buffer[offset + i] = a;
            buffer[offset + i + 1] = b;
            l = Math.Max(l, Math.Abs(a));
            r = Math.Max(r, Math.Abs(b));
        }
        lock (_sync) {
            // Peaks build up across reads until TakePeaks clears them, so no block between two
            // looks is missed.
            _left = Math.Max(_left, l);
            _right = Math.Max(_right, r);
        }
        return read;
    }

    // The peaks since the last call, capped at unity, then reset.
    public (double Left, double Right) TakePeaks() {
        lock (_sync) {
            // Peaks are measured after the volume is applied, so a master level above 1 can exceed
            // unity.
            var peak = (Math.Min(1, _left), Math.Min(1, _right));
            _left = _right = 0;
            return peak;
        }
    }
}
