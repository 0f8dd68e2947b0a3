using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Jalnovo.Infrastructure.Persistence;

// For the dotnet-ef tool (migrations, snapshots, has-pending-model-changes); the server builds its contexts in DI.
// The connection string is the first argument after "--", else a local default.
internal sealed class PostgresDesignFactory : IDesignTimeDbContextFactory<PostgresJalnovoDbContext>
{
    public PostgresJalnovoDbContext CreateDbContext(string[] args) => new(new DbContextOptionsBuilder<PostgresJalnovoDbContext>()
        .UseNpgsql(args.FirstOrDefault() ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=jalnovo").Options);
}

internal sealed class SqlServerDesignFactory : IDesignTimeDbContextFactory<SqlServerJalnovoDbContext>
{
    public SqlServerJalnovoDbContext CreateDbContext(string[] args) => new(new DbContextOptionsBuilder<SqlServerJalnovoDbContext>()
        .UseSqlServer(args.FirstOrDefault() ?? "Server=.\\JALNOVO;Database=Jalnovo;Trusted_Connection=True;TrustServerCertificate=True").Options);
}
