/*
 * Downloads a WAV from a local HTTP server through AudioDownloader and checks that the accented
 * title survives into the file name, that the file opens as a playable 3 s song, and that the
 * status reports success. It then checks that a link that answers 404 gives null and a status that
 * quotes the code.
 */
using System.Net;
using StemCellResearch.Models;
using StemCellResearch.Stubs;
using Xunit;

namespace StemCellResearch.Tests;

public class DownloaderTests
{
    /// <summary>Serves one WAV at /café.wav, as a direct link to audio.</summary>
    private sealed class SongServer(byte[] song) : LoopbackServer
    {
        protected override async Task Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The request path arrives percent-encoded, so it is unescaped before it is matched
            // against the accented name; any other path gets 404.
            if (Uri.UnescapeDataString(request.Url!.AbsolutePath) != "/café.wav") { response.StatusCode = 404; return; }
            response.ContentType = "audio/wav";
            response.ContentLength64 = song.Length;
            // A HEAD request gets the headers and the length but no body.
            if (request.HttpMethod != "HEAD") await response.OutputStream.WriteAsync(song);
        }
    }

    // yt-dlp writes in the console's code page, as it does on Windows, and the title is not ASCII.
    [Fact]
    public Task A_link_downloads_as_audio_that_opens_in_the_editor_and_a_bad_link_says_so() => UiThread.Run(async () =>
    {
        using var server = new SongServer(File.ReadAllBytes(TestAudio.Wav("song.wav", 3, t => TestAudio.ClickTrack(t, 120))));
        var downloader = new AudioDownloader();

        // PYTHONIOENCODING sets the encoding that Python writes its standard streams in; the
        // finally clears it so later tests run without it.
        Environment.SetEnvironmentVariable("PYTHONIOENCODING", "cp1252");
        string? path;
        try { path = await downloader.DownloadAsync(server.Url + "café.wav"); }
        finally { Environment.SetEnvironmentVariable("PYTHONIOENCODING", null); }
        Assert.NotNull(path);
        Assert.StartsWith("café", Path.GetFileName(path));
        Assert.EndsWith(".wav", path);
        Assert.Equal("Downloaded " + Path.GetFileName(path), downloader.Status);
        Assert.False(downloader.Busy);
        var song = await SongModelTests.Open(path);
        Assert.Equal(3, song.Duration, 1);
        Assert.True(song.CanPlay);

        Assert.Null(await downloader.DownloadAsync(server.Url + "missing.wav"));
        Assert.StartsWith("Could not download: ", downloader.Status);
        Assert.Contains("404", downloader.Status);
    });
}
