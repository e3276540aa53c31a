namespace StemCellResearch.Models;

public sealed partial class StemMixer
{
    /// <summary>Turns looping on or off. While playing, the sound goes on across the change.</summary>
    public void SetLoopEnabled(bool value)
    {
        if (LoopEnabled == value)
            return;
        bool wasPlaying = IsPlaying;
        // Pausing and playing again makes Play set the engine's loop from the new state.
        if (wasPlaying)
            Pause();

        LoopEnabled = value;

        if (wasPlaying)
            Play();
    }
}
