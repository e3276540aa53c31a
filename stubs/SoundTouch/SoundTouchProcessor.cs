// Replaces the SoundTouch.Net package (namespace SoundTouch), which no package
// registry here serves. It has only the members TimeStretchProvider calls, and
// does the work itself: tempo changes by overlap-add with a similarity search
// (WSOLA), pitch changes by resampling combined with that stretch.
using System.Runtime.InteropServices;

namespace SoundTouch;

public sealed class SoundTouchProcessor {
    // Windows of 2048 frames overlap by half; each may move up to 512 frames
    // from its place to line up with the audio before it.
    private const int Window = 2048, Hop = Window / 2, Search = 512;
    private static readonly float[] Hann = Enumerable.Range(0, Window)
        .Select(i => (float)(.5 - .5 * Math.Cos(2 * Math.PI * i / Window))).ToArray();

    private readonly List<float> _input = [], _stretched = [], _output = [];
    private float[] _overlap = [];
    private int _channels = 2;

    // Absolute frame positions in the stretch stage: where the next window
    // ideally starts, and where the previous one was taken from.
    private double _nextWindow;
    private long _previousWindow, _inputStart;
    private double _resamplePosition;

    // Output frames still owed for the input taken, so that a flush ends at
    // the length the tempo asks for.
    private double _owed;
    private bool _skipLead;

    public SoundTouchProcessor() => Clear();

    public int SampleRate { get; set; } = 44100;
    public int Channels { get => _channels; set { _channels = Math.Max(1, value); Clear(); } }
    public double Tempo { get; set; } = 1;
    public double Rate { get; set; } = 1;
    public double Pitch { get; set; } = 1;
    public double PitchSemiTones { set => Pitch = Math.Pow(2, value / 12); }

    // Frames ready to be received.
    public int AvailableSamples => _output.Count / _channels;

    public void Clear() {
        _input.Clear();
        _stretched.Clear();
        _output.Clear();
        _overlap = new float[Window * _channels];
        // Half a window of silence in front centres the first window on the
        // first frame; the half window it produces is not handed out.
        _input.AddRange(new float[Hop * _channels]);
        _skipLead = true;
        _inputStart = 0;
        _nextWindow = 0;
        _previousWindow = -Hop;
        _resamplePosition = 0;
        _owed = 0;
    }

    public void PutSamples(ReadOnlySpan<float> samples, int frames) {
        _input.AddRange(samples[..(frames * _channels)]);
        _owed += frames / (Tempo * Rate);
        Process();
    }

    // Pushes the audio still held inside through by feeding silence, then
    // keeps only as much as the input taken is worth.
    public void Flush() {
        var owed = (long)Math.Round(_owed);
        for (var i = 0; i < 8 && AvailableSamples < owed; i++) {
            _input.AddRange(new float[(Window + Search) * 2 * _channels]);
            Process();
        }
        var extra = AvailableSamples - owed;
        if (extra > 0) _output.RemoveRange(_output.Count - (int)extra * _channels, (int)extra * _channels);
        _owed = AvailableSamples;
    }

    public int ReceiveSamples(Span<float> destination, int maxFrames) {
        var frames = Math.Min(maxFrames, AvailableSamples);
        CollectionsMarshal.AsSpan(_output)[..(frames * _channels)].CopyTo(destination);
        _output.RemoveRange(0, frames * _channels);
        _owed -= frames;
        return frames;
    }

    private void Process() {
        // Resampling by the pitch factor changes length as well, so the
        // stretch makes up for it: it runs at tempo / pitch.
        var shift = Pitch * Rate;
        var step = Hop * Tempo / Pitch;
        while (true) {
            var ideal = (long)Math.Round(_nextWindow);
            var from = Math.Max(_inputStart, ideal - Search);
            var natural = _previousWindow + Hop;
            var needed = Math.Max(ideal + Search, natural) + Window;
            if (needed > _inputStart + _input.Count / _channels) break;
            var chosen = BestMatch(natural, from, ideal + Search);
            AddWindow(chosen);
            _previousWindow = chosen;
            _nextWindow += step;
            var keep = Math.Min((long)Math.Round(_nextWindow) - Search, _previousWindow + Hop);
            if (keep > _inputStart) {
                _input.RemoveRange(0, (int)(keep - _inputStart) * _channels);
                _inputStart = keep;
            }
        }
        Resample(shift);
    }

    // The start within [from, to] whose first half window sounds most like
    // the natural continuation of the window before it. Ties keep the
    // earliest, so an unchanged tempo takes the continuation itself.
    private long BestMatch(long natural, long from, long to) {
        var input = CollectionsMarshal.AsSpan(_input);
        long best = Math.Clamp(natural, from, to);
        double bestScore = double.NegativeInfinity;
        for (var candidate = from; candidate <= to; candidate += 2) {
            double dot = 0, energy = 1e-9;
            var a = (int)(candidate - _inputStart) * _channels;
            var b = (int)(natural - _inputStart) * _channels;
            for (var i = 0; i < Hop * _channels; i += 4 * _channels) {
                float x = input[a + i], y = input[b + i];
                dot += x * y;
                energy += x * x;
            }
            var score = dot / Math.Sqrt(energy);
            if (candidate == natural) score += 1e-6;
            if (score > bestScore) { bestScore = score; best = candidate; }
        }
        return best;
    }

    private void AddWindow(long start) {
        var input = CollectionsMarshal.AsSpan(_input);
        var at = (int)(start - _inputStart) * _channels;
        for (var i = 0; i < Window; i++)
            for (var c = 0; c < _channels; c++)
                _overlap[i * _channels + c] += input[at + i * _channels + c] * Hann[i];
        // The first half window is now complete.
        if (_skipLead) _skipLead = false;
        else _stretched.AddRange(_overlap.AsSpan(0, Hop * _channels));
        Array.Copy(_overlap, Hop * _channels, _overlap, 0, Hop * _channels);
        Array.Clear(_overlap, Hop * _channels, Hop * _channels);
    }

    // Reads the stretched audio at the pitch factor's speed, between samples
    // by straight-line interpolation.
    private void Resample(double shift) {
        var stretched = CollectionsMarshal.AsSpan(_stretched);
        var frames = stretched.Length / _channels;
        while (_resamplePosition + 1 < frames) {
            var i = (int)_resamplePosition;
            var t = (float)(_resamplePosition - i);
            for (var c = 0; c < _channels; c++) {
                var a = stretched[i * _channels + c];
                _output.Add(a + (stretched[(i + 1) * _channels + c] - a) * t);
            }
            _resamplePosition += shift;
        }
        var used = Math.Min(frames, (int)_resamplePosition);
        _stretched.RemoveRange(0, used * _channels);
        _resamplePosition -= used;
    }
}
