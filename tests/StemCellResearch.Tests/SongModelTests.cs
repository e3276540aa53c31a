/*
 * Drives SongModel as the window would: load, wait until it is no longer busy, then play, seek,
 * loop, change tempo and pitch, export, and reopen with saved settings. Playback runs through the
 * WasapiOut stub, which pulls audio in real time on its own thread, so the tests wait with
 * Task.Delay and call Tick before they read the playhead. Unplug fails that stub as a removed
 * device would. Practice is one 8 s file, made on first use and shared by all these tests.
 */
using StemCellResearch.Audio;
using StemCellResearch.Models;
using Xunit;

namespace StemCellResearch.Tests;

public class SongModelTests
{
    // Chords in C major tuned 20 cents flat, with a click at 120 BPM.
    private static readonly Lazy<string> Practice = new(() =>
        TestAudio.Wav("practice.wav", 8, t => TestAudio.Chords(t, TestAudio.CMajor, -20) / 2 + TestAudio.ClickTrack(t, 120) / 2));

    /// <summary>
    /// Open waits on the UI thread until Busy clears, so the song comes back fully loaded.
    /// </summary>
    internal static async Task<SongModel> Open(string path, PracticeState? state = null)
    {
        var song = new SongModel();
        song.Load(path, state);
        await UiThread.Until(() => !song.Busy);
        return song;
    }

    [Fact]
    public Task Opening_a_song_reads_its_waveform_tempo_and_key() => UiThread.Run(async () =>
    {
        var song = await Open(Practice.Value);
        Assert.Equal(8, song.Duration, 2);
        Assert.NotEmpty(song.Waveform);
        // The 120 BPM clicks must read within 2 BPM, so the status shows a tempo that starts with
        // 12.
        Assert.StartsWith("Estimated tempo: 12", song.Status);
        Assert.InRange(song.SourceBpm, 118, 122);
        Assert.Equal(song.SourceBpm, song.TargetBpm);
        Assert.Equal(song.SourceBpm, song.DetectedBpm);
        Assert.True(song.CanPlay);
        // The key arrives after loading ends, so the test waits for it; chords 20 cents flat must
        // still read as C major.
        await UiThread.Until(() => song.KeyEstimate is not null);
        Assert.Equal(new SongKey(0, false), song.KeyEstimate!.Key);

        // A fast reading is taken as double time.
        var mp3 = TestAudio.PathFor("fast.mp3");
        await AudioDecoder.ConvertAsync(TestAudio.Wav("fast.wav", 8, t => TestAudio.ClickTrack(t, 180)), mp3, "mp3");
        var fast = await Open(mp3);
        // The 180 BPM clicks are detected as about 180, but the source tempo is taken as half of
        // that, about 90.
        Assert.InRange(fast.SourceBpm, 88, 92);
        Assert.InRange(fast.DetectedBpm, 176, 184);

        var text = TestAudio.PathFor("song.mp3");
        File.WriteAllText(text, "lyrics, not audio");
        var broken = await Open(text);
        // Text under an .mp3 name leaves the song unplayable, with a status that says why.
        Assert.StartsWith("Could not analyze: ", broken.Status);
        Assert.False(broken.CanPlay);
    });

    [Fact]
    public Task Playing_moves_the_playhead_stops_at_the_end_and_wraps_in_the_loop() => UiThread.Run(async () =>
    {
        var song = await Open(Practice.Value);
        song.Play();
        Assert.True(song.Playing);
        Assert.Equal("Playing • pitch preserved.", song.Status);
        await Task.Delay(400);
        song.Tick();
        // After 0.4 s of play, the playhead must be between 0.1 s and 1 s.
        Assert.InRange(song.Playhead, .1, 1);
        Assert.True(song.MeterLeft > 0);
        song.Stop();
        var stoppedAt = song.Playhead;
        await Task.Delay(200);
        Assert.False(song.Playing);
        // After Stop, the playhead holds still and the meter drops to 0.
        Assert.Equal(stoppedAt, song.Playhead);
        Assert.Equal(0, song.MeterLeft);

        // A device that fails mid-song stops where it was heard, and says why.
        song.Play();
        await Task.Delay(400);
        // Unplug fails the stub device with an IOException, which reaches PlaybackStopped.
        TestAudio.Unplug(song);
        await UiThread.Until(() => !song.Playing, 5);
        // The playhead must stop where playback had got to, between 0.1 s and 1.5 s past the
        // earlier stop.
        Assert.InRange(song.Playhead, stoppedAt + .1, stoppedAt + 1.5);
        Assert.Equal("Audio playback stopped: The device was removed.", song.Status);

        // Seek takes a fraction here: .97 of 8 s leaves about a quarter second to play, after
        // which the playhead must sit at the duration.
        song.Seek(.97);
        song.Play();
        await UiThread.Until(() => !song.Playing, 5);
        Assert.Equal(song.Duration, song.Playhead);

        song.SetPassage(1, 1.4);
        song.PlayFromLoop();
        // 1.1 s of play is longer than the 0.4 s passage, so a playhead between 1 and 1.4 shows
        // that the loop wrapped.
        await Task.Delay(1100);
        song.Tick();
        Assert.True(song.Playing);
        Assert.InRange(song.Playhead, 1, 1.4);
        song.Stop();
    });

