/*
 * Estimates a song's musical key and reference tuning from decoded audio files. Estimate opens
 * each file, picks evenly spaced windows, averages and decimates each channel to roughly 11 kHz,
 * and passes each 8192-sample block to Add on one shared instance. Add runs an in-place radix-2
 * FFT, keeps salient spectral peaks, and accumulates normalised pitch energy and a cents histogram
 * in instance fields. Result and TuningOffset only read those fields, so every Add call must come
 * before the estimate is read.
 */
using NAudio.Wave;
using StemCellResearch.Audio;

namespace StemCellResearch.Models;

/// <summary>
/// Estimates the key of a song from decoded WAV files. Each file is cut into
/// Hann-windowed frames and spectral peaks are collected into 10-cent pitch bins.
/// The bins are kept separately for bass, middle and upper bands. A reference
/// tuning is estimated from the peaks, and the bins are folded into a tuning-aware
/// 12-class chroma. That chroma is matched against major and minor profiles and
/// against scale templates.
/// </summary>
public sealed class SongKeyAnalyzer
{
    /// <summary>
    /// Indexed by semitone interval above the tonic. Result subtracts the mean and divides by the
    /// norm, so only the shape of these weights matters.
    /// </summary>
    private static readonly double[] MajorProfile =
        [6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88];

    private static readonly double[] MinorProfile =
        [6.33, 2.68, 3.52, 5.38, 2.60, 3.53, 2.54, 4.75, 3.98, 2.69, 3.34, 3.17];

    /// <summary>
    /// Uses the same interval indexing and the same centred correlation as the profiles, but counts
    /// twice as much in the final score.
    /// </summary>
    private static readonly double[] MajorScale =
        [4, 0, 2, 0, 3, 2, 0, 3, 0, 2, 0, 2];

    private static readonly double[] MinorScale =
        [4, 0, 2, 3, 0, 2, 0, 3, 2, 0, 2, 1];

    /// <summary>
    /// Must be a power of two for the bit-reversal table and the butterfly passes. Add ignores
    /// blocks of any other length.
    /// </summary>
    public const int Size = 8192;
    /// <summary>
    /// Bin b holds MIDI pitch b/10 folded modulo 12, so pitch class p occupies bins 10p to 10p+9.
    /// </summary>
    private const int PitchBins = 120; // 10 cents per bin
    /// <summary>
    /// Each tonal window adds a total of exactly 1 here, because band weights are renormalised. The
    /// sum therefore equals _tonalWindows, which Result relies on when it scales thresholds.
    /// </summary>
    private readonly double[] _pitchEnergy = new double[PitchBins];
    /// <summary>
    /// 1-cent buckets of the offset from A440, modulo 100. Each window with enough tuning evidence
    /// adds a total of 1.
    /// </summary>
    private readonly double[] _tuningHistogram = new double[100];
    private int _tonalWindows;
    private int _tuningWindows;

