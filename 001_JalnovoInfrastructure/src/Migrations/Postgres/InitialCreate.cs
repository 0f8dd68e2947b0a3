#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Printers keeps a foreign key to Terminals, so it is removed first; otherwise
            // dropping Terminals before Printers would fail on that constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_Printers_Terminals_OwningTerminalId",
                table: "Printers");

            migrationBuilder.DropTable(
                name: "ApprovalGrants");

            migrationBuilder.DropTable(
                name: "AuditEntries");

            migrationBuilder.DropTable(
                name: "BusinessSettings");

            migrationBuilder.DropTable(
                name: "IdempotencyRecords");

            migrationBuilder.DropTable(
                name: "JournalLines");

            migrationBuilder.DropTable(
                name: "Licences");

            migrationBuilder.DropTable(
                name: "PinFailures");

            migrationBuilder.DropTable(
                name: "PrintJobs");

            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "StoredFiles");

            migrationBuilder.DropTable(
                name: "TerminalPairings");

            migrationBuilder.DropTable(
                name: "Users");

            // The tables dropped above are removed before JournalEntries, LedgerAccounts, Roles
            // and Terminals, so keep any table that references one of these ahead of it in this
            // list.
            migrationBuilder.DropTable(
                name: "JournalEntries");

            migrationBuilder.DropTable(
                name: "LedgerAccounts");

            migrationBuilder.DropTable(
                name: "Roles");

            migrationBuilder.DropTable(
                name: "Terminals");

            // Printers goes last, once its link to Terminals is gone and Terminals itself has been
            // dropped.
            migrationBuilder.DropTable(
                name: "Printers");
        }
    }
}
