using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Jalnovo.Application.Support;

namespace Jalnovo.Api.Endpoints;

/// <summary>
/// The bundle a clerk can hand to support: a health snapshot, the
/// <see cref="DiagnosticsSummary"/>, a few plain facts about the machine, and the recent
/// application logs. Built in memory.
/// </summary>
public static class DiagnosticsZip
{
    public const int LogDays = 7;

    /// <summary>
    /// Web defaults give camelCase names, which match the hand-written keys in system.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Log files are opened with shared read, write and delete access, since the logger
    /// keeps today's file open for writing.
    /// </summary>
    public static byte[] Build(SystemEndpoints.Health health, DiagnosticsSummary summary, string? logFolder, DateTimeOffset now, string provider)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream alive after the archive is disposed. Disposing the
        // archive is what writes the zip directory.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, "health.json", JsonSerializer.Serialize(health, Json));
            Add(zip, "summary.json", JsonSerializer.Serialize(summary, Json));
            Add(zip, "system.json", JsonSerializer.Serialize(new
            {
                SystemEndpoints.Version,
                os = RuntimeInformation.OSDescription,
                runtime = RuntimeInformation.FrameworkDescription,
                machine = Environment.MachineName,
                databaseProvider = provider,
                generatedAt = now,
            }, Json));

            if (logFolder != null && Directory.Exists(logFolder))
            {
                // If today is day N, log files dated N-7 through N are kept, which is eight files
                // at most.
                var cutoff = DateOnly.FromDateTime(now.Date).AddDays(-LogDays); // Today plus the LogDays before it
                // With yyyyMMdd names, name order is also date order.
                foreach (var path in Directory.EnumerateFiles(logFolder, "jalnovo-*.log").Order())
                {
                    var name = Path.GetFileName(path);
                    // Only names we roll, never whatever else is in the folder, and none older than the cutoff.
                    if (!DateOnly.TryParseExact(name["jalnovo-".Length..^".log".Length], "yyyyMMdd", out var day) || day < cutoff)
                        continue;
                    using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var dst = zip.CreateEntry("logs/" + name, CompressionLevel.Optimal).Open();
                    src.CopyTo(dst);
                }
            }
        }
        // This must run after the archive block closes, or the bytes would be an incomplete zip.
        return ms.ToArray();
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // In create mode only one entry may be open at a time, so the writer is disposed before
        // the next entry is added.
        using var sw = new StreamWriter(zip.CreateEntry(name).Open());
        sw.Write(text);
    }
}
