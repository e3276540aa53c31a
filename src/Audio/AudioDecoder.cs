using System.Security.Cryptography;
using System.Text;
using NAudio.Wave;
using StemCellResearch.Models;

namespace StemCellResearch.Audio;

// Turns any file ffmpeg reads into the one format the mixer plays: 44.1 kHz
// stereo 32-bit float WAV. Decoded files are kept and reused while their
// source is unchanged.
public static class AudioDecoder {
    public static WaveFormat Format { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    // The ffmpeg the program ships in its Tools folder, else the one on PATH.
    public static string Ffmpeg => File.Exists(AppPaths.Tool("ffmpeg.exe")) ? AppPaths.Tool("ffmpeg.exe") : "ffmpeg";

    public static bool IsPlayableFormat(WaveFormat format) =>
        format.Encoding == WaveFormatEncoding.IeeeFloat && format.SampleRate == Format.SampleRate
        && format.Channels == Format.Channels && format.BitsPerSample == Format.BitsPerSample;

    public static async Task<string> DecodeAsync(string path, CancellationToken token = default) {
        var source = new FileInfo(path);
        if (!source.Exists) throw new FileNotFoundException($"Could not find {source.Name}.", path);
        // The name changes with the source's path, size and time, so an
        // edited file is decoded again.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{source.FullName}|{source.Length}|{source.LastWriteTimeUtc.Ticks}")))[..32];
        var folder = Path.Combine(AppPaths.LocalData, "Decoded");
        Directory.CreateDirectory(folder);
        var decoded = Path.Combine(folder, key + ".wav");
        if (File.Exists(decoded)) return decoded;

        // ffmpeg writes float WAVs with an extensible header, which the
        // mixer refuses, so it writes raw samples and the header is ours.
        var raw = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".raw");
        var part = decoded + "." + Guid.NewGuid().ToString("N") + ".part";
        try {
            await RunFfmpegAsync($"Could not read {source.Name}", ["-i", path, "-vn", "-ac", "2", "-ar", "44100", "-f", "f32le", "-y", raw], token);
            await Task.Run(() => {
                using var input = File.OpenRead(raw);
                using var output = new WaveFileWriter(part, Format);
                input.CopyTo(output);
            }, token);
            File.Move(part, decoded, true);
            return decoded;
        }
        finally {
            try { File.Delete(raw); } catch { }
            try { File.Delete(part); } catch { }
        }
    }

    public static double DurationSeconds(string wav) {
        using var reader = new WaveFileReader(wav);
        return reader.SampleCount / (double)reader.WaveFormat.SampleRate;
    }

    // Interleaved samples of the frames asked for, fewer at the end of the file.
    public static float[] ReadFrames(WaveFileReader reader, long startFrame, int frameCount) {
        var align = reader.WaveFormat.BlockAlign;
        reader.Position = startFrame * align;
        var bytes = new byte[Math.Max(0, frameCount) * align];
        var got = 0;
        while (got < bytes.Length) {
            var n = reader.Read(bytes, got, bytes.Length - got);
            if (n <= 0) break;
            got += n;
        }
        var samples = new float[got / align * reader.WaveFormat.Channels];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * sizeof(float));
        return samples;
    }

    // Encodes a WAV as "mp3" (320 kbps) or "aiff" (24-bit).
    public static Task ConvertAsync(string wav, string destination, string format) =>
        RunFfmpegAsync($"Could not write {Path.GetFileName(destination)}", format == "mp3"
            ? ["-i", wav, "-c:a", "libmp3lame", "-b:a", "320k", "-f", "mp3", "-y", destination]
            : ["-i", wav, "-c:a", "pcm_s24be", "-f", "aiff", "-y", destination], CancellationToken.None);

    private static async Task RunFfmpegAsync(string failure, string[] args, CancellationToken token) {
        var info = ProcessRunner.Info(Ffmpeg, ["-hide_banner", "-nostdin", "-loglevel", "error", .. args]);
        var result = await ProcessRunner.RunAsync(info, token);
        if (result.ExitCode != 0) {
            var reason = result.Output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
            throw new InvalidOperationException(failure + (reason is null ? "." : $": {reason}"));
        }
    }
}
