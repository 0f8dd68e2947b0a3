using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jalnovo.Infrastructure.Persistence;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerJalnovoDbContext))]
    [Migration("20261020201928_TablesAndTickets")]
    public partial class TablesAndTickets : Migration
    {
    }
}
