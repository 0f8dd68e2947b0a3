using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jalnovo.Infrastructure.Persistence;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PostgresJalnovoDbContext))]
    [Migration("20261019120000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