    /// <summary>
    /// Symmetric window that is zero at both ends.
    /// </summary>
    private static readonly double[] Hann = Enumerable.Range(0, Size)
        .Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Size - 1)))
        .ToArray();

    /// <summary>
    /// Entry k is e^(-2πik/Size), the forward-transform sign.
    /// </summary>
    private static readonly (double c, double s)[] Twiddle = Enumerable.Range(0, Size / 2)
        .Select(i => { var a = -2 * Math.PI * i / Size; return (Math.Cos(a), Math.Sin(a)); })
        .ToArray();

    private static readonly int[] BitReverse = BuildBitReverse();

    private static int[] BuildBitReverse()
    {
        var r = new int[Size];
        // The reverse of i is the reverse of i>>1 shifted right, with i's low bit moved to the
        // top. For Size 8, i=6 (110) gives r[3]=6 shifted to 3 (011).
        for (var i = 1; i < Size; i++) r[i] = (r[i >> 1] >> 1) | ((i & 1) * (Size >> 1));
        return r;
    }

    public void Add(double[] samples, double sampleRate)
    {
        if (samples.Length != Size || sampleRate <= 0) return;
        var re = new double[Size];
        var im = new double[Size];
        // Scattering into bit-reversed order lets the butterflies below produce output in natural
        // order.
        for (var i = 0; i < Size; i++) re[BitReverse[i]] = samples[i] * Hann[i];
        for (var len = 2; len <= Size; len *= 2)
        {
            var half = len / 2;
            // The stride picks e^(-2πik/len) out of the Size-length table for this pass.
            var stride = Size / len;
            for (var start = 0; start < Size; start += len)
                for (var k = 0; k < half; k++)
                {
                    var i = start + k;
                    var j = i + half;
                    var (c, s) = Twiddle[k * stride];
                    var tre = c * re[j] - s * im[j];
                    var tim = c * im[j] + s * re[j];
                    // The j outputs must be computed before re[i] and im[i] are overwritten.
                    re[j] = re[i] - tre; im[j] = im[i] - tim;
                    re[i] += tre; im[i] += tim;
                }
        }
        var binHz = sampleRate / Size;
        // At 11025 Hz, binHz is about 1.346, so minBin is 33 and maxBin is 2600.
        var minBin = Math.Max(2, (int)(45 / binHz));
        var maxBin = Math.Min(Size / 2 - 2, (int)(3500 / binHz));
        if (maxBin <= minBin) return;
        // Extends 13 bins past maxBin, capped at Nyquist, so the floor probes at i+skip (skip at
        // most 12) stay inside the array.
        var power = new double[Math.Min(Size / 2, maxBin + 13) + 1];
        for (var i = 0; i < power.Length; i++) power[i] = re[i] * re[i] + im[i] * im[i];
        var max = 0.0;
        var noiseSum = 0.0;
        for (var i = minBin; i < maxBin; i++) { max = Math.Max(max, power[i]); noiseSum += power[i]; }
        // Rejects near-silent frames, and frames whose maximum is under 12 times the mean power.
        // Rejected frames do not count toward _tonalWindows.
        if (max <= 1e-4 || max <= noiseSum / (maxBin - minBin) * 12) return;
        var bins = new[] { new double[PitchBins], new double[PitchBins], new double[PitchBins] };
        var totals = new double[3];
        var tuning = new double[100];
        var tuningWeight = 0.0;
        for (var i = minBin; i < maxBin; i++)
        {
            // Keeps only local maxima above 0.016% of the frame maximum. Ties are allowed on the
            // right only, so a plateau counts once, at its first bin.
            if (power[i] <= power[i - 1] || power[i] < power[i + 1] || power[i] <= max * .00016) continue;
            // The floor distance grows by about 2.2% of the bin index, clamped to 3–12. For
            // example, bin 300 gives 7.
            var skip = Math.Max(3, Math.Min(12, (int)Analysis.Round(i * 0.022)));
            if (i < skip || i + skip >= power.Length) continue;
            // Salience: how far the peak stands above the floor measured skip bins away.
            var floor = (power[i - skip] + power[i + skip] + power[i - skip + 1] + power[i + skip - 1]) / 4;
            // A floor at 4% of the peak power gives 0.8. A peak passes only if its floor is below
            // about 30% of its power.
            var salience = 1 - Math.Sqrt(floor / power[i]);
            if (salience <= .45) continue;
            // Parabolic interpolation on log power gives a sub-bin offset clamped to ±0.5. A
            // non-concave neighbourhood gets no shift, and 1e-20 avoids taking the log of zero.
            var a = Math.Log(Math.Max(1e-20, power[i - 1]));
            var b = Math.Log(power[i]);
            var c = Math.Log(Math.Max(1e-20, power[i + 1]));
            var vertex = a - 2 * b + c;
            var shift = vertex < -1e-9
                ? Math.Max(-.5, Math.Min(.5, (a - c) / (2 * vertex))) : 0;
            var hz = (i + shift) * binHz;
            // Only peaks from 49 to 2200 Hz contribute, which is narrower than the scanned bin
            // range.
            if (hz is < 49 or >= 2200) continue;
            // MIDI pitch rounded to 10-cent steps and folded into one octave.
            var midi = 69 + 12 * Math.Log2(hz / 440);
            // The double modulo keeps negatives in range. A440 gives MIDI 69, then 690 % 120 = 90,
            // pitch class 9.
            var pc = ((int)Analysis.Round(midi * 10) % PitchBins + PitchBins) % PitchBins;
            var band = hz < 160 ? 0 : hz < 560 ? 1 : 2;
            // Louder and more salient peaks weigh more. Salience is squared, so it dominates.
            var weight = Math.Pow(power[i] / max, .45) * salience * salience;
            bins[band][pc] += weight;
            totals[band] += weight;
            // Tuning evidence is stricter: 90–1800 Hz, salience above .75, and at least 0.8% of
            // the frame maximum.
            if (hz is >= 90 and <= 1800 && salience > .75 && power[i] > max * .008)
            {
                var la = Math.Sqrt(power[i - 1] / power[i]);
                var lc = Math.Sqrt(power[i + 1] / power[i]);
                // A second sub-bin offset, computed from the neighbour amplitude ratios la and lc
                // rather than from log power.
                var lv = 2 * (lc - la) / (2 + la + lc);
                // Sums how far each measured neighbour ratio departs from the ratio predicted by
                // lv. A large mismatch excludes the peak from tuning.
                var asymmetry = Math.Abs(la - (1 - lv) / (2 + lv))
                    + Math.Abs(lc - (1 + lv) / (2 - lv));
                if (Math.Abs(lv) <= .5 && asymmetry < .4)
                {
                    var parabolicHz = (i + lv) * binHz;
                    var cents = 1200 * Math.Log2(parabolicHz / 440);
                    var lower = (int)Math.Floor(cents);
                    var frac = cents - lower;
                    // Splits the peak linearly between adjacent 1-cent buckets, wrapping 99 to 0.
                    // For −13.3 cents, lower is −14 and the bucket is 86, which gets 0.3, while
                    // bucket 87 gets 0.7.
                    var bucket = ((lower % 100) + 100) % 100;
                    var peakWeight = Math.Pow(power[i] / max, .65)
                        * salience * (1 - asymmetry);
                    tuning[bucket] += peakWeight * (1 - frac);
                    tuning[(bucket + 1) % 100] += peakWeight * frac;
                    tuningWeight += peakWeight;
                }
            }
        }
        // The middle band weighs most. Only bands whose total exceeds .09 take part, and their
        // weights are renormalised. With bands 1 and 2 alone, band 1 gets .47/.77, about .61 of
        // the window.
        var weights = new[] { .23, .47, .30 };
        var contributing = Enumerable.Range(0, 3).Where(r => totals[r] > .09).ToList();
        var contributionWeight = contributing.Sum(r => weights[r]);
        if (contributionWeight <= 0) return;
        foreach (var r in contributing)
        {
            var k = weights[r] / (totals[r] * contributionWeight);
            for (var pc = 0; pc < PitchBins; pc++) _pitchEnergy[pc] += bins[r][pc] * k;
        }
        _tonalWindows++;
        // Tuning evidence is normalised per window, so one loud window cannot outweigh the others.
        if (tuningWeight > .04)
        {
            for (var c = 0; c < 100; c++) _tuningHistogram[c] += tuning[c] / tuningWeight;
            _tuningWindows++;
        }
    }

    /// <summary>Reference pitch relative to A440 in cents, estimated across the
    /// retained tonal windows. It is the weighted centroid of the histogram within
    /// ±6 cents of the smoothed peak. Sparse or ambiguous evidence gives null.</summary>
    private double? TuningOffset
    {
        get
        {
            if (_tuningWindows < 3) return null;
            var smoothed = new double[100];
            // Circular triangular smoothing over ±8 cents, with weights from 1 at the centre down
            // to 1/9. The kernel sums to 9, so smoothed mass is nine times _tuningWindows.
            for (var c = 0; c < 100; c++)
                for (var d = -8; d <= 8; d++)
                    smoothed[c] += (9 - Math.Abs(d)) / 9.0 * _tuningHistogram[(c + d + 100) % 100];
            var peak = 0;
            // On ties, the lowest bucket wins.
            for (var c = 1; c < 100; c++) if (smoothed[c] > smoothed[peak]) peak = c;
            // A weak or broad peak is not enough.
            if (smoothed[peak] < .24 * _tuningWindows) return null;
            for (var c = 0; c < 100; c++)
            {
                var d = Math.Abs(peak - c);
                // Returns null when a bucket at least 18 cents away, measured circularly, reaches
                // 78% of the peak, meaning two competing tunings.
                if (Math.Min(d, 100 - d) >= 18 && smoothed[c] >= .78 * smoothed[peak])
                    return null;
            }
            var weighted = 0.0;
            var mass = 0.0;
            for (var d = -6; d <= 6; d++)
            {
                var value = _tuningHistogram[(peak + d + 100) % 100];
                weighted += d * value;
                mass += value;
            }
            if (mass <= 0) return null;
            // Centroid of the unsmoothed histogram within ±6 buckets of the peak.
            var cents = peak + weighted / mass;
            // Wraps into roughly −50 to 50 cents. For example, 97 becomes −3.
            return cents - 100 * Analysis.Round(cents / 100);
        }
    }

    public SongKeyEstimate Result
    {
        get
        {
            // Computed before any early return, so even results without a key carry the tuning.
            var tuning = new ReferenceTuning { OffsetCents = TuningOffset };
            var none = new SongKeyEstimate { Key = null, Tuning = tuning };
            if (_tonalWindows < 3) return none;
            // Circular mean of the 10-cent positions gives the chroma grid's offset.
            var ux = 0.0;
            var uy = 0.0;
            for (var pc = 0; pc < PitchBins; pc++)
            {
                // The angle comes from a bin's position within its semitone, so the vector mean
                // finds the dominant fractional offset. Energy at positions ending in 9 gives a
                // reference of −0.1 semitone.
                var angle = 2 * Math.PI * (pc % 10) / 10;
                ux += _pitchEnergy[pc] * Math.Cos(angle);
                uy += _pitchEnergy[pc] * Math.Sin(angle);
            }
            // Each window adds unit energy, so this length per window is at most 1. A value of .12
            // or less means the positions are spread across the semitone.
            if (Math.Sqrt(ux * ux + uy * uy) / _tonalWindows <= .12) return none;
            var reference = Math.Atan2(uy, ux) / (2 * Math.PI);
            var chroma = new double[12];
            for (var b = 0; b < PitchBins; b++)
            {
                var relative = b / 10.0 - reference;
                var pc = Analysis.Round(relative);
                // Weight falls linearly from 1 at the grid centre to .675 at half a semitone.
                // Rounding to 12 wraps to class 0.
                chroma[((int)pc + 12) % 12] += _pitchEnergy[b] * (1 - .65 * Math.Abs(relative - pc));
            }
            var active = chroma.Sum();
            // Needs at least three pitch classes above 4.5% of the energy, and enough contrast
            // away from a flat chroma.
            if (chroma.Count(v => v > active * .045) < 3) return none;
            var residual = chroma.Select(v => v - active / 12).ToArray();
            var rn = Math.Sqrt(residual.Sum(v => v * v));
            if (rn <= active * .045) return none;
            var tonicCandidates = new List<(SongKey Key, double Score, double Harmony)>();
            foreach (var minor in new[] { false, true })
            {
                var profile = minor ? MinorProfile : MajorProfile;
                var profileMean = profile.Sum() / 12;
                var profileResidual = profile.Select(v => v - profileMean).ToArray();
                // Dividing by the product of norms makes profileSum/pn a cosine of centred
                // vectors. Rotating by the tonic aligns interval i with class tonic+i.
                var pn = rn * Math.Sqrt(profileResidual.Sum(v => v * v));
                var scale = minor ? MinorScale : MajorScale;
                var scaleMean = scale.Sum() / 12;
                var scaleResidual = scale.Select(v => v - scaleMean).ToArray();
                var sn = rn * Math.Sqrt(scaleResidual.Sum(v => v * v));
                for (var tonic = 0; tonic < 12; tonic++)
                {
                    var profileSum = 0.0;
                    var scaleSum = 0.0;
                    for (var i = 0; i < 12; i++)
                    {
                        var value = residual[(tonic + i) % 12];
                        profileSum += profileResidual[i] * value;
                        scaleSum += scaleResidual[i] * value;
                    }
                    // Minor versus major third and sixth nudge the mode.
                    var thirdDelta = chroma[(tonic + 3) % 12] - chroma[(tonic + 4) % 12];
                    var sixthDelta = chroma[(tonic + 8) % 12] - chroma[(tonic + 9) % 12];
                    var modeCue = Math.Max(-0.1, Math.Min(0.1,
                        0.8 * (thirdDelta + 0.5 * sixthDelta) / active));
                    // The profile correlation counts one third, the scale template two thirds.
                    var harmony = profileSum / pn + (minor ? modeCue : -modeCue);
                    var score = (harmony + 2 * scaleSum / sn) / 3;
                    tonicCandidates.Add((new(tonic, minor), score, harmony));
                }
            }
            tonicCandidates = tonicCandidates.OrderByDescending(s => s.Score).ToList();
            var best = tonicCandidates[0];
            // Scores below .45 yield no key.
            if (best.Score < .45) return none;
            var harmonyKey = tonicCandidates.MaxBy(s => s.Harmony).Key;
            // Tentative when windows are few, the score is low, the runner-up is within .08,
            // harmony alone prefers another key, contrast is weak, or the grid offset exceeds 0.4
            // semitone.
            var tentative = _tonalWindows < 6 || best.Score < .68
                || best.Score - tonicCandidates[1].Score < .08
                || harmonyKey != best.Key
                || rn < active * .09 || Math.Abs(reference) > .4;
            return new SongKeyEstimate { Key = best.Key, Tentative = tentative,
                Tuning = tuning };
        }
    }

    /// <summary>
    /// Analyse every decoded WAV supplied for a song. Up to 72 windows per file
    /// feed one shared analyzer.
    /// </summary>
    public static SongKeyEstimate Estimate(
        IEnumerable<string> decodedWavs, CancellationToken token = default)
    {
        var analyzer = new SongKeyAnalyzer();
        var analysed = false;
        foreach (var wav in decodedWavs)
        {
            try
            {
                using var r = new WaveFileReader(wav);
                double sampleRate = r.WaveFormat.SampleRate;
                var total = r.SampleCount;
                if (sampleRate <= 0 || total <= 0) continue;
                // For example, 44.1 kHz gives decimation 4 (11025 Hz) and 48 kHz gives 4 (12000
                // Hz).
                var decimation = Math.Max(1, (int)Analysis.Round(sampleRate / 11025.0));
                var extract = Size * (long)decimation;
                var maxStart = Math.Max(0, total - extract);
                // One window per half-extract hop, at least 1 and at most 72. A 3-minute file at
                // 44.1 kHz gives 483, capped at 72.
                var windows = (int)Math.Min(72, Math.Max(1,
                    1 + maxStart / Math.Max(1, extract / 2)));
                for (var k = 0; k < windows; k++)
                {
                    // Cancellation discards all partial work and returns an empty estimate.
                    if (token.IsCancellationRequested) return new();
                    // Starts are spread evenly from 0 to maxStart. A single window starts at 0.
                    var start = maxStart * k / Math.Max(1, windows - 1);
                    var frameCount = (int)Math.Min(extract, total - start);
                    var interleaved = AudioDecoder.ReadFrames(r, start, frameCount);
                    // Treats the samples as two interleaved channels.
                    var frames = interleaved.Length / 2;
                    if (frames <= 0) continue;
                    analysed = true;
                    for (var channel = 0; channel < 2; channel++)
                    {
                        var mono = new double[Size];
                        // Short windows leave the tail of mono at zero, so Add still receives Size
                        // samples.
                        for (var i = 0; i < frames / decimation; i++)
                        {
                            // Boxcar average before decimation as a simple anti-alias filter.
                            var sum = 0.0;
                            for (var j = 0; j < decimation; j++)
                                sum += interleaved[(i * decimation + j) * 2
                                    + channel];
                            mono[i] = sum / decimation;
                        }
                        // Each channel is a separate Add call, so one window can count twice
                        // toward _tonalWindows.
                        analyzer.Add(mono, sampleRate / decimation);
                    }
                }
            }
            catch
            {
                // Skip files that cannot be read.
            }
        }
        // Unreadable is set only when no window produced any frames.
        return analysed ? analyzer.Result : new() { Key = null, Unreadable = true };
    }
}
