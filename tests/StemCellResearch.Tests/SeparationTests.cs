using StemCellResearch.Audio;
using StemCellResearch.Models;
using StemCellResearch.Stubs;
using Xunit;

namespace StemCellResearch.Tests;

public class SeparationTests : IDisposable
{
    private readonly MvSepStandIn _mvsep = new();

    public SeparationTests()
    {
        Settings.Current.MvSepUrl = _mvsep.Url;
        MvSep.ApiKey = "test-key";
        StemServer.Enabled = false;
    }

    public void Dispose() => _mvsep.Dispose();

    /// <summary>
    /// Six seconds of C major chords and 120 BPM clicks, each at half level, decoded to the mix
    /// format.
    /// </summary>
    private static Task<string> Song() =>
        AudioDecoder.DecodeAsync(TestAudio.Wav("song.wav", 6, t => TestAudio.Chords(t, TestAudio.CMajor, 0) / 2 + TestAudio.ClickTrack(t, 120) / 2));

    private static async Task<bool> Separate(StemSeparation stems, string decoded, double[]? selection = null)
    {
        var ready = false;
        stems.Separate(decoded, "song.wav", new StemPractice
        {
            Song = "song.wav", SourcePath = "song.wav", OriginalBpm = 120, TargetBpm = 100, SelectionArray = selection,
        }, () => ready = true);
        // The run is over once Separating turns false, whatever its outcome; ready is true only if
        // the completion callback ran before then.
        await UiThread.Until(() => !stems.Separating);
        return ready;
    }

    /// <summary>Each stem holds its own type's level from the stand-in, against Other's (level 1).
    /// A WAV stem is read as it is saved, so other bytes under a .wav name fail.</summary>
    private static async Task AssertOwnLevels(StemSeparation stems, bool wav)
    {
        async Task<double> Rms(string name)
        {
            var path = stems.OriginalStem(name);
            // A WAV stem is read straight from disk; a stem in any other format is decoded first.
            var samples = TestAudio.Left(wav ? path : await AudioDecoder.DecodeAsync(path), out _);
            return Math.Sqrt(samples.Average(s => (double)s * s));
        }
        var other = await Rms("other");
        foreach (var name in StemLayout.SixNames)
            Assert.InRange(await Rms(name) / other - MvSepStandIn.Level(StemMixer.Capitalize(name)), -.02, .02);
    }

    /// <summary>A saved set as a separation leaves it: the six stems and practice.json.</summary>
    private static string SavedSet()
    {
        // The folder takes a fresh GUID, so each call makes a new set under StemRoot.
        var folder = Directory.CreateDirectory(Path.Combine(AppPaths.StemRoot, "Local-" + Guid.NewGuid())).FullName;
        foreach (var name in StemLayout.SixNames)
            File.Move(TestAudio.Wav(name + ".wav", 2, t => TestAudio.Sine(t, 330, .3)),
                Path.Combine(folder, StemMixer.Capitalize(name) + ".wav"));
        // 90 to 45 BPM is half speed, which the export test later sees as a 2 s stem becoming
        // about 4 s.
        new StemPractice { Song = "saved.wav", OriginalBpm = 90, TargetBpm = 45 }.Save(folder);
        return folder;
    }

    [Fact]
    public Task Cloud_separation_of_a_song_or_a_selection_becomes_a_saved_set_in_the_mixer() => UiThread.Run(async () =>
    {
        var decoded = await Song();
        var stems = new StemSeparation { Layout = StemLayout.Cloud6, UseMp3 = true };

        Assert.True(await Separate(stems, decoded));
        var folder = stems.OutputFolder;
        // The new set's folder name is stored as the last stem folder.
        Assert.StartsWith("Local-", Path.GetFileName(folder));
        Assert.Equal(Path.GetFileName(folder), Settings.Current.LastStemFolder);
        Assert.All(StemLayout.SixNames, n => Assert.EndsWith(".mp3", stems.OriginalStem(n)));
        await AssertOwnLevels(stems, false);
        Assert.Equal(100, StemPractice.Read(folder)!.TargetBpm);
        Assert.Equal("6 stems ready. Press Play to hear the mix.", stems.Message);
        // The whole 6 s song was separated, so the mixer runs about 6 s.
        Assert.InRange(stems.Mixer.Duration, 5.9, 6.2);
        Assert.Equal(100, stems.Mixer.TargetBpm);

        stems.UseMp3 = false;
        // Selecting 1 s to 3.5 s gives a 2.5 s passage, which sets the mixer's length and the
        // passage description.
        Assert.True(await Separate(stems, decoded, [1, 3.5]));
        Assert.EndsWith(".wav", stems.OriginalStem("vocals"));
        await AssertOwnLevels(stems, true);
        Assert.InRange(stems.Mixer.Duration, 2.45, 2.55);
        Assert.Equal("0:01.0 – 0:03.5", stems.PassageDescription);

        var uploads = _mvsep.Uploads;
        // A selection from 5 s to 60 s runs past the end of the 6 s song; it is expected to be
        // refused with this message before any upload, so the upload count stays the same.
        Assert.False(await Separate(stems, decoded, [5, 60]));
        Assert.Equal("Cannot prepare the selected passage. Select a passage up to 15 minutes long.", stems.Message);
        Assert.Equal(uploads, _mvsep.Uploads);

        _mvsep.Garbled = "Drums.wav";
        Assert.False(await Separate(stems, decoded));
        Assert.StartsWith("Cannot open Drums: ", stems.Message);
    });

