namespace Jalnovo.Infrastructure.Backups;

/// <summary>
/// How one provider's database is put aside and put back.
/// </summary>
public interface IDatabaseDump
{
    /// <summary>
    /// Names which database engine this implementation handles.
    /// </summary>
    string Provider { get; }
    /// <summary>
    /// Default file name for this provider's dump.
    /// </summary>
    string FileName { get; }

    /// <summary>Writes a consistent copy of the store's database to <paramref name="file"/>, and proves it opens.</summary>
    Task Dump(string file, CancellationToken ct);

    /// <summary>Puts <paramref name="file"/> back as the whole database, replacing whatever is there.</summary>
    Task Restore(string file, CancellationToken ct);
}
