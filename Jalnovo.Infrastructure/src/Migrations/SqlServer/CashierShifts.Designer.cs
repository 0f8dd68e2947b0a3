#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jalnovo.Infrastructure.Persistence;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerJalnovoDbContext))]
    [Migration("20261022185607_CashierShifts")]
    public partial class CashierShifts : Migration
    {
    }
}
