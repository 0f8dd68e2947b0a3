using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class CashierShifts : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these tables discards their rows for good, and re-running Up recreates them
            // empty.
            migrationBuilder.DropTable(
                name: "DrawerMovements");

            migrationBuilder.DropTable(
                name: "ExpenseCategories");

            migrationBuilder.DropTable(
                name: "CashierShifts");

            // This index must be dropped before Payments.ShiftId below, because SQL Server refuses
            // to drop a column that an index still uses.
            migrationBuilder.DropIndex(
                name: "IX_Payments_ShiftId",
                table: "Payments");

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
