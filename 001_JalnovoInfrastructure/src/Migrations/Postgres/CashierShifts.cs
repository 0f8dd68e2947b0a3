#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Jalnovo.Infrastructure.Persistence.PostgresJalnovoDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261022185603_CashierShifts")]
    public partial class CashierShifts : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // DrawerMovements goes first because it may reference CashierShifts; dropping
            // CashierShifts while a dependent table remains would fail on the foreign key.
            migrationBuilder.DropTable(
                name: "DrawerMovements");

            migrationBuilder.DropTable(
                name: "ExpenseCategories");

            migrationBuilder.DropTable(
                name: "CashierShifts");

            // The index on Payments.ShiftId must be dropped before the ShiftId column it covers is
            // dropped below; PostgreSQL would otherwise remove it implicitly with the column.
            migrationBuilder.DropIndex(
                name: "IX_Payments_ShiftId",
                table: "Payments");

            // Dropping these columns discards their stored values, so undoing this step loses
            // shift data irrecoverably.
            migrationBuilder.DropColumn(
                name: "SessionsEndedAt",
                table: "WorkPeriods");

            migrationBuilder.DropColumn(
                name: "SettledShiftId",
                table: "Tickets");

            migrationBuilder.DropColumn(
                name: "ShiftId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "ShiftId",
                table: "JournalEntries");
        }
    }
}
