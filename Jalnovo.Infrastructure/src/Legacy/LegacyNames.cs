using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;

namespace Jalnovo.Infrastructure.Legacy;

/// <summary>
/// Keeps settings written under the project's old name (Nexagen) working. Reading only: data already
/// on disk is never rewritten. One-time warnings are collected for later reporting.
/// </summary>
public static class LegacyNames
{
    public const string OldSection = "Nexagen";

    public const string OldConnectionString = "ConnectionStrings:Nexagen";
    public const string NewConnectionString = "ConnectionStrings:Jalnovo";

    private static readonly ConcurrentDictionary<string, bool> Warned = new();
    private static readonly ConcurrentQueue<string> Pending = new();

    public static IReadOnlyList<string> TakeWarnings()
    {
        var items = new List<string>();
        // Draining the queue means each warning is handed out once, to whichever caller takes it
        // first.
        while (Pending.TryDequeue(out var warning))
            items.Add(warning);
        return items;
    }

    /// <summary>
    /// An environment read that falls back to the old variable name when the new one is absent, with a
    /// one-time warning. Used by host code that runs before configuration is built.
    /// </summary>
    public static string? Environment(string name, string oldName, Func<string, string?>? read = null)
    {
        read ??= System.Environment.GetEnvironmentVariable;
        var value = read(name);
        if (!string.IsNullOrEmpty(value)) return value;
        var legacy = read(oldName);
        if (!string.IsNullOrEmpty(legacy)) Warn(oldName, name);
        // If neither variable is set, the new variable's own result (null or empty) is returned.
        return string.IsNullOrEmpty(legacy) ? value : legacy;
    }

    /// <summary>
    /// Makes old-named configuration visible under the new names: an old connection string answers
    /// <c>ConnectionStrings:Jalnovo</c>, and <c>Nexagen:*</c> sections answer under <c>Jalnovo:*</c>.
    /// A memory source is inserted just before the final environment-variables source, so the
    /// command line and a new-named environment variable still win. Data already on disk is untouched.
    /// </summary>
    public static void ApplyToConfiguration(IConfigurationManager config)
    {
        var transplanted = new Dictionary<string, string?>();
        foreach (var (key, value) in config.AsEnumerable())
        {
            if (value is null) continue;
            string? to = null;
            if (key.Equals(OldConnectionString, StringComparison.OrdinalIgnoreCase))
                to = NewConnectionString;
            else if (key.StartsWith(OldSection + ":", StringComparison.OrdinalIgnoreCase))
                to = "Jalnovo" + key[OldSection.Length..];

            // Empty old values are skipped, so they never mask a new-named setting. If two old
            // keys map to the same new key, the later one enumerated wins.
            if (to is not null && !string.IsNullOrEmpty(value)) { transplanted[to] = value; Warn(key, to); }
        }
        // With nothing to move, no source is added and the configuration stays as it was.
        if (transplanted.Count == 0) return;

        var memory = new Microsoft.Extensions.Configuration.Memory.MemoryConfigurationSource
        { InitialData = transplanted };
        // The source is found by type name. Inserting at the last environment-variables source's
        // index puts the memory source just before it, so that source and any later one override
        // the transplanted values.
        var at = config.Sources.ToList().FindLastIndex(s => s.GetType().Name == "EnvironmentVariablesConfigurationSource");
        if (at < 0)
            config.Sources.Add(memory);
        else
            config.Sources.Insert(at, memory);
    }

    /// <summary>
    /// A relative data directory that is missing but exists under the older sibling project root
    /// (Nexagen.Api) is copied once, so stored data survives the rename instead of silently starting
    /// a fresh empty store. Rooted paths are an explicit choice and are never second-guessed.
    /// </summary>
    public static void CopyOldDataDirectory(string dataDirectory, string contentRoot)
    {
        // Rooted paths return here, so only relative data directories are ever looked up under the
        // old project root.
        if (Path.IsPathRooted(dataDirectory)) return;
        var target = Path.GetFullPath(dataDirectory, contentRoot);
        // An existing target is never copied into, so the copy runs at most once, on the first
        // start after the rename.
        if (Directory.Exists(target)) return;

        // The trailing separator is trimmed so GetDirectoryName yields the parent folder:
        // "/srv/Jalnovo.Api/" gives "/srv", not "/srv/Jalnovo.Api".
        var parent = Path.GetDirectoryName(Path.GetFullPath(contentRoot).TrimEnd(Path.DirectorySeparatorChar));
        if (parent is null) return;

        // For example, data directory "data" with parent "/srv" resolves to
        // "/srv/Nexagen.Api/data".
        var legacy = Path.GetFullPath(dataDirectory, Path.Combine(parent, "Nexagen.Api"));
        if (!Directory.Exists(legacy)) return;

        foreach (var source in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(legacy, source));
            // Subfolders are created before each file is copied, so nested layouts are rebuilt as
            // they were.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination);
        }
        Pending.Enqueue($"Copied the data folder from {legacy} to {target} (the project was renamed to Jalnovo). The old folder can be deleted.");
    }

    private static void Warn(string oldName, string newName)
    {
        // Keyed by old name, so each old name queues at most one warning for the life of the
        // process.
        if (Warned.TryAdd(oldName, true))
            Pending.Enqueue($"{oldName} is an old setting name from before the rename to Jalnovo POS. Use {newName} instead.");
    }
}
