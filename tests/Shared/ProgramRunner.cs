using System.Diagnostics;
using System.Text.Json;

namespace Dorriro.Tests;

/// <summary>Starts a built program of the suite as its users do (dotnet PROGRAM.dll ARGS) and reads its output.</summary>
public static class ProgramRunner
{
    public static readonly string Root = FindRoot();

    // The tests are built in the same configuration as the programs they start.
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public static string Dll(string project, string assembly) =>
        Path.Combine(Root, project, "bin", Configuration, "net10.0", assembly + ".dll");

    /// <summary>Runs a .dll with dotnet, any other path as it is.</summary>
    public static (string Out, string Err) Run(string dll, IDictionary<string, string>? environment, params string[] args)
    {
        bool managed = dll.EndsWith(".dll", StringComparison.Ordinal);
        var info = new ProcessStartInfo(managed ? "dotnet" : dll) { RedirectStandardOutput = true, RedirectStandardError = true };
        if (managed) info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, error.Result);
    }

    /// <summary>The last JSON line the program printed.</summary>
    public static JsonElement LastJson(string output) =>
        JsonDocument.Parse(output.Trim().Split('\n').Last()).RootElement;

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dorriro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Dorriro.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Dorriro.sln not found above the tests.");
    }
}
