using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StemCellResearch.Models;

/// <summary>
/// What is worth remembering about a song that has been prepared: which song it is, and where the
/// practice selection was. Written as <c>practice.json</c> next to the stems.
/// </summary>
public sealed class StemPractice
{
    /// <summary>Which song these stems came from. Empty when unknown.</summary>
    [JsonPropertyName("song")] public string Song { get; init; } = "";

    /// <summary>The source song's original tempo.</summary>
    [JsonPropertyName("originalBPM")] public double OriginalBpm { get; init; } = 120;

    [JsonPropertyName("sourcePath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourcePath { get; init; }

    /// <summary>The practice tempo the stems were saved at.</summary>
    [JsonPropertyName("targetBPM")] public double TargetBpm { get; init; } = 120;

    [JsonPropertyName("selection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[]? SelectionArray { get; init; }

    /// <summary>
    /// Only a two-element array with start before end counts as a selection; anything else reads as
    /// none. Only the raw array is written to the file.
    /// </summary>
    [JsonIgnore]
    public (double Start, double End)? Selection =>
        SelectionArray is { Length: 2 } a && a[0] < a[1] ? (a[0], a[1]) : null;

    [JsonPropertyName("semitones")] public double Semitones { get; init; }

    [JsonPropertyName("fineCents")] public double FineCents { get; init; }

    /// <summary>The key estimate of the song, omitted when there is none.</summary>
    [JsonPropertyName("keyEstimate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SongKeyEstimate? KeyEstimate { get; init; }

    /// <summary>
    /// Overwrites any existing practice.json; unlike Read, I/O and serialization errors reach the
    /// caller.
    /// </summary>
    public void Save(string folder) =>
        File.WriteAllText(Path.Combine(folder, "practice.json"), JsonSerializer.Serialize(this));

    /// <summary>Null when absent or unreadable — practice metadata is never worth a failed load.</summary>
    public static StemPractice? Read(string folder)
    {
        // A missing file, an unreadable file and malformed JSON all end up as null.
        try
        {
            var p = JsonSerializer.Deserialize<StemPractice>(File.ReadAllText(Path.Combine(folder, "practice.json")));
            // A file with a zero, negative or non-finite tempo is dropped whole, so callers can
            // divide by either tempo without checking.
            return p is not null && double.IsFinite(p.OriginalBpm) && p.OriginalBpm > 0
                && double.IsFinite(p.TargetBpm) && p.TargetBpm > 0 ? p : null;
        }
        catch
        {
            return null;
        }
    }
}
