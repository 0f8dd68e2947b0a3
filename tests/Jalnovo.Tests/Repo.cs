/*
 * Locates the checkout by searching upward for Jalnovo.sln, builds paths to net48 programs that
 * were compiled in the same configuration as the tests, and runs them under Mono with a 60 s
 * limit, returning the exit code, standard output and standard error.
 */
using System.Diagnostics;

namespace Jalnovo.Tests;

/// <summary>Finds the checkout and the programs the solution built, and runs them.</summary>
public static class Repo
{
    /// <summary>
    /// Worked out once, the first time Repo is used. If the search fails, later uses throw the
    /// type-initialization error.
    /// </summary>
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        // The search goes up one parent at a time from the test binaries' folder and throws once
        // it passes the file system root without finding the solution.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Jalnovo.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Jalnovo.sln not found above " + AppContext.BaseDirectory);
    }

    /// <summary>A net48 program built in the same configuration as these tests.</summary>
    public static string Built(string projectFolder, string file)
    {
        // For example, a base directory of …/bin/Release/net10.0/ gives Release, which selects
        // bin/Release/net48 in the named project.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;   // bin/<config>/net10.0/
        var path = Path.Combine(Root, projectFolder, "bin", config, "net48", file);
        // A missing program throws FileNotFoundException with the path it expected.
        return File.Exists(path) ? path : throw new FileNotFoundException("Build the solution first.", path);
    }

    public static (int Code, string Out, string Err) Mono(params string[] args)
    {
        // Unlike InstallerTests.Run, this returns standard error too and keeps the inherited
        // working folder and environment.
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // Both streams are read before the wait, so neither pipe can block mono. A run over 60 s
        // is killed with its process tree and throws.
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException("mono " + string.Join(" ", args)); }
        return (p.ExitCode, output.Result, error.Result);
    }
}
