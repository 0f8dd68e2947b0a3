using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jalnovo.Infrastructure.Persistence;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerJalnovoDbContext))]
    [Migration("20261023120000_Stock")]
    public partial class Stock : Migration
    {

    }
}
