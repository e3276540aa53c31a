using System.Net.Http.Headers;
using System.Text.Json;
using static StemCellResearch.Models.StemService;

namespace StemCellResearch.Models;

/// <summary>
/// Runs the 4 Stems and 6 Stems layouts on the product's own GPU server instead of this PC.
///
/// The protocol (JSON answers; every request carries the license key as
/// "Authorization: Bearer KEY", and a key the server did not issue is answered 401 or 403 with
/// {"error": "why"}; any other failure is a non-2xx answer with the same body):
/// - GET  {url}/v1/status: {"ready": true|false}; the server is reachable and takes the key.
/// - POST {url}/v1/jobs, multipart form: audio (the file), layout (best4, fast4 or six), format
///   (mp3 or wav): {"id": "JOB"}.
/// - GET  {url}/v1/jobs/JOB: {"state": "starting"|"running"|"done"|"failed", "startup": 0..1 while
///   the GPU starts, "message": text to show, "error": why it failed}.
/// - GET  {url}/v1/jobs/JOB/stems/NAME: the finished stem NAME (vocals, bass, …) in the format asked.
/// </summary>
public static class StemServer
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    public static string? Url
    {
        get => Settings.Current.ServerUrl;
        set { Settings.Current.ServerUrl = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); Settings.Current.Save(); }
    }

    /// <summary>The license key.</summary>
    public static string? Token
    {
        get => Settings.Current.ServerToken;
        set { Settings.Current.ServerToken = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); Settings.Current.Save(); }
    }

    public static bool Enabled
    {
        get => Settings.Current.UseServer;
        set { Settings.Current.UseServer = value; Settings.Current.Save(); }
    }

    public static bool IsConfigured => Url is not null && Token is not null;

    public static bool Handles(StemLayout layout) => Enabled && IsConfigured && !layout.IsCloud;

    /// <summary>How far the server's GPU has started (0..1) while a job waits for it; null otherwise.</summary>
    public static double? StartupProgress { get; private set; }

    /// <summary>The line the settings window shows after Test Connection.</summary>
    public static async Task<string> TestAsync(string url, string token)
    {
        try
        {
            using var http = Client(url, token);
            using var status = await Answer(http.GetAsync("v1/status"), CancellationToken.None);
            return status.RootElement.TryGetProperty("ready", out var ready) && ready.ValueKind == JsonValueKind.True
                ? "Connected. The server is ready."
                : "Connected. The server starts its GPU when a song is sent.";
        }
        catch (Exception ex)
        {
            return ex is InvalidOperationException ? ex.Message : "Could not reach the server: " + ex.Message;
        }
    }

    public static async Task RunAsync(string input, string stage, string format, string layoutId, string[] names,
        Action<string> note, CancellationToken token)
    {
        using var http = Client(Url ?? "", Token ?? "");
        try
        {
            StartupProgress = 0;
            note("Uploading the song to your GPU server…");
            string id;
            await using (var audio = File.OpenRead(input))
            {
                using var form = new MultipartFormDataContent
                {
                    { new StreamContent(audio), "audio", Path.GetFileName(input) },
                    { new StringContent(layoutId), "layout" },
                    { new StringContent(format), "format" },
                };
                using var created = await Answer(http.PostAsync("v1/jobs", form, token), token);
                id = created.RootElement.GetProperty("id").GetString()!;
            }

            while (true)
            {
                using var job = await Answer(http.GetAsync("v1/jobs/" + Uri.EscapeDataString(id), token), token);
                var root = job.RootElement;
                var state = Text(root, "state");
                if (state == "done") break;
                if (state == "failed")
                    throw new InvalidOperationException(Text(root, "error") ?? "The server could not separate the song.");
                StartupProgress = state == "starting" && root.TryGetProperty("startup", out var startup)
                    ? Math.Clamp(startup.GetDouble(), 0, 1) : state == "starting" ? StartupProgress : 1;
                note(Text(root, "message") ?? (state == "starting" ? "Starting the GPU…" : "Separating on your GPU server…"));
                await Task.Delay(PollInterval, token);
            }

            await StemService.DownloadAsync(http, stage, format, names,
                name => $"v1/jobs/{Uri.EscapeDataString(id)}/stems/{name}", null, note, token);
        }
        finally
        {
            StartupProgress = null;
        }
    }

    private static HttpClient Client(string url, string token)
    {
        var http = new HttpClient { BaseAddress = new Uri(url.Trim().TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(20) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        return http;
    }

    // The JSON of an answer that succeeded; anything else becomes an exception saying why.
    private static async Task<JsonDocument> Answer(Task<HttpResponseMessage> request, CancellationToken token)
    {
        using var response = await request;
        var body = await response.Content.ReadAsStringAsync(token);
        JsonDocument? json = null;
        try { json = JsonDocument.Parse(body); } catch (JsonException) { }
        if (response.IsSuccessStatusCode && json is not null) return json;
        var reason = json is null ? null : Text(json.RootElement, "error");
        json?.Dispose();
        throw new InvalidOperationException((int)response.StatusCode is 401 or 403
            ? "The server refused the license key: " + (reason ?? "it is not valid.")
            : reason ?? $"The server answered unexpectedly (HTTP {(int)response.StatusCode}).");
    }
}
