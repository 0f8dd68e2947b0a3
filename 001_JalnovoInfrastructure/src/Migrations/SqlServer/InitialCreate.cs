using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Printers and Terminals refer to each other, so neither table can be dropped while
            // this key exists; removing it first breaks the cycle.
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

            // Users, JournalEntries, LedgerAccounts, Roles and Terminals go after the tables
            // dropped above, which appear to reference them, so SQL Server does not reject a drop
            // still pointed at by a foreign key.
            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "JournalEntries");

            migrationBuilder.DropTable(
                name: "LedgerAccounts");

            migrationBuilder.DropTable(
                name: "Roles");

            migrationBuilder.DropTable(
                name: "Terminals");

            // Printers is dropped last, once nothing references it.
            migrationBuilder.DropTable(
                name: "Printers");
        }
    }
}
