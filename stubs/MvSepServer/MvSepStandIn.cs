// Stands in for the MVSep API (mvsep.com) in the tests: the create, get and file
// calls, on 127.0.0.1 only. A job passes through waiting and processing to done,
// one step per get call. It cannot separate (no package served here can): each
// stem it returns is the uploaded audio encoded by ffmpeg in the asked format, at
// its type's own level: the type's place in Types (1 to 6) over six sets the gain
// ffmpeg applies, so a stem saved under another type's file shows in its level.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace StemCellResearch.Stubs;

public sealed class MvSepStandIn : LoopbackServer
{
    private static readonly string[] Types = ["Vocals", "Bass", "Drums", "Guitar", "Piano", "Other"];
    private readonly string _folder = Directory.CreateTempSubdirectory("mvsep-").FullName;
    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    private sealed class Job
    {
        public required string Upload;
        public required string Extension;
        public int Polls;
    }

    /// <summary>How many songs were uploaded.</summary>
    public int Uploads => _jobs.Count;

    /// <summary>A stem file, such as "Drums.wav", served as bytes that are not audio.</summary>
    public string? Garbled { get; set; }

    /// <summary>The gain of a stem type's file: its place in Types over their count.</summary>
    public static double Level(string type) => (Array.IndexOf(Types, type) + 1.0) / Types.Length;

    protected override async Task Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "POST" && path == "/api/separation/create")
        {
            var form = await ReadForm(request);
            if (!form.TryGetValue("api_token", out var key) || key.Length == 0)
                await Json(response, 401, new { success = false, data = new { message = "Invalid API key" } });
            else if (!form.TryGetValue("audiofile", out var audio) || !form.TryGetValue("sep_type", out _))
                await Json(response, 400, new { success = false, data = new { message = "Missing parameters" } });
            else
            {
                var hash = Guid.NewGuid().ToString("N");
                var upload = Path.Combine(_folder, hash + ".upload");
                File.WriteAllBytes(upload, Encoding.Latin1.GetBytes(audio));
                _jobs[hash] = new Job { Upload = upload, Extension = form.GetValueOrDefault("output_format") == "1" ? "wav" : "mp3" };
                await Json(response, 200, new { success = true, data = new { link = Url + "api/separation/get?hash=" + hash, hash } });
            }
        }
        else if (path == "/api/separation/get")
        {
            if (request.QueryString["hash"] is not { } hash || !_jobs.TryGetValue(hash, out var job))
                await Json(response, 200, new { success = false, status = "not_found", data = new { message = "Job not found" } });
            else if (++job.Polls == 1)
                await Json(response, 200, new { success = true, status = "waiting", data = new { queue_count = 1, current_order = 1 } });
            else if (job.Polls == 2)
                await Json(response, 200, new { success = true, status = "processing", data = new { message = "Processing" } });
            else
            {
                foreach (var type in Types)
                {
                    var encoded = Path.Combine(_folder, $"{hash}-{type}.{job.Extension}");
                    if (!File.Exists(encoded)) Encode(job.Upload, encoded, Level(type));
                }
                await Json(response, 200, new
                {
                    success = true, status = "done",
                    data = new
                    {
                        algorithm = "BS Roformer SW",
                        files = Types.Select(t => new { url = $"{Url}files/{hash}/{t}.{job.Extension}", download = $"{t}.{job.Extension}", type = t }),
                    },
                });
            }
        }
        else if (path.StartsWith("/files/") && path.Split('/') is [_, _, var hash, var file]
            && _jobs.ContainsKey(hash) && Path.Combine(_folder, $"{hash}-{file}") is var stem && File.Exists(stem))
            await response.OutputStream.WriteAsync(file == Garbled ? new byte[4096] : File.ReadAllBytes(stem));
        else response.StatusCode = 404;
    }

    private static void Encode(string input, string output, double gain)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var arg in new[] { "-nostdin", "-loglevel", "error", "-i", input, "-y", "-af", "volume=" + gain.ToString(CultureInfo.InvariantCulture) })
            info.ArgumentList.Add(arg);
        foreach (var arg in output.EndsWith(".wav") ? ["-c:a", "pcm_s16le"] : new[] { "-c:a", "libmp3lame", "-b:a", "320k" })
            info.ArgumentList.Add(arg);
        info.ArgumentList.Add(output);
        using var process = Process.Start(info)!;
        process.StandardError.ReadToEnd();
        process.WaitForExit();
    }

    private static async Task Json(HttpListenerResponse response, int status, object body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body));
    }

    // The fields of a multipart form, each value as bytes in a Latin-1 string.
    private static async Task<Dictionary<string, string>> ReadForm(HttpListenerRequest request)
    {
        var memory = new MemoryStream();
        await request.InputStream.CopyToAsync(memory);
        var body = Encoding.Latin1.GetString(memory.ToArray());
        var boundary = "--" + request.ContentType!.Split("boundary=")[1].Trim('"');
        var fields = new Dictionary<string, string>();
        foreach (var part in body.Split(boundary))
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0) continue;
            var headers = part[..split];
            var name = headers.Split("name=")[1].Split(';', '\r')[0].Trim('"');
            fields[name] = part[(split + 4)..^2];
        }
        return fields;
    }

    public override void Dispose()
    {
        base.Dispose();
        try { Directory.Delete(_folder, true); } catch { }
    }
}
