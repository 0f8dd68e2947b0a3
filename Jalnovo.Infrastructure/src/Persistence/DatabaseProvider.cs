namespace Jalnovo.Infrastructure.Persistence;

public enum DatabaseProvider
{
    /// <summary>
    /// Postgres, dumped with the PostgreSQL client tools.
    /// </summary>
    Postgres,
    SqlServer,
}

/// <summary>The "Database" section. An unset Provider means PostgreSQL.</summary>
public sealed class DatabaseOptions
{
    public DatabaseProvider? Provider { get; set; }
}
