using System.Text.Json;

namespace StemCellResearch.Models;

/// <summary>What should snap back on reopen: a master track, the stems, or both. The
/// Songs/Stems tab (`showStems`) routes which set the file list and playback use.</summary>
public sealed class RecentSession
{
    public string Title { get; set; } = "";
    public string? SongPath { get; set; }
    public string? StemFolder { get; set; }
    public int StemCount { get; set; }
    public bool ShowStems { get; set; }
    public DateTime LastUsed { get; set; }
    public double SongVolume { get; set; } = 0.8;

    public PracticeState? Song { get; set; }
    public MixState? Mix { get; set; }

    /// <summary>An entry can be opened as long as either its song file or its stem folder
    /// is still there.</summary>
    public bool SongExists => SongPath is not null && File.Exists(SongPath);
    public bool StemsExist => StemFolder is not null && Directory.Exists(StemFolder);
    public bool CanOpen => SongExists || StemsExist;

    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (StemsExist) parts.Add($"{StemCount} stems");

            // On the Stems tab with a mix, the mix's state is used; otherwise the song's state,
            // falling back to the mix's when no song state was saved.
            var state = ShowStems && Mix is not null ? Mix.Practice : Song ?? Mix?.Practice;
            bool hasChanges = false;
            if (state is { } p && p.IsValid)
            {
                // Gaps under 0.05 BPM count as unchanged. E.g. 120 → 96 shows "96 BPM (80%)".
                if (Math.Abs(p.TargetBpm - p.SourceBpm) >= 0.05)
                {
                    parts.Add($"{p.TargetBpm:0} BPM ({p.TargetBpm / p.SourceBpm * 100:0}%)");
                    hasChanges = true;
                }
                if (p.Semitones != 0) { parts.Add($"{p.Semitones:+0;-0} st"); hasChanges = true; }
                if (Math.Abs(p.FineCents) >= 0.05) { parts.Add($"{p.FineCents:+0.#;-0.#} cents"); hasChanges = true; }
                if (p.LoopEnabled && p.LoopStart is double ls && p.LoopEnd is double le)
                { parts.Add($"Loop {TimeFormat.Short(ls)}–{TimeFormat.Short(le)}"); hasChanges = true; }
            }
            if (!hasChanges) parts.Add(StemsExist ? "original tempo and key" : "no changes");
            // A missing song and stem folder replaces every other detail, even though the parts
            // were already built.
            if (!CanOpen) return "File not found";

