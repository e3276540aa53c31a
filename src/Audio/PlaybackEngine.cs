using NAudio.Wave;

namespace StemCellResearch.Audio;

// Mixes every mounted stem.
public sealed class PlaybackEngine : ISampleProvider, IDisposable {
    private readonly object _sync = new();
    private readonly List<MixTrack> _tracks = [];
    private long _position;
    private float[] _scratch = new float[8192];
    private byte[] _bytes = new byte[32768]; // buffered stem bytes
    private long _loopStart = -1, _loopEnd = -1;   // section bounds in frames

    public WaveFormat WaveFormat => AudioDecoder.Format;
    public bool Ended { get; private set; }
    /// <summary>
    /// A copy, so callers can walk it while the mix thread changes the list.
    /// </summary>
    public IReadOnlyList<MixTrack> Tracks { get { lock (_sync) return _tracks.ToList(); } }
    public long Length { get { lock (_sync) return _tracks.Count == 0 ? 0 : _tracks.Max(t => t.Length); } }

    public long Position {
        // A 64-bit read that cannot tear while Read advances the position under the lock.
        get => Interlocked.Read(ref _position);
        set {
            lock (_sync) {
                // Kept within 0 and the mix length. With no tracks it is always 0.
                _position = Math.Clamp(value, 0, Math.Max(0, LengthUnlocked));
                Ended = false;
            }
        }
    }

    // The bounds of the looped section, in frames. Playback wraps
    // within them.
    public (long Start, long End)? Loop {
        get { lock (_sync) return _loopStart < 0 ? null : (_loopStart, _loopEnd); }
        set {
            lock (_sync) {
                // A section whose end is not after its start clears the loop.
                if (value is (var a, var b) && b > a) { _loopStart = a; _loopEnd = b; }
                else _loopStart = _loopEnd = -1;
                Ended = false;
            }
        }
    }
    private long LengthUnlocked => _tracks.Count == 0 ? 0 : _tracks.Max(t => t.Length);

    // Adding a stem that is already mounted swaps it in rather than doubling it.
    public void Add(MixTrack track) {
        lock (_sync) {
            Remove(track.Name);
            _tracks.Add(track);
        }
    }

    public void Remove(string name) {
        lock (_sync) {
            foreach (var track in _tracks.Where(t => t.Name == name).ToList()) {
                track.Dispose();
                _tracks.Remove(track);
            }
        }
    }

    public void SetGain(string name, float gain) {
        lock (_sync) foreach (var t in _tracks) if (t.Name == name) t.Gain = gain;
    }

    public void Clear() {
        lock (_sync) {
            foreach (var track in _tracks) track.Dispose();
            _tracks.Clear();
            _position = 0;
            _loopStart = _loopEnd = -1;
            Ended = false;
        }
    }

    public int Read(float[] buffer, int offset, int count) {
        lock (_sync) {
            var frames = count / 2;
            // Only whole frames are cleared and counted.
            Array.Clear(buffer, offset, frames * 2);
            var written = 0;
            var length = LengthUnlocked;
            while (written < frames) {
                // The end of the mix, or of the looped section inside it.
                var looping = _loopStart >= 0 && _loopEnd > _loopStart;
                // A loop end past the mix is cut back to the mix end.
                var bound = looping ? Math.Min(_loopEnd, length) : length;
                if (_position >= bound) {
                    // Wraps only if the start lies before the cut-back bound. A loop starting past
                    // the mix ends playback rather than spinning.
                    if (looping && bound > _loopStart) {
                        _position = _loopStart;
                        continue;
                    }
                    Ended = true;
                    break;
                }
                // The block stops at the bound, so the wrap lands on the exact frame.
                var block = (int)Math.Min(frames - written, bound - _position);
                foreach (var track in _tracks)
                    MixInto(track, buffer, offset + written * 2, block);
                _position += block;
                written += block;
            }
            // The ramps are complete, so the next read starts from the wanted gain.
            foreach (var t in _tracks) t.AppliedGain = t.Gain;
            return written * 2;
        }
    }

    private void MixInto(MixTrack track, float[] buffer, int at, int frames) {
        if (_position >= track.Length) return;
        // A stem shorter than the mix falls silent past its end.
        var available = (int)Math.Min(frames, track.Length - _position);
        // Skipped only when silent both before and after, so a fade down to zero still ramps.
        if (track.AppliedGain == 0 && track.Gain == 0) return;

        // Read the block from this track's own stream at this cursor, then
        // sum it in. Frames past the file's end stay as the silence that
        // was cleared before the mix.
        var byteCount = available * 8;
        // Grown but never shrunk, and shared by all tracks, so they are only valid under the lock.
        if (_bytes.Length < byteCount) _bytes = new byte[byteCount];
        if (_scratch.Length < available * 2) _scratch = new float[available * 2];
        track.Reader.Position = _position * 8;
        var got = 0;
        while (got < byteCount) {
            var n = track.Reader.Read(_bytes, got, byteCount - got);
            if (n <= 0) break;
            got += n;
        }
        // After a short read, only the samples that arrived are mixed.
        var samples = got / sizeof(float);
        Buffer.BlockCopy(_bytes, 0, _scratch, 0, samples * sizeof(float));
        var from = track.AppliedGain;
        var to = track.Gain;
        var readFrames = samples / 2;
        for (var i = 0; i < readFrames; i++) {
            // One ramp shared by both channels.
            var g = readFrames > 1 ? from + (to - from) * i / (readFrames - 1) : to;
            buffer[at + i * 2] += _scratch[i * 2] * g;
            buffer[at + i * 2 + 1] += _scratch[i * 2 + 1] * g;
        }
    }

    public void Dispose() => Clear();
}
