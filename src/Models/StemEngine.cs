/*
 * Runs one stem-separation job that writes results for an input file into a stage folder, and
 * chooses the backend by layout id: MvSep for Cloud6, StemServer for layouts it handles, and
 * otherwise a local Python script. Before running the local script, it makes sure a runtime
 * exists. Unless python.exe and a ready marker are already present, it downloads and verifies the
 * setup tool if needed, installs a pinned Python build, and locates that build's executable.
 * Process output is appended to a log in the stage folder. Progress text is published through a
 * status file that is replaced by moving a freshly written temporary file over it.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace StemCellResearch.Models;

public static class StemEngine
{
    const string UvWheel = "https://files.pythonhosted.org/packages/38/82/94f08992eeb193dc3d5baac437d1867cd37f040f34c7b1a4b1bde2bc4b4b/uv-0.8.22-py3-none-win_amd64.whl";
    const string UvSha256 = "cda349c9ea53644d8d9ceae30db71616b733eb5330375ab4259765aef494b74e";
    const string UvEntry = "uv-0.8.22.data/scripts/uv.exe";
    const string PythonSpec = "cpython-3.11.13-windows-x86_64-none";

    /// <summary>
    /// Any I/O error is ignored, so reporting progress can never fail the job.
    /// </summary>
    static void Note(string stage, string text)
    {
        try
        {
            var temp = Path.Combine(stage, ".status.tmp");
            File.WriteAllText(temp, text);
            File.Move(temp, Path.Combine(stage, ".status"), true);
        }
        catch { }
    }

    public static async Task RunAsync(string input, string stage, string format, string layout, CancellationToken token)
    {
        if (layout == StemLayout.Cloud6.Id)
        {
            await MvSep.RunAsync(input, stage, format, StemLayout.Cloud6.Names, text => Note(stage, text), token);
            return;
        }
        if (StemServer.Handles(StemLayout.FromId(layout)))
        {
            await StemServer.RunAsync(input, stage, format, layout, StemLayout.FromId(layout).Names,
                text => Note(stage, text), token);
            return;
        }
        string script = AppPaths.Tool("local-stems-win.py");
        if (!File.Exists(script)) throw new InvalidOperationException("This copy of Stem Cell Research is missing its local engine.");
        string root = AppPaths.EngineRoot;
        string runtime = Path.Combine(root, "win-x64");
        Directory.CreateDirectory(runtime);
        string log = Path.Combine(stage, ".engine.log");
        // Keeps the managed Python inside the engine root, turns off outside configuration, and
        // forces UTF-8 so the logged process text decodes consistently.
        var env = new Dictionary<string, string>
        {
            ["UV_PYTHON_INSTALL_DIR"] = Path.Combine(root, "SetupTools", "python"),
            ["UV_NO_CONFIG"] = "1", ["PYTHONIOENCODING"] = "utf-8", ["PYTHONUTF8"] = "1",
        };
        // Fast path: the verified runtime is already in place (every job after
        // the first). Skip straight to the engine itself.
        string python = Path.Combine(runtime, "env", "Scripts", "python.exe");
        // A file matching the ready pattern must exist alongside python.exe; if either is missing,
        // the whole setup sequence runs again.
        if (!(File.Exists(python) && Directory.EnumerateFiles(runtime, "runtime-win-v1-*.ready").Any()))
        {
            string uv = Path.Combine(runtime, "uv.exe");
            if (!File.Exists(uv))
            {
                Note(stage, "Downloading the local setup tool…");
                await DownloadUvAsync(uv, token);
            }
            Note(stage, "Preparing the local Python runtime…");
            await Run(uv, ["python", "install", PythonSpec], env, log, token);
            var found = await Run(uv, ["python", "find", "--system", "--managed-python", PythonSpec], env, log, token);
            // The last output line ending in .exe is taken as the interpreter path.
            python = found.Output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Could not find the local Python runtime.");
        }
        // The exit code is not checked inside Run here, so the engine's own last non-empty output
        // line can be reported, cut to 500 characters.
        var result = await Run(python, ["-I", "-B", script, "start", input, stage, format, root, runtime, layout], env, log, token, false);
        if (result.ExitCode != 0)
        {
            var detail = result.Output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var message = detail.LastOrDefault() ?? $"Engine exited with code {result.ExitCode}";
            throw new InvalidOperationException(message.Length > 500 ? message[..500] : message);
        }
    }

    static async Task<ProcessRunner.Result> Run(string exe, IEnumerable<string> args, Dictionary<string, string> env, string log, CancellationToken token, bool check = true)
    {
        // The process runs with the log's folder (the stage) as its working directory.
        var info = ProcessRunner.Info(exe, args, Path.GetDirectoryName(log)!);
        foreach (var (key, value) in env) info.Environment[key] = value;
        using var writer = new StreamWriter(log, true) { AutoFlush = true };
        // Each line is written under a lock, so callbacks arriving together do not interleave
        // inside the writer.
        var gate = new object();
        var result = await ProcessRunner.RunAsync(info, token, line => { lock (gate) writer.WriteLine(line); });
        // On failure, the last non-empty output line becomes the message, or the tool's file name
        // if there was no output.
        if (check && result.ExitCode != 0)
        {
            var detail = result.Output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            throw new InvalidOperationException(detail.LastOrDefault() ?? $"{Path.GetFileName(exe)} failed.");
        }
        return result;
    }

    static async Task DownloadUvAsync(string destination, CancellationToken token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var data = await http.GetByteArrayAsync(UvWheel, token);
        // The download is rejected unless its SHA-256 matches the pinned hash, compared without
        // regard to letter case.
        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(UvSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The local setup tool download was damaged. Please try again.");
        using var archive = new ZipArchive(new MemoryStream(data));
        var entry = archive.GetEntry(UvEntry) ?? throw new InvalidOperationException("The local setup tool package was unexpected.");
        var temp = destination + ".download";
        // The executable is extracted to a side file and then moved into place, so a partial
        // extract is never left at the final path.
        try { entry.ExtractToFile(temp, true); File.Move(temp, destination, true); }
        finally { try { File.Delete(temp); } catch { } }
    }
}
