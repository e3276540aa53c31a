/*
 * Uploads a song to the MVSep web service, then polls the job by the hash it returns every two
 * seconds until it is done, failed or not found. It then hands StemService.DownloadAsync a lookup
 * from stem name to URL. Every reply passes through Answer, which turns a 401, unparsable JSON or
 * a success:false refusal into an InvalidOperationException. The API key lives in the shared
 * settings; on Windows it is DPAPI-encrypted and marked with a prefix.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static StemCellResearch.Models.StemService;

namespace StemCellResearch.Models;

/// <summary>
/// Separates a song in the MVSep cloud with the BS-RoFormer SW model (six stems): the song is
/// uploaded, the job is followed until it is done, and each stem is downloaded into the stage
/// folder as the capitalized name plus the format's extension.
/// </summary>
public static class MvSep
{
    /// <summary>
    /// The prefix tells an encrypted stored key from one kept as entered, which the getter returns
    /// unchanged.
    /// </summary>
    private const string Protected = "dpapi:";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    public static bool HasKey => !string.IsNullOrEmpty(ApiKey);

    /// <summary>Kept in the settings, encrypted for the Windows user; kept as entered where that
    /// encryption is not supported.</summary>
    public static string? ApiKey
    {
        get
        {
            var stored = Settings.Current.MvSepKey;
            if (stored is null || !stored.StartsWith(Protected) || !OperatingSystem.IsWindows()) return stored;
            try
            {
                // Decryption fails for another Windows user or a damaged value; that reads as no
                // key, so HasKey turns false and RunAsync asks for one.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(stored[Protected.Length..]), null, DataProtectionScope.CurrentUser));
            }
            catch { return null; }
        }
        set
        {
            var key = value?.Trim();
            // Blank or whitespace-only input clears the setting, and each change is saved at once.
            Settings.Current.MvSepKey = string.IsNullOrEmpty(key) ? null
                : OperatingSystem.IsWindows()
                    ? Protected + Convert.ToBase64String(ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser))
                    : key;
            Settings.Current.Save();
        }
    }

    public static async Task RunAsync(string input, string stage, string format, string[] names,
        Action<string> note, CancellationToken token)
    {
        var key = ApiKey;
        if (string.IsNullOrEmpty(key))
            throw new InvalidOperationException("Add your MVSep API key first (MVSep API Key… in the format menu).");
        // The 20-minute timeout applies to every request on this client, the upload included.
        using var http = new HttpClient { BaseAddress = new Uri(Settings.Current.MvSepUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(20) };

        note("Uploading the song to MVSep…");
        string hash;
        // The stream must stay open until the create call answers, as StreamContent reads it
        // during the upload.
        await using (var audio = File.OpenRead(input))
        {
            using var form = new MultipartFormDataContent
            {
                { new StringContent(key), "api_token" },
                { new StringContent("63"), "sep_type" },
                { new StringContent(format == "wav" ? "1" : "0"), "output_format" },
                { new StreamContent(audio), "audiofile", Path.GetFileName(input) },
            };
            using var created = await Answer(http.PostAsync("api/separation/create", form, token), token);
            hash = created.RootElement.GetProperty("data").GetProperty("hash").GetString()
                ?? throw new InvalidOperationException("MVSep did not start the job.");
        }

        JsonElement files;
        while (true)
        {
            // The wait comes before each poll, so the first check is two seconds after the upload.
            await Task.Delay(PollInterval, token);
            using var result = await Answer(http.GetAsync("api/separation/get?hash=" + Uri.EscapeDataString(hash), token), token);
            var root = result.RootElement;
            var data = root.TryGetProperty("data", out var d) ? d : default;
            var status = root.TryGetProperty("status", out var s) ? s.GetString() : null;
            if (status == "done")
            {
                // Clone copies the array out of a document that is disposed at the end of this
                // pass, so it stays readable after the break.
                files = data.GetProperty("files").Clone();
                break;
            }
            if (status is "failed" or "not_found")
                throw new InvalidOperationException("MVSep could not separate the song: " + (Text(data, "message") ?? status) + ".");
            // Any other status counts as progress; a missing queue field shows as "?".
            note(status == "waiting"
                ? $"Waiting in the MVSep queue ({Text(data, "current_order") ?? "?"} of {Text(data, "queue_count") ?? "?"})…"
                : "MVSep is separating the song…");
        }

        await StemService.DownloadAsync(http, stage, format, names, name =>
        {
            // Stems match on their type field, ignoring case; a missing entry or url stops the
            // download with the stem named.
            var file = files.EnumerateArray().FirstOrDefault(f =>
                string.Equals(Text(f, "type"), name, StringComparison.OrdinalIgnoreCase));
            return (file.ValueKind == JsonValueKind.Object ? Text(file, "url") : null)
                ?? throw new InvalidOperationException($"MVSep did not return the {StemMixer.Capitalize(name)} stem.");
        }, "MVSep", note, token);
    }

    // The JSON of an answer that succeeded; a refusal becomes an exception saying why.
    private static async Task<JsonDocument> Answer(Task<HttpResponseMessage> request, CancellationToken token)
    {
        using var response = await request;
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("MVSep refused the API key. Check it under MVSep API Key in the format menu.");
        JsonDocument json;
        try { json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token)); }
        catch (JsonException) { throw new InvalidOperationException($"MVSep answered unexpectedly (HTTP {(int)response.StatusCode})."); }
        // success:false is a refusal only without a status, so a failed job poll still reaches
        // RunAsync's own message.
        if (json.RootElement.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.False
            && !json.RootElement.TryGetProperty("status", out _))
        {
            var message = json.RootElement.TryGetProperty("data", out var data) ? Text(data, "message") : null;
            // Disposed here because the caller never receives it; on success the caller owns the
            // document.
            json.Dispose();
            throw new InvalidOperationException("MVSep refused the job: " + (message ?? "no reason given") + ".");
        }
        return json;
    }
}
