using System.Diagnostics;

namespace StemCellResearch.Models;

/// <summary>Where the program keeps its data and finds the tools it ships with.</summary>
public static class AppPaths
{
    /// <summary>The folder the program's own folder sits in: LocalApplicationData, or a temporary
    /// folder of the tests' own, so a test run never touches the user's data.</summary>
    internal static string Root { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.Create);

    /// <summary>The program's own folder under <see cref="Root"/>; recent.json and settings.json sit here.</summary>
    public static string LocalData
    {
        get
        {
            var folder = Path.Combine(Root, "StemCellResearch");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>The saved stem sets, one folder each.</summary>
    public static string StemRoot => Path.Combine(LocalData, "Stems");

    /// <summary>The local separation engine's Python runtime and models.</summary>
    public static string EngineRoot => Path.Combine(LocalData, "Engine");

    /// <summary>A file in the Tools folder that ships beside the program.</summary>
    public static string Tool(string name) => Path.Combine(AppContext.BaseDirectory, "Tools", name);

    /// <summary>Shows the folder in Explorer, creating it first so there is something to show.</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = true };
            info.ArgumentList.Add(path);
            Process.Start(info);
        }
        catch { }
    }
}
