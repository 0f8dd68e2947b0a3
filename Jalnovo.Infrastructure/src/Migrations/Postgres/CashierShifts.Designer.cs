#pragma warning disable CA1861
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jalnovo.Infrastructure.Persistence;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    [DbContext(typeof(PostgresJalnovoDbContext))]
    [Migration("20261022185603_CashierShifts")]
    public partial class CashierShifts : Migration
    {
        public CashierShifts()
        {
        }
    }
}
