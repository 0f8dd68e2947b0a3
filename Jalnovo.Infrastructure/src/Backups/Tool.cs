using System.Diagnostics;
using Jalnovo.Domain.Common;

namespace Jalnovo.Infrastructure.Backups;

/// <summary>
/// Runs the database's own tools – pg_dump, pg_restore, psql, sqlcmd. Arguments go in as
/// a list, never a command line, so a path with a quote or a space in it can't wander.
/// </summary>
internal static class Tool
{
    public static async Task Run(string file, IReadOnlyList<string> args, IDictionary<string, string>? env,
        Stream? stdin, Stream stdout, CancellationToken ct)
    {
        // UseShellExecute must be false for redirection and for the Environment overrides to take
        // effect.
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardInput = stdin is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        if (env is not null)
        {
            foreach ((string key, string value) in env)
            {
                // Adds to, or overrides, the inherited environment rather than replacing it.
                psi.Environment[key] = value;
            }
        }

        Process process;
        try
        {
            // Process.Start can return null; treated as a failed start.
            process = Process.Start(psi) ?? throw new InvalidOperationException(file + " didn't start.");
        }
        catch (System.ComponentModel.Win32Exception exc)
        {
            // A Win32Exception here usually means the executable wasn't found or couldn't be
            // launched.
            throw new DomainException(
                $"Couldn't run {Path.GetFileName(file)}: {exc.Message}. Install the PostgreSQL client tools or set Jalnovo:Backups:{(Path.GetFileNameWithoutExtension(file) == "pg_dump" ? "PgDump" : "PgRestore")}.",
                "backup_failed");
        }

        using (process)
        {
            // The standard error has to be drained while the other two are running, or a
            // full pipe holds the tool up and both deadlock.
            var errors = process.StandardError.ReadToEndAsync(ct);
            // Started before stdin is written so the tool's output never fills its pipe while it
            // still waits for input.
            var output = process.StandardOutput.BaseStream.CopyToAsync(stdout, ct);
            if (stdin is not null)
            {
                try
                {
                    await stdin.CopyToAsync(process.StandardInput.BaseStream, ct);
                }
                catch (IOException)
                {
                    // The tool stopped listening – it's already failed, and says how.
                }
                finally
                {
                    // Closing the input tells the tool that's all of it.
                    try { process.StandardInput.Close(); } catch (IOException) { }
                }
            }
            await output;
            // Output is awaited first, so the tool's whole stdout has been copied before its exit
            // is checked.
            await process.WaitForExitAsync(ct);

            string said = (await errors).Trim();
            if (process.ExitCode != 0)
            {
                // Only the first 500 characters of stderr go into the message, keeping it short
                // enough to show.
                throw new DomainException(Path.GetFileNameWithoutExtension(file) + " failed: "
                    + (said.Length > 500 ? said[..500] : said), "backup_failed");
            }
        }
    }
}
