/*
 * Exercises the audio layer directly, without a model or window: decoding and its reuse of decoded
 * files, rendering at a new tempo and pitch, the frame-level mixing engine, and the key and tempo
 * estimates. Each test checks its results against audio that TestAudio makes with known
 * frequencies, levels and beats. Tests in this assembly run one at a time, so static state such as
 * Settings.Current, environment variables and the shared data folder cannot be changed by two
 * tests at once.
 */
using NAudio.Wave;
using StemCellResearch.Audio;
using StemCellResearch.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StemCellResearch.Tests;

public class AudioCoreTests
{
    [Fact]
    public async Task Decoder_reads_wav_and_mp3_into_the_mix_format_and_refuses_what_is_not_audio()
    {
        // A 1.5 s mono file at 22050 Hz and 16 bits must come out in the format the mix plays.
        var wav = TestAudio.Wav("mono.wav", 1.5, t => TestAudio.Sine(t, 440), new WaveFormat(22050, 16, 1));
        var decoded = await AudioDecoder.DecodeAsync(wav);
        using (var reader = new WaveFileReader(decoded))
            Assert.True(AudioDecoder.IsPlayableFormat(reader.WaveFormat));
        Assert.Equal(1.5, AudioDecoder.DurationSeconds(decoded), 2);
        // Decoding the same source a second time is expected to give back the same decoded path.
        Assert.Equal(decoded, await AudioDecoder.DecodeAsync(wav));

        // The decoded WAV goes out to MP3 and back; the MP3 must keep the length to one decimal
        // and the tone to the nearest hertz.
        var mp3 = TestAudio.PathFor("tone.mp3");
        await AudioDecoder.ConvertAsync(decoded, mp3, "mp3");
        var fromMp3 = await AudioDecoder.DecodeAsync(mp3);
        Assert.Equal(1.5, AudioDecoder.DurationSeconds(fromMp3), 1);
        Assert.Equal(440, TestAudio.Frequency(TestAudio.Left(fromMp3, out var rate), rate), 0);

        // Text under an .mp3 name must be refused with an InvalidOperationException rather than
        // decoded.
        var text = TestAudio.PathFor("notes.mp3");
        File.WriteAllText(text, "not audio at all");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AudioDecoder.DecodeAsync(text));
        Assert.StartsWith("Could not read", error.Message);
    }

    [Fact]
    public async Task Render_changes_tempo_and_pitch_independently_and_applies_the_level()
    {
        var decoded = await AudioDecoder.DecodeAsync(TestAudio.Wav("a440.wav", 2, t => TestAudio.Sine(t, 440)));
        var output = TestAudio.PathFor("render.wav");

        // With 2, 12 and .5, the 2 s sine at level .5 is expected back as about 1 s at about 880
        // Hz, an octave up, peaking near .5 × .5 = .25.
        Transport.Render(decoded, output, 2, 12, .5f);

        var left = TestAudio.Left(output, out var rate);
        Assert.InRange(left.Length / (double)rate, .98, 1.02);
        Assert.InRange(TestAudio.Frequency(left, rate), 870, 890);
        // The peak is taken from 0.1 s to 0.6 s, which keeps the first tenth of a second out of
        // the level check.
        Assert.InRange(left.Skip(rate / 10).Take(rate / 2).Max(), .22, .27);

        // Half speed with no shift doubles the length to about 4 s and keeps the tone at 440 Hz.
        Transport.Render(decoded, output, .5, 0);
        left = TestAudio.Left(output, out rate);
        Assert.InRange(left.Length / (double)rate, 3.95, 4.05);
        Assert.InRange(TestAudio.Frequency(left, rate), 436, 444);
    }

    [Fact]
    public void Engine_mixes_with_gains_and_wraps_inside_the_loop()
    {
        // The first track's sample is its own frame number, so a read shows where it came from.
        var ramp = TestAudio.Wav("ramp.wav", 1, t => t);
        var half = TestAudio.Wav("half.wav", .5, _ => .5);
        using var engine = new PlaybackEngine();
        engine.Add(new MixTrack("ramp", ramp));
        engine.Add(new MixTrack("half", half));
        // The longer track sets the engine's length: 1 s is 44100 frames.
        Assert.Equal(44100, engine.Length);

        var buffer = new float[2000];
        engine.Read(buffer, 0, 2000);
        // Buffers are interleaved stereo, so index 20 is frame 10: the ramp's 10/44100 plus the
        // half track's .5.
        Assert.Equal(.5f + 10 / 44100f, buffer[20], 5);

        engine.SetGain("half", 0);
        engine.Read(buffer, 0, 2000);
        engine.Read(buffer, 0, 2000);
        // Three reads of 1000 frames each leave the third buffer on frames 2000 to 2999, so index
        // 20 is frame 2010; with the half track at gain 0, only the ramp is left.
        Assert.Equal(2010 / 44100f, buffer[20], 5);

        engine.Loop = (1000, 2000);
        engine.Position = 1500;
        engine.Read(buffer, 0, 2000);
        // From 1500 with a loop of 1000 to 2000, frames 1500 to 1999 fill indices 0 to 999, then
        // the read wraps to frame 1000 and ends with the position at 1500.
        Assert.Equal(1999 / 44100f, buffer[998], 5);
        Assert.Equal(1000 / 44100f, buffer[1000], 5);
        Assert.Equal(1500, engine.Position);

        engine.Loop = null;
        engine.Position = 44000;
        // Only 100 frames remain after 44000, which is 200 floats of the 2000 asked for.
        Assert.Equal(200, engine.Read(buffer, 0, 2000));
        Assert.True(engine.Ended);

        // A track swapped in under a mounted name lets go of the file it replaces.
        engine.Add(new MixTrack("half", ramp));
        // On Linux each open descriptor in /proc/self/fd links to its file, so the replaced file's
        // path must not be among those links.
        Assert.DoesNotContain(half, new DirectoryInfo("/proc/self/fd").GetFiles().Select(fd => fd.LinkTarget));
    }

    [Fact]
    public async Task Key_estimate_names_major_and_minor_keys_and_measures_the_tuning()
    {
        // A minor, D minor, E minor and A minor again, as MIDI notes with the bass note first.
        int[][] aMinor = [[45, 57, 60, 64], [50, 62, 65, 69], [52, 64, 67, 71], [45, 57, 60, 64]];

        var major = SongKeyAnalyzer.Estimate([await AudioDecoder.DecodeAsync(TestAudio.Wav("c.wav", 8, t => TestAudio.Chords(t, TestAudio.CMajor, 0)))]);
        // SongKey counts pitch classes up from C, so 0 is C, and 9 with the minor flag is A minor.
        Assert.Equal(new SongKey(0, false), major.Key);
        var minor = SongKeyAnalyzer.Estimate([await AudioDecoder.DecodeAsync(TestAudio.Wav("am.wav", 8, t => TestAudio.Chords(t, aMinor, 0)))]);
        Assert.Equal(new SongKey(9, true), minor.Key);
        var sharp = SongKeyAnalyzer.Estimate([await AudioDecoder.DecodeAsync(TestAudio.Wav("c-sharp.wav", 8, t => TestAudio.Chords(t, TestAudio.CMajor, 30)))]);
        Assert.Equal(new SongKey(0, false), sharp.Key);
        // Chords tuned 30 cents sharp must still read as C major, with the measured offset within
        // 5 cents of 30.
        Assert.InRange(sharp.Tuning!.OffsetCents!.Value, 25, 35);
        // A path with no file behind it must be reported as Unreadable, not thrown.
        Assert.True(SongKeyAnalyzer.Estimate([TestAudio.PathFor("missing.wav")]).Unreadable);
    }

    [Fact]
    public async Task Tempo_estimate_and_peaks_follow_the_audio()
    {
        var clicks = await AudioDecoder.DecodeAsync(TestAudio.Wav("clicks.wav", 12, t => TestAudio.ClickTrack(t, 120)));
        // The accepted range is 2% either side of the 120 BPM clicks.
        Assert.InRange(Analysis.EstimateBpm(clicks), 117.6, 122.4);

        // Over 12 s, 24 peaks cover half a second each, which is one beat at 120 BPM, so each
        // holds a click near .7 over the .15 tone.
        var peaks = Analysis.Peaks(clicks, 24);
        Assert.Equal(24, peaks.Length);
        Assert.All(peaks, p => Assert.InRange(p, .6, .9));
        // Silence has no beat and is expected to give 0.
        Assert.Equal(0, Analysis.EstimateBpm(TestAudio.Wav("silence.wav", 2, _ => 0)));
    }
}
