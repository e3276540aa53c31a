/*
 * Checks the recent-sessions list and the practice file kept beside a stem set. The tests cover
 * adding and merging entries, their one-line summaries, saving the list to recent.json, and
 * turning away a practice file with no valid tempo.
 */
using System.Text.Json;
using StemCellResearch.Models;
using Xunit;

namespace StemCellResearch.Tests;

public class SessionTests
{
    [Fact]
    public void Recent_sessions_upsert_merge_summarise_persist_and_remove()
    {
        var song = TestAudio.Wav("recent.wav", .1, _ => 0);
        var stems = Directory.CreateDirectory(TestAudio.PathFor("stems")).FullName;

        // A stems-only entry for the folder comes first, so the later merge has a card to remove.
        RecentSessions.Upsert(null, stems, e => { e.Title = "Stems only"; e.StemCount = 4; });
        var entry = RecentSessions.Upsert(song, null, e =>
        {
            e.Title = "My song";
            e.Song = new PracticeState { SourceBpm = 100, TargetBpm = 80, Semitones = 2, LoopEnabled = true, LoopStart = 5, LoopEnd = 65 };
        });
        Assert.Same(entry, RecentSessions.Items[0]);
        // 80 of 100 BPM is 80%, the shift is +2 semitones, and a loop from 5 s to 65 s shows as
        // 0:05–1:05.
        Assert.Equal("80 BPM (80%)  ·  +2 st  ·  Loop 0:05–1:05", entry.Summary);

        // Once the song knows its stems, the stems-only card for that folder goes.
        var count = RecentSessions.Items.Count;
        // Upserting the same song together with the stem folder must return its existing entry,
        // not a new one.
        Assert.Same(entry, RecentSessions.Upsert(song, stems, e => { e.StemFolder = stems; e.StemCount = 4; }));
        Assert.Equal(count - 1, RecentSessions.Items.Count);
        Assert.StartsWith("4 stems  ·  80 BPM", entry.Summary);

        // The list on disk keeps the newest entry first, along with its practice state.
        var saved = JsonSerializer.Deserialize<List<RecentSession>>(
            File.ReadAllText(Path.Combine(AppPaths.LocalData, "recent.json")))!;
        Assert.Equal("My song", saved[0].Title);
        Assert.Equal(80, saved[0].Song!.TargetBpm);

        RecentSessions.Remove(entry);
        Assert.DoesNotContain(entry, RecentSessions.Items);
        // A song path with no file behind it summarises as File not found.
        Assert.Equal("File not found", new RecentSession { SongPath = song + ".gone" }.Summary);
    }

    [Fact]
    public void Stem_practice_is_saved_beside_the_stems_and_read_back_only_when_valid()
    {
        var folder = Directory.CreateDirectory(TestAudio.PathFor("set")).FullName;
        Assert.Null(StemPractice.Read(folder));
        new StemPractice
        {
            Song = "Song.mp3", OriginalBpm = 96, TargetBpm = 72, Semitones = -2, FineCents = 12,
            SelectionArray = [10, 20], KeyEstimate = new SongKeyEstimate { Key = new SongKey(7, true) },
        }.Save(folder);
        var read = StemPractice.Read(folder)!;
        Assert.Equal(("Song.mp3", 96.0, 72.0, -2.0, 12.0), (read.Song, read.OriginalBpm, read.TargetBpm, read.Semitones, read.FineCents));
        Assert.Equal((10.0, 20.0), read.Selection);
        // Key 7 with the minor flag is named G minor.
        Assert.Equal("G minor", read.KeyEstimate!.Key!.Name());

        // A saved tempo of 0 makes the file count as invalid, so Read gives null.
        new StemPractice { OriginalBpm = 0 }.Save(folder);
        Assert.Null(StemPractice.Read(folder));
    }
}
