using System.Text.Json;
using Jalnovo.Application.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Jalnovo.Infrastructure.Updates;

/// <summary>
/// The terminal update cache. A publishing script writes its manifest here — next to the
/// installer it points at — and the terminal reads it as an update.
/// </summary>
public sealed class TerminalUpdateFiles(IOptions<JalnovoOptions> options, IHostEnvironment env)
    : ITerminalUpdateFiles
{
    /// <summary>
    /// The folder, resolved against the content root, so it is neither the working
    /// directory nor where the binary happens to live.
    /// </summary>
    private string Folder =>
        Path.GetFullPath(options.Value.Updates.TerminalFolder, env.ContentRootPath);

    /// <inheritdoc />
    public TerminalUpdate? Current()
    {
        // The manifest name is fixed; only the installer it names varies.
        var manifest = Path.Combine(Folder, "terminal.json");
        if (!File.Exists(manifest)) return null;

        try
        {
            var published = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifest),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // A manifest whose installer is missing or not a bare file name is treated as no
            // update, so a terminal is never offered something it cannot download.
            return published is null || PathOf(published.File) is null
                ? null
                : new TerminalUpdate(published.Version, published.Notes, published.PubDate,
                    published.File, published.Signature);
        }
        catch (JsonException)
        {
            // Only malformed JSON is swallowed; I/O errors while reading still propagate to the
            // caller.
            return null;       // a half-written manifest is not an update
        }
    }

    /// <inheritdoc />
    public string? PathOf(string file)
    {
        // A bare file name only — never a path walking out of the cache folder.
        if (string.IsNullOrWhiteSpace(file) || file != Path.GetFileName(file)) return null;
        // Reaching here means the name had no directory parts, so the combined path stays inside
        // the cache folder.
        var path = Path.Combine(Folder, file);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The manifest a publishing script writes.</summary>
    private sealed record Manifest(string Version, string Notes, DateTimeOffset? PubDate, string File, string Signature);
}
