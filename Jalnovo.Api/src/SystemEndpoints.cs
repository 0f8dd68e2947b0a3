using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Reflection;
using Jalnovo.Application.Backups;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Jalnovo.Application.Support;
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Devices;
using Jalnovo.Infrastructure;
using Jalnovo.Infrastructure.Persistence;

namespace Jalnovo.Api.Endpoints;

/// <summary>Health and operational diagnostics.</summary>
public static class SystemEndpoints
{
    /// <summary>The version, read from the built assembly.</summary>
    public static readonly string Version =
        typeof(SystemEndpoints).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "0.0.0";

    /// <summary>Free space below which the server reports itself degraded.</summary>
    public const long LowDisk = 1024L * 1024 * 1024;   // 1 GB

    public static void MapSystemEndpoints(this WebApplication app)
    {
        // The desktop's unmistakeable health light - public like the machine's own /health below:
        // it carries nothing private, and the light shouldn't fail a login that already exists.
        app.MapGet("/api/health", Get).WithTags("System").RequireCors("TerminalApp");

        // Same handler without the terminal CORS policy, for probes on the machine itself.
        app.MapGet("/health", Get).WithTags("System");

        // Cancellation flows into the check, so a dropped admin request stops it.
        app.MapGet("/api/admin/system/check", (ConsistencyCheck check, CancellationToken ct) => check.RunAsAdmin(ct))
           .RequireAuthorization().WithTags("System");

        app.MapGet("/api/admin/system/diagnostics", async (
                Diagnostics diagnostics, JalnovoDbContext db,
                IBackupEngine backups, LicenceService licences, IOptions<JalnovoOptions> options,
                Microsoft.Extensions.Configuration.IConfiguration config,
                IHostEnvironment env, TimeProvider clock, CancellationToken ct) =>
            {
                var summary = await diagnostics.Collect(ct);
                var health = await Get(db, backups, licences, options, env, clock, ct);
                var logs = config["Jalnovo:LogDirectory"];
                // A relative log directory is resolved against the content root, not the process
                // working directory. With no setting, logs are left out of the archive.
                var logDir = string.IsNullOrEmpty(logs) ? null : Path.GetFullPath(logs, env.ContentRootPath);
                // Health is gathered through the same Get as /health, so the archive carries
                // exactly what the light would report at that moment. A missing provider setting
                // is passed as an empty string.
                var bytes = DiagnosticsZip.Build(health, summary, logDir, clock.GetLocalNow(), config["Database:Provider"] ?? "");
                return Results.File(bytes, "application/zip", $"jalnovo-diagnostics-{clock.GetLocalNow():yyyyMMdd-HHmm}.zip");
            })
           .RequireAuthorization().WithTags("System");
    }

    /// <summary>The drive's free space, or null where it can't be quickly known.</summary>
    /// <param name="folder">The folder to measure from - the datastore or the backup media.</param>
    private static long? DiskFree(string folder)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(folder));
            // On Linux the longest matching mount root wins, so a folder on /media/dump measures
            // that volume rather than "/". With no ready mount matching, the result is null.
            if (OperatingSystem.IsLinux())
            {
                // Mounts are separate per-volume in Linux. A folder can be on /media/dump/..., but
                // Path.GetPathRoot() returns "/". Find the volume the folder is on by comparing
                // all mounted volumes against the folder path:
                var volume = DriveInfo.GetDrives()
                    .Where(d => d.IsReady && Path.GetFullPath(folder).StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                    .MaxBy(d => d.RootDirectory.FullName.Length);
                return volume?.AvailableFreeSpace;
            }
            return root is null ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Any of these failures means unknown space, which the health check treats as
            // acceptable.
            return null;
        }
    }

    private async static Task<Health> Get(JalnovoDbContext db, IBackupEngine backups, LicenceService licences,
                                          IOptions<JalnovoOptions> options, IHostEnvironment env, TimeProvider clock,
                                          CancellationToken ct)
    {
        // These defaults are what a failed database read reports: no printers and no licence
        // status.
        IReadOnlyList<PrinterHealth> printers = [];
        string database = "ok";
        string? licence = null;

        try
        {
            // The licence status is read after the printers, so a database failure on the printer
            // query leaves licence null as well.
            printers = await db.Printers.AsNoTracking().OrderBy(p => p.Name)
                .Select(p => new PrinterHealth(p.Id, p.Name, p.Status.ToString(), p.LastError))
                .ToListAsync(ct);
            licence = (await licences.Status(ct)).Status;
        }
        // A failed read is reported, not rethrown - a half-reachable /health is the tell-tale
        // (the endpoint that says everything else up while the database is gone).
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            database = "unreachable";
        }

        BackupHealth backup = backups.Health(clock.GetUtcNow());
        long? diskFree = DiskFree(Path.GetFullPath(options.Value.DataDirectory, env.ContentRootPath));
        // Healthy only when the database answered, the backup needs no attention, and free space
        // is unknown or at least LowDisk. An unmeasurable drive never degrades the status on its
        // own, so null counts as fine.
        bool healthy = database == "ok" && !backup.NeedsAttention && diskFree is null or >= LowDisk;
        return new Health(healthy ? "ok" : "degraded", Version,
            Environment.MachineName, database, diskFree,
            backup.LastSuccessAt, backup.State, backup.Message, licence,
            // One number for the whole system - raised here, never per device.
            MinimumTerminalVersion: "0.1.0", printers);
    }

    public sealed record Health(string Status, string Version, string Server, string Database,
                         long? DiskFreeBytes, DateTimeOffset? LastBackupAt, string Backup, string? BackupMessage,
                         string? Licence, string MinimumTerminalVersion,
                         IReadOnlyList<PrinterHealth> Printers);

    public sealed record PrinterHealth(Guid Id, string Name, string Status, string? LastError);
}
