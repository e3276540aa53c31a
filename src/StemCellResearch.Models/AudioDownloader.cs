using System.Text.RegularExpressions;
using StemCellResearch.Audio;
using StemCellResearch.Backend;

namespace StemCellResearch.Models;

/// <summary>
/// Imports the audio of a YouTube (or other) link with yt-dlp: the audio is extracted in the
/// format the settings name into a downloads folder, and its path handed back for the Song Editor.
/// </summary>
public sealed partial class AudioDownloader : Observable
{
    private bool _busy;
    private string _status = "";

    public bool Busy { get => _busy; private set => Set(ref _busy, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }

    [GeneratedRegex(@"^\[download\]\s+(\d+(?:\.\d+)?)%")]
    private static partial Regex Percent();

    /// <summary>The downloaded file, or null when it failed; Status then says why.</summary>
    public async Task<string?> DownloadAsync(string url, CancellationToken token = default)
    {
        if (Busy) return null;
        Busy = true;
        Status = "Starting the download…";
        var format = Settings.Current.DownloadFormat.ToLowerInvariant();
        var folder = Path.Combine(AppPaths.LocalData, "Downloads");
        Directory.CreateDirectory(folder);
        var tool = File.Exists(AppPaths.Tool("yt-dlp.exe")) ? AppPaths.Tool("yt-dlp.exe") : "yt-dlp";
        // Written and read as UTF-8, so a title beyond ASCII names the file that is there.
        List<string> args = ["--encoding", "utf-8", "--newline", "--progress", "--no-playlist", "-x", "--audio-format", format,
            "--print", "after_move:filepath", "-o", Path.Combine(folder, "%(title)s [%(id)s].%(ext)s")];
        if (AudioDecoder.Ffmpeg != "ffmpeg") args.AddRange(["--ffmpeg-location", AudioDecoder.Ffmpeg]);
        args.AddRange(["--", url.Trim()]);
        // Progress comes on the reader threads; Progress hands it to the thread that started.
        var progress = new Progress<string>(line =>
        {
            if (Percent().Match(line) is { Success: true } m) Status = $"Downloading… {double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture):0}%";
            else if (line.StartsWith("[ExtractAudio]")) Status = $"Converting to {format.ToUpperInvariant()}…";
        });
        try
        {
            var info = ProcessRunner.Info(tool, args, folder);
            info.StandardOutputEncoding = info.StandardErrorEncoding = System.Text.Encoding.UTF8;
            var result = await ProcessRunner.RunAsync(info, token, line => ((IProgress<string>)progress).Report(line));
            var lines = result.Output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var path = lines.LastOrDefault(File.Exists);
            if (result.ExitCode != 0 || path is null)
            {
                var reason = lines.LastOrDefault(l => l.StartsWith("ERROR:"))?["ERROR:".Length..].Trim() ?? lines.LastOrDefault() ?? "yt-dlp stopped.";
                Status = $"Could not download: {reason.TrimEnd('.')}. Check the link and try again.";
                return null;
            }
            Status = "Downloaded " + Path.GetFileName(path);
            return path;
        }
        catch (OperationCanceledException)
        {
            Status = "Download cancelled.";
            return null;
        }
        catch (Exception ex)
        {
            Status = $"Could not start yt-dlp: {ex.Message}. Install yt-dlp, or put yt-dlp.exe in the Tools folder.";
            return null;
        }
        finally
        {
            Busy = false;
        }
    }
}
