#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class CashBook : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops MoneyDocuments first so any foreign keys it holds into the journal tables go
            // with it before the columns below are removed.
            migrationBuilder.DropTable(
                name: "MoneyDocuments");

            // The index on JournalEntries.BusinessDate must be dropped before that column is.
            migrationBuilder.DropIndex(
                name: "IX_JournalEntries_BusinessDate",
                table: "JournalEntries");

            migrationBuilder.DropColumn(
                name: "BusinessDate",
                table: "WorkPeriods");

            migrationBuilder.DropColumn(
                name: "IsPrivate",
                table: "StoredFiles");

            migrationBuilder.DropColumn(
                name: "ExpenseCategoryId",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "BusinessDate",
                table: "JournalEntries");

            migrationBuilder.DropColumn(
                name: "IsLate",
                table: "JournalEntries");

            // Both reversal links are dropped together, so no entry is left pointing one way only.
            migrationBuilder.DropColumn(
                name: "ReversedByEntryId",
                table: "JournalEntries");

            migrationBuilder.DropColumn(
                name: "ReversesEntryId",
                table: "JournalEntries");
        }
    }
}