    [Fact]
    public Task Saved_sets_reopen_restore_at_launch_and_export_their_stems() => UiThread.Run(async () =>
    {
        var broken = SavedSet();
        // One set loses its Drums file, so opening it must fail, and the intact set is opened
        // next.
        File.Delete(Path.Combine(broken, "Drums.wav"));
        var folder = SavedSet();
        var stems = new StemSeparation();

        Assert.False(await stems.OpenSetAsync(broken));
        Assert.Equal("That stem set is missing some of its tracks.", stems.Message);
        Assert.True(await stems.OpenSetAsync(folder));
        // The set's folder, its song name and the 45 BPM target come back from practice.json.
        Assert.Equal((folder, "saved.wav", 45.0), (stems.OutputFolder, stems.MixSongName, stems.Mixer.TargetBpm));
        Assert.Equal(2, stems.Mixer.Duration, 2);

        var original = TestAudio.PathFor("vocals.wav");
        stems.ExportStem("vocals", false, original);
        await UiThread.Until(() => stems.ExportingStems.Count == 0);
        Assert.Equal("Saved " + Path.GetFileName(original), stems.ExportMessage);
        // Exporting the original must give a byte-for-byte copy of the saved stem.
        Assert.Equal(File.ReadAllBytes(stems.OriginalStem("vocals")), File.ReadAllBytes(original));

        var practice = TestAudio.PathFor("vocals-practice.wav");
        stems.ExportStem("vocals", true, practice);
        await UiThread.Until(() => stems.ExportingStems.Count == 0);
        // The practice export applies 90 to 45 BPM, so the 2 s stem lasts about 4 s.
        Assert.InRange(AudioDecoder.DurationSeconds(practice), 3.9, 4.1);

        // Exporting onto the stem's own file must be refused with this message.
        stems.ExportStem("vocals", false, stems.OriginalStem("vocals"));
        await UiThread.Until(() => stems.ExportingStems.Count == 0);
        Assert.Equal("Could not export vocals. Choose a different file than the saved stem.", stems.ExportMessage);

        var launched = new StemSeparation();
        // A new StemSeparation at launch is expected to reopen the set that was opened last.
        launched.RestoreOnLaunch();
        await UiThread.Until(() => launched.Mixer.Duration > 0);
        Assert.Equal(folder, launched.OutputFolder);
    });

    [Fact]
    public Task Separation_stops_when_cancelled_without_a_key_or_when_the_server_refuses() => UiThread.Run(async () =>
    {
        var decoded = await Song();
        var stems = new StemSeparation { Layout = StemLayout.Cloud6 };
        MvSep.ApiKey = null;
        var uploads = _mvsep.Uploads;
        Assert.False(await Separate(stems, decoded));
        Assert.StartsWith("Cloud separation stopped. Add your MVSep API key", stems.Message);
        Assert.Equal(uploads, _mvsep.Uploads);

        MvSep.ApiKey = "test-key";
        // ready is set false only after Separate returns, so only a callback after the call could
        // set it back; cancelling must prevent that.
        var ready = true;
        stems.Separate(decoded, "song.wav", new StemPractice(), () => ready = true);
        ready = false;
        stems.Cancel();
        await UiThread.Until(() => !stems.Separating);
        Assert.Equal("Separation cancelled.", stems.Message);
        Assert.False(ready);

        using var server = new StemServerStandIn();
        const string refused = "The server refused the license key: This license key was not issued by this server.";
        // StemServerStandIn refuses any key, and TestAsync returns the server's reason as a
        // sentence.
        Assert.Equal(refused, await StemServer.TestAsync(server.Url, "any-key"));
        Assert.StartsWith("Could not reach the server", await StemServer.TestAsync("localhost:8000", "any-key"));
        StemServer.Url = server.Url;
        StemServer.Token = "any-key";
        StemServer.Enabled = true;
        stems.Layout = StemLayout.Best4;
        // With the stem server enabled and the Best4 layout, the run must end with that server's
        // refusal and leave no startup progress.
        Assert.False(await Separate(stems, decoded));
        Assert.Equal("Cloud separation stopped. " + refused, stems.Message);
        Assert.Null(StemServer.StartupProgress);
        // The stem server is switched off again, as the constructor leaves it.
        StemServer.Enabled = false;
    });
}
