namespace Jalnovo.Infrastructure.Persistence;

public enum DatabaseProvider
{
    /// <summary>
    /// Postgres, dumped with the PostgreSQL client tools.
    /// </summary>
    Postgres,
    SqlServer,
}
