using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jalnovo.Infrastructure.Persistence;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    [DbContext(typeof(PostgresJalnovoDbContext))]
    [Migration("20261024184600_CashBook")]
    public partial class CashBook : Migration
    {
    }
}