            return string.Join("  ·  ", parts);
        }
    }

    public string When
    {
        get
        {
            var ago = DateTime.Now - LastUsed;
            if (ago.TotalMinutes < 1) return "just now";
            if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes} min ago";
            if (ago.TotalDays < 1) return $"{(int)ago.TotalHours} hr ago";
            if (ago.TotalDays < 2) return "yesterday";
            // Under a week away shows the weekday name; anything older shows month and day.
            if (ago.TotalDays < 7) return LastUsed.ToString("dddd");
            return LastUsed.ToString("MMM d");
        }
    }

    /// <summary>
    /// True if either path pair matches after full-path normalisation, ignoring case. A pair with
    /// null on either side never matches. Relative paths resolve against the current directory.
    /// </summary>
    public bool Matches(string? songPath, string? stemFolder)
        => (songPath is not null && SongPath is not null
                && string.Equals(Path.GetFullPath(songPath), Path.GetFullPath(SongPath),
                                 StringComparison.OrdinalIgnoreCase))
            || (stemFolder is not null && StemFolder is not null
                && string.Equals(Path.GetFullPath(stemFolder), Path.GetFullPath(StemFolder),
                                 StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The shelf: every song and stem set you've opened, newest first.
/// Kept as <see cref="MaxItems"/> entries; persisted in LocalAppData/recent.json.
/// </summary>
public static class RecentSessions
{
    const int MaxItems = 15;
    static List<RecentSession>? _items;

    static string FilePath => Path.Combine(AppPaths.LocalData, "recent.json");

    /// <summary>
    /// Loaded lazily on first access. Upsert and Remove cast this back to List, which holds because
    /// Load always returns a List.
    /// </summary>
    public static IReadOnlyList<RecentSession> Items => _items ??= Load();
    public static event Action? Changed;

    static List<RecentSession> Load()
    {
        try
        {
            // Seeding runs for a missing file and also for one that fails to read or parse. A file
            // holding JSON null gives an empty shelf instead.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<RecentSession>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch { }
        return SeedFromStemSets();
    }

    /// <summary>First run: give the shelf something to show — one card per recent stem set.</summary>
    static List<RecentSession> SeedFromStemSets()
    {
        var list = new List<RecentSession>();
        try
        {
            if (!Directory.Exists(AppPaths.StemRoot)) return list;
            // Skips dot-folders and reparse points (links), then takes the eight most recently
            // written folders.
            foreach (var dir in new DirectoryInfo(AppPaths.StemRoot).GetDirectories()
                         .Where(d => !d.Name.StartsWith('.')
                                     && !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                         .OrderByDescending(d => d.LastWriteTime).Take(8))
            {
                // A folder counts as a stem set only if Vocals.mp3 or Vocals.wav exists. That
                // extension is then used to probe for Guitar, whose presence means six stems.
                string? ext = new[] { "mp3", "wav" }.FirstOrDefault(x =>
                    File.Exists(Path.Combine(dir.FullName, "Vocals." + x)));
                if (ext is null) continue;
                var meta = StemPractice.Read(dir.FullName);
                list.Add(new RecentSession
                {
                    Title = meta?.Song is { Length: > 0 } s ? s : dir.Name,
                    SongPath = meta?.SourcePath,
                    StemFolder = dir.FullName,
                    StemCount = File.Exists(Path.Combine(dir.FullName, "Guitar." + ext)) ? 6 : 4,
                    ShowStems = true,
                    LastUsed = dir.LastWriteTime,
                    Mix = meta is null ? null : new MixState { Practice = new PracticeState
                    {
                        SourceBpm = meta.OriginalBpm, TargetBpm = meta.TargetBpm,
                        Semitones = meta.Semitones, FineCents = meta.FineCents,
                    } },
                });
            }
        }
        catch { }
        return list;
    }

    static void Save()
    {
        try
        {
            // Writing to a temp file and moving it over keeps the previous file intact if the
            // write fails partway.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }
        catch { }
        // Raised even when the write failed, so listeners still see the in-memory list change.
        Changed?.Invoke();
    }

    /// <summary>Update (or create) the entry for this song/stem pair, move it to the top,
    /// and persist. <paramref name="touch"/> false refreshes state without reordering —
    /// used by the silent periodic save so the list doesn't reshuffle while you play.</summary>
    public static RecentSession Upsert(string? songPath, string? stemFolder,
                                        Action<RecentSession> update, bool touch = true)
    {
        var list = (List<RecentSession>)Items;
        // The first entry matching on either the song or the stem folder wins.
        var entry = list.FirstOrDefault(e => e.Matches(songPath, stemFolder));
        if (entry is null)
        {
            // A new entry goes to the top even when touch is false.
            entry = new RecentSession { SongPath = songPath, StemFolder = stemFolder, LastUsed = DateTime.Now };
            list.Insert(0, entry);
        }

        update(entry);
        if (touch)
        {
            entry.LastUsed = DateTime.Now;
            list.Remove(entry);
            list.Insert(0, entry);
        }

        // Once an entry knows both its song and its stems, any stems-only card for the
        // same folder is a duplicate of it and is dropped.
        if (entry.SongPath is not null && entry.StemFolder is not null)
            list.RemoveAll(e => !ReferenceEquals(e, entry) && e.SongPath is null
                                && e.Matches(null, entry.StemFolder));

        // Trimming runs after the move to the top, so the entries dropped are those furthest down
        // the list.
        if (list.Count > MaxItems) list.RemoveRange(MaxItems, list.Count - MaxItems);
        Save();
        return entry;
    }

    public static void Remove(RecentSession entry)
    {
        ((List<RecentSession>)Items).Remove(entry);
        Save();
    }
}
