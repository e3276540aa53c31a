/*
 * Checks StemMixer's levels, mute and solo, loop editing, transport controls, device failure, and
 * capture and restore. It reads the mix straight from the mixer's engine, reached through
 * reflection, instead of listening to it.
 */
using StemCellResearch.Audio;
using StemCellResearch.Models;
using Xunit;

namespace StemCellResearch.Tests;

public class StemMixerTests
{
    // What the mixer's own engine reads, after a block for the gains to settle.
    private static float MixLevel(StemMixer mixer)
    {
        // The engine is interleaved stereo, so 512 floats are 256 frames, and index 100 of the
        // second block is frame 306, where both stems are still sounding.
        var transport = TestAudio.TransportOf(mixer);
        var buffer = new float[512];
        transport.Engine.Position = 0;
        transport.Engine.Read(buffer, 0, buffer.Length);
        transport.Engine.Read(buffer, 0, buffer.Length);
        return buffer[100];
    }

    [Fact]
    public Task Mixer_plays_stems_together_with_levels_and_a_loop() => UiThread.Run(async () =>
    {
        var quarter = TestAudio.Wav("drums.wav", 2, _ => .25);
        var half = TestAudio.Wav("bass.wav", 1, _ => .5);
        var mixer = new StemMixer();
        mixer.Load(quarter, "drums");
        mixer.Load(half, "bass");
        Assert.Equal(2, mixer.Duration, 3);
        // The longest stem sets the 2 s duration; the mix sums .25 and .5 to .75.
        Assert.Equal(.75f, MixLevel(mixer), 4);

        mixer.SetVolume("drums", .5f);
        mixer.SetMuted("bass", true);
        Assert.Equal((.5f, 0f), (mixer.OutputVolume("drums"), mixer.OutputVolume("bass")));
        // Drums at half volume with bass muted give .25 × .5 = .125.
        Assert.Equal(.125f, MixLevel(mixer), 4);
        mixer.SetMuted("bass", false);
        mixer.SetSoloed("bass", true);
        // Soloing bass silences the drums and leaves bass's .5.
        Assert.Equal((0f, 1f), (mixer.OutputVolume("drums"), mixer.OutputVolume("bass")));
        Assert.Equal(.5f, MixLevel(mixer), 4);

        // Loop ends given in reverse are put in order, and the cue moves to the loop start.
        mixer.SetLoop(.5, .2);
        Assert.Equal((.2, .5), mixer.LoopRange);
        Assert.Equal(.2, mixer.Cue);
        // A change to a 0.01 s loop is expected to be ignored; .3 to .6 is kept and moves the cue
        // with it.
        mixer.AdjustLoop(.2, .21);
        Assert.Equal((.2, .5), mixer.LoopRange);
        mixer.AdjustLoop(.3, .6);
        Assert.Equal(((.3, .6), .3), (mixer.LoopRange!.Value, mixer.Cue));

        mixer.Play();
        await Task.Delay(800);
        Assert.True(mixer.IsPlaying);
        // After 0.8 s the position is still inside the 0.3 s loop, so playback has wrapped.
        Assert.InRange(mixer.Position, .3, .6);
        mixer.SetLoopEnabled(false);
        Assert.True(mixer.IsPlaying);
        Assert.Equal((.3, .6), mixer.LoopRange);
        mixer.ClearLoop();
        Assert.Null(mixer.LoopRange);
        mixer.Seek(1.5);
        Assert.True(mixer.IsPlaying);
        mixer.Pause();
        // Pause leaves the cue where playback got to; Stop then resets it to 0.
        Assert.InRange(mixer.Cue, 1.5, 2);
        mixer.Stop();
        Assert.Equal(0, mixer.Cue);
        mixer.Play();
        await Task.Delay(400);
        TestAudio.Unplug(mixer);
        await UiThread.Until(() => !mixer.IsPlaying, 5);
        // A device failure leaves the cue where playback was heard and records the error.
        Assert.InRange(mixer.Cue, .1, 1.5);
        Assert.Equal("Audio playback stopped: The device was removed.", mixer.PlaybackError);

        mixer.SetTempo(100, 80, 3, 10);
        mixer.SetLoop(1, 1.5);
        var state = mixer.Capture();
        var restored = new StemMixer();
        restored.Load(quarter, "drums");
        restored.Load(half, "bass");
        // Restored into a fresh mixer with the same stems, drums keep volume .5 but output 0 while
        // bass is soloed; the tempo, the loop and a cue at the loop start come back too.
        restored.Restore(state);
        Assert.Equal((.5f, 0f, 1f), (restored.Volume("drums"), restored.OutputVolume("drums"), restored.OutputVolume("bass")));
        Assert.Equal((80.0, 3.0, 10.0), (restored.TargetBpm, restored.Semitones, restored.FineCents));
        Assert.Equal((1.0, 1.5), restored.LoopRange);
        Assert.True(restored.LoopEnabled);
        Assert.Equal(1, restored.Cue);
    });
}
