using StemCellResearch.Backend;

namespace StemCellResearch.Models;

/// <summary>
/// What the practice bar works on: the song in the editor or the stems in the mixer. It holds the
/// source tempo, the practice tempo and the pitch change, and hands them to the player.
/// </summary>
public abstract class PracticeTarget : Observable
{
    private double _sourceBpm = 120, _targetBpm = 120, _semitones, _fineCents;

    public double SourceBpm => _sourceBpm;

    public double TargetBpm
    {
        get => _targetBpm;
        set
        {
            if (!double.IsFinite(value) || value <= 0) return;
            SetPractice(SourceBpm, value, Semitones, FineCents);
        }
    }

    /// <summary>Whole semitones, -6 to +6.</summary>
    public double Semitones
    {
        get => _semitones;
        set => SetPractice(SourceBpm, TargetBpm, value, FineCents);
    }

    /// <summary>Cents, -100 to +100.</summary>
    public double FineCents
    {
        get => _fineCents;
        set => SetPractice(SourceBpm, TargetBpm, Semitones, value);
    }

    /// <summary>The tempo factor the player and the exports use.</summary>
    public double Ratio => TargetBpm / SourceBpm;

    public double PitchSemitones => Semitones + FineCents / 100;

    public abstract bool HasAudio { get; }
    public abstract SongKeyEstimate? KeyEstimate { get; }
    public virtual double DetectedBpm => 0;
    public virtual bool ShowsDetectedBpm => false;
    public virtual bool CanRescaleSource => true;

    /// <summary>The Original and Practice key lines of the practice bar.</summary>
    public PracticeKeyReadout KeyReadout => new(KeyEstimate, HasAudio, Semitones, FineCents);

    protected abstract void ApplyRate();
    protected abstract void ApplyPitch();
    protected virtual void OnFineCentsChanged() { }

    public void SetPractice(double source, double target, double semitones, double cents)
    {
        if (!(source > 0) || !(target > 0) || !double.IsFinite(source) || !double.IsFinite(target)) return;
        semitones = Math.Clamp(Math.Round(semitones), -6, 6);
        cents = Math.Clamp(cents, -100, 100);
        var tempoChanged = source != _sourceBpm || target != _targetBpm;
        var pitchChanged = semitones != _semitones || cents != _fineCents;
        var centsChanged = cents != _fineCents;
        _sourceBpm = source;
        _targetBpm = target;
        _semitones = semitones;
        _fineCents = cents;
        if (centsChanged) OnFineCentsChanged();
        if (tempoChanged) { Raise(nameof(SourceBpm)); Raise(nameof(TargetBpm)); ApplyRate(); }
        if (pitchChanged) { Raise(nameof(Semitones)); Raise(nameof(FineCents)); ApplyPitch(); }
        if (tempoChanged || pitchChanged) RaiseDerived();
    }

    /// <summary>Raises everything worked out from the practice values and the key.</summary>
    protected void RaiseDerived()
    {
        Raise(nameof(Ratio));
        Raise(nameof(PitchSemitones));
        Raise(nameof(DetectedBpm));
        Raise(nameof(KeyReadout));
    }

    public virtual void TuneTo440()
    {
        if (KeyEstimate?.Tuning?.CorrectionCents is { } cents) FineCents = cents;
    }

    public void ResetAll() => SetPractice(SourceBpm, SourceBpm, 0, 0);

    public void ResetPitch() => SetPractice(SourceBpm, TargetBpm, 0, 0);

    public void SetSpeedPercent(double percent) => TargetBpm = SourceBpm * percent / 100;

    /// <summary>Mends a half- or double-time reading: source and target scale together, so what
    /// is heard does not change.</summary>
    public void RescaleSource(double factor)
    {
        if (!CanRescaleSource) return;
        SetPractice(SourceBpm * factor, TargetBpm * factor, Semitones, FineCents);
    }
}