    [Fact]
    public Task Practice_tempo_and_pitch_follow_their_rules() => UiThread.Run(async () =>
    {
        Assert.Equal("Open a song", new SongModel().KeyReadout.Original);
        var song = await Open(Practice.Value);
        await UiThread.Until(() => song.KeyEstimate is not null);
        song.SetPractice(100, 100, 0, 0);

        // 75% of the 100 BPM source gives 75; a 90 BPM target then gives a ratio of .9.
        song.SetSpeedPercent(75);
        Assert.Equal(75, song.TargetBpm);
        song.TargetBpm = 90;
        Assert.Equal(.9, song.Ratio, 6);
        song.RescaleSource(2);
        // Rescaling the source by 2 doubles both tempos and keeps their ratio.
        Assert.Equal((200.0, 180.0), (song.SourceBpm, song.TargetBpm));
        song.Play();
        song.RescaleSource(.5);
        // While the song plays, rescaling is expected to be ignored.
        Assert.Equal(200, song.SourceBpm);
        song.Stop();

        song.Semitones = 9;
        // 9 semitones is capped at 6; then -2.4 becomes -2 and -130 cents becomes -100, so the
        // total pitch is -2 + -100/100 = -3 semitones.
        Assert.Equal(6, song.Semitones);
        song.Semitones = -2.4;
        song.FineCents = -130;
        Assert.Equal((-2.0, -100.0, -3.0), (song.Semitones, song.FineCents, song.PitchSemitones));
        song.FineCents = 30;
        Assert.EndsWith("C major", song.KeyReadout.Original);
        // Two semitones down from C major is B♭ major, with the 30 fine cents shown beside it.
        Assert.EndsWith("B♭ major (+30¢)", song.KeyReadout.Practice);

        // ResetPitch clears the shift but keeps the 180 BPM target; ResetAll then brings the
        // target back to the source tempo.
        song.ResetPitch();
        Assert.Equal((0.0, 0.0, 180.0), (song.Semitones, song.FineCents, song.TargetBpm));
        song.ResetAll();
        Assert.Equal(song.SourceBpm, song.TargetBpm);

        song.TuneTo440();
        // The recording is 20 cents flat, so tuning to 440 is expected to set about +20 cents.
        Assert.InRange(song.FineCents, 15, 25);
        Assert.True(song.KeyEstimate!.Tuning!.IsAt440(song.FineCents));
    });

    [Fact]
    public Task Loops_and_locators_mark_the_passage_and_come_back_on_reopen() => UiThread.Run(async () =>
    {
        var song = await Open(Practice.Value);
        Assert.Null(song.SelectedPassage);
        // Zoom locators placed with 4 and 2 give the passage 3 s to 5 s.
        song.PlaceZoomLocators(4, 2);
        Assert.Equal((3.0, 5.0), song.SelectedPassage);
        song.SetLocator(true, .25);
        song.SetLocator(false, .75);
        // With locators at .25 and .75 of the 8 s song, the passage follows them, 2 s to 6 s,
        // rather than the new zoom.
        song.PlaceZoomLocators(4, 8);
        Assert.Equal((2.0, 6.0), song.SelectedPassage);

        song.ToggleLoop();
        song.Seek(.5);
        Assert.True(song.LoopEnabled);
        song.Seek(.9);
        // Seeking to .5 (4 s) stays inside the 2–6 s passage and keeps the loop; .9 (7.2 s) lands
        // past it and turns the loop off.
        Assert.False(song.LoopEnabled);

        song.SetPassage(1, 3);
        Assert.True(song.LoopEnabled && song.SelectPassage);
        Assert.Equal(1, song.Playhead);
        song.SetPractice(100, 80, 2, 0);
        // The captured state holds the passage, the loop, 80 BPM and +2 semitones for the reopen
        // below.
        var state = song.CaptureState();

        song.ClearLoop();
        Assert.False(song.LoopEnabled || song.LoopIsSet);
        Assert.Null(song.SelectedPassage);

        var reopened = await Open(Practice.Value, state);
        Assert.Equal("Reopened with your settings: 80 BPM, +2 semitones.", reopened.Status);
        Assert.Equal((80.0, 2.0), (reopened.TargetBpm, reopened.Semitones));
        Assert.Equal((1.0, 3.0), reopened.SelectedPassage);
        Assert.True(reopened.LoopEnabled);
        // Reopening with that state restores the tempo, pitch, passage and loop, and puts the
        // playhead at the loop start.
        Assert.Equal(1, reopened.Playhead);
    });

    [Fact]
    public Task Export_writes_the_practice_version_as_wav_aiff_or_mp3() => UiThread.Run(async () =>
    {
        var song = await Open(TestAudio.Wav("a440.wav", 4, t => TestAudio.Sine(t, 440)));
        // Doubling the tempo shortens the 4 s tone to 2 s, and 6 semitones raises 440 Hz to 440 ×
        // 2^(6/12) ≈ 622 Hz.
        song.SetPractice(100, 200, 6, 0);
        foreach (var ext in new[] { "wav", "aiff", "mp3" })
        {
            var destination = TestAudio.PathFor("export." + ext);
            await song.ExportAsync(destination);
            Assert.Equal("Exported: " + Path.GetFileName(destination), song.Status);
            var decoded = await AudioDecoder.DecodeAsync(destination);
            Assert.InRange(AudioDecoder.DurationSeconds(decoded), 1.95, 2.1);
            Assert.InRange(TestAudio.Frequency(TestAudio.Left(decoded, out var rate), rate), 616, 628);
        }
        // Any other extension is refused with a status that names the three formats.
        await song.ExportAsync(TestAudio.PathFor("export.ogg"));
        Assert.Equal("Choose WAV, AIFF, or MP3.", song.Status);
    });
}
