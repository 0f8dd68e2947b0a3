using Npgsql;

namespace Jalnovo.Infrastructure.Backups;

/// <summary>
/// PostgreSQL's own tools: pg_dump writes a custom-format archive, pg_restore reads it back as SQL, and psql
/// (from pg_restore's folder) runs that in one transaction after emptying the public schema, so a restore
/// either puts the whole backup in place or changes nothing.
/// </summary>
public sealed class PostgresDump(string connectionString, BackupOptions options) : IDatabaseDump
{
    public string Provider => "Postgres";
    public string FileName => "jalnovo.dump";

    private string Psql => Path.Combine(Path.GetDirectoryName(options.PgRestore) ?? "", "psql" + Path.GetExtension(options.PgRestore));

    public async Task Dump(string file, CancellationToken ct)
    {
        await using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
        {
            await Tool.Run(options.PgDump, [.. Server(), "--format=custom", "--no-owner", "--no-privileges"], Password(), null, output, ct);
        }
        // Reading the archive's table of contents back proves it opens.
        await Tool.Run(options.PgRestore, ["--list", file], null, null, Stream.Null, ct);
    }

    public async Task Restore(string file, CancellationToken ct)
    {
        var script = file + ".sql";
        try
        {
            await using (var output = new FileStream(script, FileMode.Create, FileAccess.Write))
            {
                output.Write("DROP SCHEMA IF EXISTS public CASCADE;\nCREATE SCHEMA public;\n"u8);
                await Tool.Run(options.PgRestore, ["--no-owner", "--no-privileges", "--file=-", file], null, null, output, ct);
            }
            await using var input = File.OpenRead(script);
            await Tool.Run(Psql, [.. Server(), "--no-psqlrc", "--quiet", "--single-transaction", "--set=ON_ERROR_STOP=1"],
                Password(), input, Stream.Null, ct);
        }
        finally
        {
            File.Delete(script);
        }
    }

    private List<string> Server()
    {
        var c = new NpgsqlConnectionStringBuilder(connectionString);
        List<string> args = ["--host=" + (c.Host ?? "localhost"), "--port=" + c.Port, "--dbname=" + c.Database];
        if (c.Username is { } user) args.Add("--username=" + user);
        return args;
    }

    /// <summary>The password goes through the environment, never the command line.</summary>
    private Dictionary<string, string>? Password() =>
        new NpgsqlConnectionStringBuilder(connectionString).Password is { Length: > 0 } p ? new() { ["PGPASSWORD"] = p } : null;
}
