/*
 * Manages one set of separated stems. A separation run writes into a hidden staging folder, and a
 * successful run is moved to a saved per-song folder. Each stem is then decoded, loaded into the
 * mixer and given a waveform overview. A generation counter, bumped by ResetSet, lets each pending
 * async step tell that a newer set has replaced its own, and then it drops its result. Once every
 * name in Names has decoded, the set is analysed for key and drum tempo. Saved sets can also be
 * reopened, and single stems can be exported either unchanged or rendered with the mixer's tempo
 * ratio, pitch and volume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using StemCellResearch.Audio;
using StemCellResearch.Backend;

namespace StemCellResearch.Models
{
    public sealed class StemSeparation : Observable
    {
        public StemMixer Mixer { get; } = new();
        /// <summary>
        /// Names starts from the saved layout but is replaced by whichever set a folder actually
        /// holds, so after a restore it can differ from Layout.Names.
        /// </summary>
        private string[] _names = StemLayout.FromId(Settings.Current.StemLayout).Names;
        private StemLayout _layout = StemLayout.FromId(Settings.Current.StemLayout);
        private bool _useMp3 = Settings.Current.StemsAsMp3;
        private bool _preparingInput;
        private bool _working;
        private string _separationSource;
        private StemPractice _currentPractice;
        private string _passageDescription = "";
        private string _outputFolder;
        public Dictionary<string, string> StemFiles { get; } = new();
        /// <summary>
        /// Maps stem name to its decoded audio path. Its count drives CompletedStems and the check
        /// that the whole set has loaded.
        /// </summary>
        private readonly Dictionary<string, string> _decoded = new();
        public Dictionary<string, StemOverview> Overviews { get; } = new();
        public HashSet<string> WaveformErrors { get; } = new();
        /// <summary>
        /// Per-stem failure text, shown first by DownloadStatus and counted by ShowsStemRows and
        /// OpenSetAsync.
        /// </summary>
        private readonly Dictionary<string, string> _stemErrors = new();
        private int _completedStems;
        private int _elapsedSeconds;
        private DispatcherTimer _progressTimer;
        private string _message = "";
        private string _exportMessage = "";
        public HashSet<string> ExportingStems { get; } = new();
        private string _localStage;
        private CancellationTokenSource _jobToken;
        /// <summary>
        /// Captured at the start of each async stem step and compared after every await; a mismatch
        /// means ResetSet ran meanwhile and the result belongs to an older set.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Makes RestoreOnLaunch act only on its first call.
        /// </summary>
        private bool _restored;

        /// <summary>
        /// Accepts "Local-" plus 36 hex digits and dashes, which fits the Guid form built in
        /// RunSeparationAsync, or 32 lowercase hex digits. Staging folders begin with "." and never
        /// match.
        /// </summary>
        private static readonly Regex JobFolder = new(@"^(Local-[0-9a-fA-F-]{36}|[a-f0-9]{32})$");

        public event Action TracksChanged;

        public string[] Names
        {
            get => _names;
            private set => Set(ref _names, value);
        }

        public StemLayout Layout
        {
            get => _layout;
            set
            {
                // Settings are written only when Set reports a change, so assigning the same
                // layout again does not save.
                if (Set(ref _layout, value))
                {
                    Settings.Current.StemLayout = value.Id;
                    Settings.Current.Save();
                }
            }
        }

        public bool UseMp3
        {
            get => _useMp3;
            set
            {
                if (Set(ref _useMp3, value))
                {
                    Settings.Current.StemsAsMp3 = value;
                    Settings.Current.Save();
                }
            }
        }

        public bool PreparingInput
        {
            get => _preparingInput;
            // Separating is derived from this flag and Working, so it has to be raised by hand
            // when either one changes.
            private set { if (Set(ref _preparingInput, value)) Raise(nameof(Separating)); }
        }

        public bool Working
        {
            get => _working;
            private set { if (Set(ref _working, value)) { Raise(nameof(Separating)); Raise(nameof(ShowsStemRows)); } }
        }

        public bool Separating => Working || PreparingInput;

        public string SeparationSource
        {
            get => _separationSource;
            private set => Set(ref _separationSource, value);
        }

        public string PassageDescription
        {
            get => _passageDescription;
            private set => Set(ref _passageDescription, value);
        }

        public string MixSongName => _currentPractice?.Song;
        public string SongPath => _currentPractice?.SourcePath;
        public bool ShowsStemRows => Working || StemFiles.Count > 0 || _stemErrors.Count > 0;
        /// <summary>
        /// Every change to the stem dictionaries ends here, so rows and listeners refresh together.
        /// </summary>
        private void Changed() { Raise(nameof(ShowsStemRows)); TracksChanged?.Invoke(); }

        public string Message
        {
            get => _message;
            private set => Set(ref _message, value);
        }

        public string OutputFolder
        {
            get => _outputFolder;
            private set => Set(ref _outputFolder, value);
        }

        public int CompletedStems
        {
            get => _completedStems;
            private set => Set(ref _completedStems, value);
        }

        public int ElapsedSeconds
        {
            get => _elapsedSeconds;
            private set => Set(ref _elapsedSeconds, value);
        }

        public string ExportMessage
        {
            get => _exportMessage;
            private set => Set(ref _exportMessage, value);
        }

        /// <summary>
        /// Precedence: a recorded error wins, then "Pending" while a run is active, then "Not
        /// available" for a stem with no file. Any stem that has a file gets "Loading…".
        /// </summary>
        public string DownloadStatus(string name)
            => _stemErrors.TryGetValue(name, out var e) ? e : Working ? "Pending"
             : !StemFiles.ContainsKey(name) ? "Not available" : "Loading…";

        // The saved WAV/MP3 for a finished stem, before the practice pitch and tempo are added.
        public string OriginalStem(string name) => StemFiles.TryGetValue(name, out var path) ? path : null;

        /// <summary>
        /// A null practice resets the mixer to defaults: 120 BPM source, target equal to the
        /// source, zero semitones and cents, and no passage text. For example, OriginalBpm 100 with
        /// no TargetBpm gives a tempo of 100 to 100.
        /// </summary>
        private void UsePractice(StemPractice info)
        {
            _currentPractice = info;
            Mixer.SetKey(info?.KeyEstimate);
            double original = info?.OriginalBpm ?? 120, target = info?.TargetBpm ?? original;
            Mixer.SetTempo(original, target, info?.Semitones ?? 0, info?.FineCents ?? 0);
            PassageDescription = info?.Selection is { } p ? TimeFormat.Precise(p.Start) + " – " + TimeFormat.Precise(p.End) : "";
            Raise(nameof(MixSongName));
        }

        // A new analysis or stem set invalidates work that is still running.
        private void ResetSet()
        {
            // Any RegisterStemAsync or AnalyzeSetAsync still awaiting holds the old value, so it
            // returns without touching the collections cleared below.
            _generation++;
            Mixer.Reset();
            ExportMessage = "";
            Overviews.Clear();
            WaveformErrors.Clear();
            StemFiles.Clear();
            _decoded.Clear();
            _stemErrors.Clear();
            CompletedStems = 0;
            OutputFolder = null;
            Changed();
        }

        /// <summary>
        /// Records the path first so the row appears at once. It then decodes the stem, loads it
        /// into the mixer and builds peaks off the UI thread, checking the generation after each
        /// await.
        /// </summary>
        private async Task RegisterStemAsync(string path, string name)
        {
            int generation = _generation;
            StemFiles[name] = path;
            Changed();
            try
            {
                string decoded = await AudioDecoder.DecodeAsync(path);
                if (generation != _generation) return;
                _decoded[name] = decoded;
                Mixer.Load(decoded, name);
                // Counts decoded stems, not finished overviews, so progress moves as soon as the
                // audio is playable.
                CompletedStems = _decoded.Count;
                var overview = await Task.Run(() =>
                    new StemOverview(Analysis.Peaks(decoded, 65536), AudioDecoder.DurationSeconds(decoded)));
                if (generation != _generation) return;
                Overviews[name] = overview;
            }
            catch (Exception ex)
            {
                if (generation != _generation) return;
                // The stem keeps its StemFiles entry. If the decode itself failed, it never
                // reaches _decoded and the whole-set check below stays short.
                _stemErrors[name] = "Cannot open " + StemMixer.Capitalize(name) + ": " + ex.Message;
                WaveformErrors.Add(name);
            }
            Changed();
            // Each stem runs this check after finishing, so the analysis starts only after every
            // name in Names has decoded.
            if (generation == _generation && _decoded.Count == Names.Length)
                await AnalyzeSetAsync(generation);
        }

        // A very fast drum tempo is taken as double time and halved.
        private async Task AnalyzeSetAsync(int generation)
        {
            // A known key with a known tuning correction is kept as it is.
            var key = Mixer.KeyEstimate;
            // Re-estimates when the key or the tuning correction is missing. Only the decoded
            // tonal stems are passed in that order, and drums are never included.
            if (key?.Key == null || key.Tuning?.CorrectionCents is null)
            {
                var pitched = new[] { "other", "bass", "vocals", "guitar", "piano" }
                    .Where(_decoded.ContainsKey).Select(n => _decoded[n]).ToList();
                SongKeyEstimate estimate = await Task.Run(() => SongKeyAnalyzer.Estimate(pitched));
                if (generation != _generation) return;
                // A known key keeps its name and tentative flag and takes only the newly measured
                // tuning, or a default ReferenceTuning when none was found.
                if (key?.Key != null)
                    estimate = new SongKeyEstimate
                    {
                        Key = key.Key,
                        Tentative = key.Tentative,
                        Tuning = estimate.Tuning ?? new ReferenceTuning()
                    };
                // In the reverse case, a known tuning correction is kept and only the key comes
                // from the new estimate.
                if (key?.Tuning?.CorrectionCents is not null) estimate.Tuning = key.Tuning;
                Mixer.SetKey(estimate);
            }
            // A saved practice set already carries that pair, even at 1:1.
            if (_currentPractice == null && _decoded.TryGetValue("drums", out var drums) && Mixer.SourceBpm == 120)
            {
                try
                {
                    double beat = await Task.Run(() => Analysis.EstimateBpm(drums));
                    // A stale, infinite, NaN or non-positive tempo leaves the mixer unchanged.
                    if (generation != _generation || !double.IsFinite(beat) || beat <= 0) return;
                    // Example: 170 BPM becomes 85, while 150 stays 150.
                    double half = beat >= 160 ? beat / 2.0 : beat;
                    // Keeps the user's speed-up. Source 120 and target 90 give a ratio of 0.75, so
                    // a detected 85 gives a target of 63.75.
                    double ratio = Mixer.TargetBpm / Mixer.SourceBpm;
                    Mixer.SetTempo(half, half * ratio, Mixer.Semitones, Mixer.FineCents);
                }
                catch { }
            }
        }

        // Match the stems on disk to their set.
        private static string[] SavedNames(string folder, string ext)
        {
            // The six-stem set is tried before the four-stem set. Every file must exist and be
            // larger than 44 bytes, so a file holding no more than a canonical WAV header counts
            // as missing. Null means neither set is complete.
            foreach (var set in new[] { StemLayout.SixNames, StemLayout.FourNames })
                if (set.All(n => new FileInfo(Path.Combine(folder, StemMixer.Capitalize(n) + "." + ext)) is var f &&
                                 f.Exists && f.Length > 44))
                    return set;
            return null;
        }

        /// <summary>
        /// Registration is started without awaiting, so every stem decodes at the same time. The
        /// message is set before any of them finishes.
        /// </summary>
        private void PublishLocal(string folder, string ext, string[] set)
        {
            Names = set;
            OutputFolder = folder;
            foreach (var n in set)
            {
                _ = RegisterStemAsync(Path.Combine(folder, StemMixer.Capitalize(n) + "." + ext), n);
            }
            Message = $"{set.Length} stems ready. Press Play to hear the mix.";
        }

        // Restore the newest per-song folder that holds a complete stem set.
        public void RestoreOnLaunch()
        {
            if (_restored) return;
            _restored = true;
            try
            {
                if (!Directory.Exists(AppPaths.StemRoot)) return;
                // Newest folders come first by creation time. Reparse points and names outside
                // JobFolder are skipped. Within a folder, MP3 is tried before WAV, and the first
                // complete set found is the one restored.
                foreach (var dir in new DirectoryInfo(AppPaths.StemRoot).GetDirectories()
                    .Where(d => JobFolder.IsMatch(d.Name) &&
                        !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    .OrderByDescending(d => d.CreationTimeUtc))
                    foreach (var ext in new[] { "mp3", "wav" })
                    {
                        var set = SavedNames(dir.FullName, ext);
                        if (set is null) continue;
                        UsePractice(StemPractice.Read(dir.FullName));
                        PublishLocal(dir.FullName, ext, set);
                        return;
                    }
            }
            catch { }
        }

        // Load a saved song without calling the separation runtime.
        public async Task<bool> OpenSetAsync(string folder)
        {
            // Refuses while a separation is preparing or running, because ResetSet would discard
            // that run's state.
            if (Separating) return false;
            foreach (var ext in new[] { "mp3", "wav" })
            {
                var set = SavedNames(folder, ext);
                if (set is null) continue;
                ResetSet();
                UsePractice(StemPractice.Read(folder));
                PublishLocal(folder, ext, set);
                // Polls every 100 ms up to 600 times, about a minute, until each stem has either
                // decoded or failed. The result reflects only stem errors recorded by then.
                for (int i = 0; i < 600 && _decoded.Count + _stemErrors.Count < set.Length; i++)
                    await Task.Delay(100);
                return _stemErrors.Count == 0;
            }
            Message = "That stem set is missing some of its tracks.";
            return false;
        }

        /// <summary>
        /// Being async void, it catches everything itself and reports through Message.
        /// PreparingInput stays true for the whole run, so Separating blocks other starts. The
        /// caller's onReady runs only when every stem has a file and no error.
        /// </summary>
        public async void Separate(
            string decodedSource, string displayName, StemPractice practice,
            Action onReady)
        {
            if (Separating) return;
            SeparationSource = decodedSource;
            PreparingInput = true;
            // The practice argument is dereferenced here, so it must not be null.
            Message = practice.Selection is null
                ? "Preparing the song…" : "Preparing the selected passage…";
            string clip = null;
            try
            {
                // With a selection, only that passage is written to a uniquely named temporary WAV
                // and separated; otherwise the decoded source is used.
                if (practice.Selection is { } range)
                {
                    clip = Path.Combine(Path.GetTempPath(),
                        "StemCellResearch-" + Guid.NewGuid().ToString("N") + ".wav");
                    await Task.Run(() =>
                        WriteClip(range, decodedSource, clip));
                }
                bool ok = await RunSeparationAsync(clip ?? decodedSource, practice);
                // RunSeparationAsync has already put its own failure text into Message.
                if (!ok) return;
                foreach (var n in Names)
                {
                    // Mixer track errors are checked before stem errors, and the first problem
                    // found stops the loop.
                    if (Mixer.TrackErrors.TryGetValue(n, out var error) || _stemErrors.TryGetValue(n, out error)) { Message = error; return; }
                    if (!StemFiles.ContainsKey(n)) { Message = "Could not load the " + n + " track."; return; }
                }
                onReady();
            }
            catch (Exception ex)
            {
                Message = "Cannot prepare the selected passage. " + ex.Message;
            }
            finally
            {
                // The temporary clip is removed whether the run succeeded or not.
                if (clip != null) try { File.Delete(clip); } catch { }
                PreparingInput = false;
            }
        }

        /// <summary>
        /// Copies whole sample frames of the source WAV between the two times into a new file with
        /// the same format.
        /// </summary>
        private static void WriteClip(
            (double Start, double End) range, string source, string destination)
        {
            using var input = new NAudio.Wave.WaveFileReader(source);
            double seconds = input.SampleCount / (double)input.WaveFormat.SampleRate;
            // The negated comparisons also reject NaN. The end may pass the duration by at most
            // one sample, and the length may be at most 900.001 seconds.
            if (!(range.Start >= 0) || !(range.Start < range.End) ||
                !(range.End <= seconds + 1.0 / input.WaveFormat.SampleRate) ||
                !(range.End - range.Start <= 900.001))
                throw new InvalidOperationException("Select a passage up to 15 minutes long.");
            long first = (long)Analysis.Round(range.Start * input.WaveFormat.SampleRate);
            // Example at 44100 Hz: 10.0 to 12.5 s gives frames 441000 to 551250, so 110250 frames
            // times BlockAlign bytes are copied. The end is clamped to the file's frame count.
            long last = Math.Min(
                input.SampleCount, (long)Analysis.Round(range.End * input.WaveFormat.SampleRate));
            using var output = new NAudio.Wave.WaveFileWriter(destination, input.WaveFormat);
            input.Position = first * input.WaveFormat.BlockAlign;
            // Reads 16384 frames at a time; a short read at the end of the stream stops the loop
            // early.
            var buffer = new byte[16_384 * input.WaveFormat.BlockAlign];
            long remaining = (last - first) * input.WaveFormat.BlockAlign;
            while (remaining > 0)
            {
                int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (n <= 0) break;
                output.Write(buffer, 0, n);
                remaining -= n;
            }
        }

        private async Task<bool> RunSeparationAsync(
            string input, StemPractice practice)
        {
            // The layout and format are captured once, so changing either setting during a run
            // does not affect it.
            var layout = Layout;
            string format = UseMp3 ? "mp3" : "wav";
            string setId = "Local-" + Guid.NewGuid();
            string finalFolder = Path.Combine(AppPaths.StemRoot, setId);
            // A hidden stage keeps an incomplete run out of the saved-set list.
            string folder = Path.Combine(AppPaths.StemRoot, "." + setId);
            try
            {
                double sourceSeconds = AudioDecoder.DurationSeconds(input);
                // Checked before ResetSet, so a rejected input leaves the current set loaded. A
                // NaN or zero duration is rejected too.
                if (!(sourceSeconds > 0) || !(sourceSeconds <= 900))
                    throw new InvalidOperationException("Choose a song up to 15 minutes long.");
                Directory.CreateDirectory(folder).Attributes |= FileAttributes.Hidden;
            }
            catch (Exception ex) { Message = "Could not start local separation. " + ex.Message; return false; }
            ResetSet();
            Names = layout.Names;
            UsePractice(practice);
            _localStage = folder;
            Working = true;
            ElapsedSeconds = 0;
            Message = layout.IsCloud
                ? "Starting cloud separation…"
                : StemServer.Handles(layout) ? "Starting separation on your GPU server…" : "Starting local separation…";
            var started = DateTime.UtcNow;
            _progressTimer?.Stop();
            // The runtime's real wall time.
            _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick also shows the text the engine last wrote to the stage's .status file. A
            // missing or locked file is ignored.
            _progressTimer.Tick += (_, _) =>
            {
                ElapsedSeconds = (int)(DateTime.UtcNow - started).TotalSeconds;
                var stage = _localStage;
                if (stage is not null)
                    try
                    {
                        string status = File.ReadAllText(Path.Combine(stage, ".status"));
                        if (status.Length > 0 && status != Message) Message = status;
                    }
                    catch { }
            };
            _progressTimer.Start();
            // A fresh source for every run; Cancel acts on the most recent one.
            _jobToken = new CancellationTokenSource();
            try
            {
                await StemEngine.RunAsync(input, folder, format, layout.Id, _jobToken.Token);
                // The engine finishing is not enough: every expected stem must exist and be larger
                // than a bare header.
                foreach (var n in layout.Names)
                {
                    var file = new FileInfo(Path.Combine(folder, StemMixer.Capitalize(n) + "." + format));
                    if (!file.Exists || file.Length <= 44)
                        throw new InvalidOperationException("Could not open the " + n + " stem.");
                }
                // The engine's progress files are removed before the folder is saved.
                foreach (var log in new[] { ".engine.log", ".status", ".status.tmp" })
                    try { File.Delete(Path.Combine(folder, log)); } catch { }
                practice.Save(folder);
                // The folder is renamed first and unhidden second, so it shows up in the saved
                // list only once complete.
                Directory.Move(folder, finalFolder);
                new DirectoryInfo(finalFolder).Attributes &= ~FileAttributes.Hidden;
                // A selected set must always be immediately rememberable.
                Settings.Current.LastStemFolder = setId;
                Settings.Current.Save();
                PublishLocal(finalFolder, format, layout.Names);
                // Waits, like OpenSetAsync, until each stem has decoded or failed, up to about a
                // minute.
                for (int wait = 0; wait < 600 && _decoded.Count + _stemErrors.Count < layout.Names.Length; wait++)
                    await Task.Delay(100);
                return true;
            }
            // An HTTP timeout is cancelled too, but it is a failure, not the user's stop.
            catch (OperationCanceledException) when (_jobToken.IsCancellationRequested)
            {
                Message = "Separation cancelled."; return false;
            }
            catch (Exception ex)
            {
                // Cloud and GPU-server layouts share one prefix, and local runs use another.
                Message = (layout.IsCloud || StemServer.Handles(layout)
                    ? "Cloud separation stopped. " : "Local separation stopped. ") + ex.Message;
                return false;
            }
            finally
            {
                _progressTimer?.Stop();
                _localStage = null;
                Working = false;
                // After a successful move the staging folder no longer exists, so only a failed or
                // cancelled run's partial output is deleted.
                if (Directory.Exists(folder))
                    try { Directory.Delete(folder, true); } catch { }
            }
        }

        public void Cancel() => _jobToken?.Cancel();

        /// <summary>
        /// Ignored while this stem is already exporting, or when it has no saved file or no decoded
        /// audio. Different stems can export at the same time.
        /// </summary>
        public async void ExportStem(string name, bool practice, string destination)
        {
            if (ExportingStems.Contains(name) || OriginalStem(name) is not { } original ||
                !_decoded.TryGetValue(name, out var decoded)) return;
            // Mixer settings are read now, so adjustments made during the export do not change the
            // output.
            double ratio = Mixer.Ratio, pitch = Mixer.PitchSemitones;
            float level = Mixer.Volume(name);
            ExportingStems.Add(name); ExportMessage = "Exporting " + name + "…"; Changed();
            // Example: "Bass.wav" stages to "Bass.wav.part.wav", which keeps the real extension at
            // the end.
            string stage = destination + ".part" + Path.GetExtension(destination);
            try
            {
                // Full paths are compared without regard to case, so the saved stem itself cannot
                // be the target.
                if (string.Equals(Path.GetFullPath(destination),
                    Path.GetFullPath(original), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Choose a different file than the saved stem.");
                await Task.Run(() =>
                {
                    // A practice export renders the decoded audio with the captured ratio, pitch
                    // and level; a plain export copies the saved file unchanged.
                    if (practice) Transport.Render(decoded, stage, ratio, pitch, level);
                    else File.Copy(original, stage, true);
                    // Atomic replacement and a failed encode cannot destroy the old file.
                    File.Move(stage, destination, true);
                });
                ExportMessage = "Saved " + Path.GetFileName(destination);
            }
            catch (Exception ex) { ExportMessage = "Could not export " + name + ". " + ex.Message; }
            finally
            {
                // Removes a partial file left by a failure; after a successful move there is
                // nothing left to delete.
                try { File.Delete(stage); } catch { }
                ExportingStems.Remove(name); Changed();
            }
        }
    }
}
