using System.Text.Json.Serialization;
using StemCellResearch.Audio;

namespace StemCellResearch.Models;

/// <summary>A song's key — a tonic pitch class plus whether it's major or minor.</summary>
public sealed record SongKey(
    [property: JsonPropertyName("tonic")] int Tonic,
    [property: JsonPropertyName("minor")] bool Minor)
{
    /// <summary>
    /// Indexed by pitch class, with 0 = C. Major keys prefer flats; minor keys spell C♯ and G♯ with
    /// sharps.
    /// </summary>
    static readonly string[] MajorNames =
        ["C", "D♭", "D", "E♭", "E", "F", "F♯", "G", "A♭", "A", "B♭", "B"];
    static readonly string[] MinorNames =
        ["C", "C♯", "D", "E♭", "E", "F", "F♯", "G", "G♯", "A", "B♭", "B"];

    /// <summary>Names the key reached by shifting <i>semitones + cents</i> as one figure,
    /// rounded to the nearest semitone; any remainder is shown in cents.</summary>
    public string PracticeName(double semitones, double cents)
    {
        // Semitones and cents are combined first so the rounding spans both. E.g. 1 st + 60¢ = 160
        // → key +2, fine −40¢. And 1 st − 60¢ = 40 → key 0, fine +40¢.
        int total = (int)Analysis.Round(semitones * 100 + cents);
        int key = (int)Analysis.Round(total / 100.0);
        int fine = total - key * 100;
        return Name(key) + (fine == 0 ? "" : $" ({fine:+0;-0}¢)");
    }

    public string Name(int shift = 0)
    {
        // The extra +12 and % 12 keep the index in 0..11 for a negative shift. E.g. tonic 2, shift
        // −5: −3 → 9.
        int t = ((Tonic % 12 + shift % 12) % 12 + 12) % 12;
        return (Minor ? MinorNames[t] : MajorNames[t]) + (Minor ? " minor" : " major");
    }
}

/// <summary>How far the recording's tuning sits from A440, in cents (positive = sharp).
/// A correction is offered only for finite offsets within ±50¢.</summary>
public sealed class ReferenceTuning
{
    [JsonPropertyName("offsetCents")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? OffsetCents { get; init; }

    /// <summary>Cents to transpose so the recording sits at A440; <c>null</c> for
    /// non-finite offsets or ones beyond ±50¢.</summary>
    [JsonIgnore]
    public double? CorrectionCents => OffsetCents is { } offset
        && double.IsFinite(offset) && Math.Abs(offset) <= 50
            ? -offset
            : null;

    /// <summary>
    /// Gives the frequency the recording's A lands on after shifting by fineCents. E.g. offset +12:
    /// Hertz(0) ≈ 443.05, and Hertz(−12) = 440.
    /// </summary>
    public double? Hertz(double fineCents = 0) => CorrectionCents is { } corr
        ? 440 * Math.Pow(2, (fineCents - corr) / 1200)
        : null;

    /// <summary>
    /// Compares in tenths of a hertz, so values that round to 440.0 count as A440.
    /// </summary>
    public bool IsAt440(double fineCents) => Hertz(fineCents) is { } hz
                                             && Analysis.Round(hz * 10) == 4400;
}

public sealed class SongKeyEstimate
{
    [JsonPropertyName("key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SongKey? Key { get; init; }

    [JsonPropertyName("tentative")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Tentative { get; init; }   // borderline — name it with "likely"

    [JsonPropertyName("unreadable")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Unreadable { get; init; }  // the audio couldn't be read at all

    [JsonPropertyName("tuning")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceTuning? Tuning { get; set; }
}

/// <summary>The two key lines the practice bar shows, worked out once from a
/// <see cref="SongKeyEstimate"/>: the song's own key ("Original"), and that key transposed by
/// the current pitch change ("Practice", as <see cref="SongKey.PracticeName"/> names it).
/// Without a key to show, "Original" reads a status message and "Practice" reads "—".</summary>
public readonly struct PracticeKeyReadout
{
    public string Original { get; }
    public string Practice { get; }

    public PracticeKeyReadout(SongKeyEstimate? estimate, bool hasAudio, double semitones, double cents)
    {
        if (estimate?.Key is not { } key)
        {
            // Checks run in order: no audio, audio that couldn't be read, no estimate yet (still
            // detecting), then an estimate with no key.
            Original = !hasAudio ? "Open a song"
                : estimate?.Unreadable == true ? "Couldn’t read audio"
                : estimate is null ? "Detecting…" : "No clear key";
            Practice = "—";
            return;
        }
        // Only approximated when the key itself is uncertain — transposing doesn't resolve
        // "likely", it just makes the Practice line say the same thing about its own key.
        string approx = estimate.Tentative == true ? "Likely " : "";
        Original = approx + key.Name(0);
        Practice = approx + key.PracticeName(semitones, cents);
    }
}
