using NAudio.Wave;

namespace StemCellResearch.Audio;

// What the waveform and the tempo field are drawn from: peak levels and an
// estimated tempo of a decoded WAV.
public static class Analysis {
    private const int Block = 65536;

    // Halves are rounded away from zero, as a person rounds them.
    public static double Round(double x) => Math.Round(x, MidpointRounding.AwayFromZero);

    // At most count peak levels (0..1), covering the whole file in order.
    public static float[] Peaks(string wav, int count, CancellationToken token = default) {
        using var reader = new WaveFileReader(wav);
        var frames = reader.SampleCount;
        var channels = reader.WaveFormat.Channels;
        var peaks = new float[Math.Max(0, Math.Min(count, frames))];
        if (peaks.Length == 0) return peaks;
        for (long at = 0; at < frames; at += Block) {
            token.ThrowIfCancellationRequested();
            var samples = AudioDecoder.ReadFrames(reader, at, Block);
            if (samples.Length == 0) break;
            for (var i = 0; i < samples.Length; i++) {
                var bucket = (at + i / channels) * peaks.Length / frames;
                peaks[bucket] = Math.Max(peaks[bucket], Math.Min(1, Math.Abs(samples[i])));
            }
        }
        return peaks;
    }

    // The tempo in BPM, from how strongly the sound rises at each moment and
    // how regularly those rises repeat. The fastest steady pulse is reported,
    // so a caller may halve a double-time reading. Silence gives 0.
    public static double EstimateBpm(string wav) {
        const int hop = 256;
        using var reader = new WaveFileReader(wav);
        var channels = reader.WaveFormat.Channels;
        var fps = reader.WaveFormat.SampleRate / (double)hop;

        // Energy in each hop of the mono mix, differenced first so that
        // attacks count for more than slow swells of held notes.
        var energy = new List<double>();
        double sum = 0, last = 0;
        var filled = 0;
        for (long at = 0; ; at += Block) {
            var samples = AudioDecoder.ReadFrames(reader, at, Block);
            if (samples.Length == 0) break;
            for (var i = 0; i + channels <= samples.Length; i += channels) {
                double mono = 0;
                for (var c = 0; c < channels; c++) mono += samples[i + c];
                sum += (mono - last) * (mono - last);
                last = mono;
                if (++filled < hop) continue;
                energy.Add(sum);
                sum = filled = 0;
            }
        }
        var loudest = energy.Count == 0 ? 0 : energy.Max();
        if (loudest <= 0) return 0;

        // Onset strength: the rise in log energy, ignoring falls. The floor
        // keeps near-silent moments from counting as rises.
        var floor = energy.Average() * .05;
        var onset = new double[energy.Count];
        for (var i = 1; i < onset.Length; i++)
            onset[i] = Math.Max(0, Math.Log(energy[i] + floor) - Math.Log(energy[i - 1] + floor));
        // Smoothed, so a beat that falls between hops still makes one peak.
        var smooth = new double[onset.Length];
        for (var i = 0; i < onset.Length; i++)
            for (var d = -2; d <= 2; d++)
                if (i + d >= 0 && i + d < onset.Length) smooth[i] += onset[i + d] * (3 - Math.Abs(d));
        var mean = smooth.Average();
        for (var i = 0; i < onset.Length; i++) onset[i] = smooth[i] - mean;

        // Periodicity: the autocorrelation of the onset strength, for beats
        // between 40 and 320 BPM and four of their multiples.
        var minLag = (int)(fps * 60 / 320);
        var maxLag = Math.Min((int)(fps * 60 / 40), onset.Length / 2);
        if (maxLag <= minLag + 2) return 0;
        var ac = new double[Math.Min(onset.Length - 1, 4 * maxLag + 3)];
        for (var lag = 1; lag < ac.Length; lag++) {
            double s = 0;
            for (var i = lag; i < onset.Length; i++) s += onset[i] * onset[i - lag];
            ac[lag] = s / (onset.Length - lag);
        }

        var peaks = Enumerable.Range(minLag, maxLag - minLag)
            .Where(l => ac[l] > 0 && ac[l] >= ac[l - 1] && ac[l] >= ac[l + 1]).ToList();
        if (peaks.Count == 0) return 60 * fps / Enumerable.Range(minLag, maxLag - minLag).MaxBy(l => ac[l]);
        var strongest = peaks.Max(l => ac[l]);
        var beat = peaks.First(l => ac[l] >= .8 * strongest);

        // The peak at each multiple of the beat narrows down its length.
        double lengths = 0, count = 0;
        for (var k = 1; k <= 4; k++) {
            var near = (int)Round(beat * k);
            if (near + 3 >= ac.Length) break;
            var top = Enumerable.Range(near - 2, 5).MaxBy(l => ac[l]);
            lengths += top + Vertex(ac[top - 1], ac[top], ac[top + 1]);
            count += k;
        }
        return 60 * fps / (lengths / count);
    }

    // Where the peak of a parabola through three neighbours lies, relative to the middle one.
    private static double Vertex(double a, double b, double c) {
        var curve = a - 2 * b + c;
        return curve < 0 ? Math.Clamp(.5 * (a - c) / curve, -.5, .5) : 0;
    }
}
