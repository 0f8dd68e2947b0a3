namespace Jalnovo.Application.Updates;

/// <summary>A terminal build the server offers: its version, notes, when it was
/// published, the file and its signature.</summary>
public sealed record TerminalUpdate(string Version, string? Notes, DateTimeOffset? PublishedAt, string? File, string? Signature);

/// <summary>Decides what the update endpoint says. The terminal is updated by itself —
/// there's nobody to be logged in here, so this never asks who's asking.</summary>
public sealed class TerminalUpdateFeed
{
    private readonly ITerminalUpdateFiles _files;

    public TerminalUpdateFeed(ITerminalUpdateFiles files) => _files = files;

    /// <summary>
    /// Returns null when no terminal build is published. It also returns null when the published
    /// build is newer than serverVersion, so terminals never run ahead of the server. An equal
    /// version is still offered.
    /// </summary>
    public TerminalUpdate? Offer(string serverVersion)
    {
        var current = _files.Current();
        // Nothing published, or a build newer than this server.
        return current is null || SemVer.Compare(current.Version, serverVersion) > 0 ? null : current;
    }
}
