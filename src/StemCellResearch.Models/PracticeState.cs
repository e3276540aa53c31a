/*
 * Mutable practice-session state: a source and target tempo, a semitone-plus-cents pitch shift, an
 * optional loop range and a position; MixState adds per-name volumes and mute and solo lists.
 */
namespace StemCellResearch.Models;

public sealed class PracticeState
{
    public double SourceBpm { get; set; } = 120;
    public double TargetBpm { get; set; } = 120;
    public double Semitones { get; set; }
    public double FineCents { get; set; }
    public bool LoopEnabled { get; set; }
    public double? LoopStart { get; set; }
    public double? LoopEnd { get; set; }

    public double Position { get; set; }

    /// <summary>
    /// Rejects zero, negative, NaN or infinite tempos.
    /// </summary>
    public bool IsValid => double.IsFinite(SourceBpm) && SourceBpm > 0
        && double.IsFinite(TargetBpm) && TargetBpm > 0;
}

public sealed class MixState
{
    public PracticeState Practice { get; set; } = new();
    public Dictionary<string, float> Volumes { get; set; } = new();
    public List<string> Muted { get; set; } = [];
    public List<string> Soloed { get; set; } = [];
}
