/*
 * Evolves the SQL Server schema for cash-book records through Entity Framework Core. Up adds date,
 * flag and link columns to existing journal, work-period and file tables, creates a MoneyDocuments
 * table, and indexes journal entries by business date. Down undoes those changes in an order the
 * database accepts, and any data in the dropped columns or table is lost. The index is created
 * only after the column it covers exists, and Down removes it before dropping that column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class CashBook : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Added as nullable, so existing work periods get NULL and need no default value.
            migrationBuilder.AddColumn<DateOnly>(
                name: "BusinessDate",
                table: "WorkPeriods",
                type: "date",
                nullable: true);

            // A non-null column on a table that may already hold rows needs a default, so every
            // existing stored file gets false.
            migrationBuilder.AddColumn<bool>(
                name: "IsPrivate",
                table: "StoredFiles",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing journal lines stay valid with NULL; no foreign key is
            // declared, so the database does not check the value.
            migrationBuilder.AddColumn<Guid>(
                name: "ExpenseCategoryId",
                table: "JournalLines",
                type: "uniqueidentifier",
                nullable: true);

            // The date type stores a calendar day with no time or offset, matching DateOnly.
            migrationBuilder.AddColumn<DateOnly>(
                name: "BusinessDate",
                table: "JournalEntries",
                type: "date",
                nullable: true);

            // Existing journal entries get false through the default, since the column cannot be
            // NULL.
            migrationBuilder.AddColumn<bool>(
                name: "IsLate",
                table: "JournalEntries",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Together with the next column, this holds a plain identifier for a linked entry;
            // neither is constrained by a foreign key.
            migrationBuilder.AddColumn<Guid>(
                name: "ReversedByEntryId",
                table: "JournalEntries",
                type: "uniqueidentifier",
                nullable: true);

            // Nullable, so entries that are not reversals leave it NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "ReversesEntryId",
                table: "JournalEntries",
                type: "uniqueidentifier",
                nullable: true);

            // The table starts empty, so its non-null columns, such as DeliveryIds and
            // OpeningLines, need no defaults. Amount and Fee use decimal(18,4): eighteen digits in
            // all, four after the point, so magnitudes stay below 10^14. RowVersion is an ordinary
            // bigint with no default or computed value, so the database does not change it by
            // itself.
            migrationBuilder.CreateTable(
                name: "MoneyDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    BusinessDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Fee = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    From = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    To = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    CategoryId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    SupplierId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Payee = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: true),
                    Reference = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: true),
                    Note = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    AttachmentFileId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PostedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RejectNote = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    JournalEntryId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ReversalStatus = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    ReversalReason = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    ReversalRequestedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ReversalApprovedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ReversedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    ReversalEntryId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DeliveryIds = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    OpeningLines = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint declared, so none of the identifier
                    // columns are checked against other tables.
                    table.PrimaryKey("PK_MoneyDocuments", x => x.Id);
                });

            // Runs after the BusinessDate column is added to JournalEntries, because an index
            // cannot cover a column that does not exist yet.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntries_BusinessDate",
                table: "JournalEntries",
                column: "BusinessDate");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes every money document row along with it.
            migrationBuilder.DropTable(
                name: "MoneyDocuments");

            // SQL Server refuses to drop a column that an index still uses, so this index must go
            // before the BusinessDate column of JournalEntries.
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

            // Succeeds only because its index was dropped above.
            migrationBuilder.DropColumn(
                name: "BusinessDate",
                table: "JournalEntries");

            migrationBuilder.DropColumn(
                name: "IsLate",
                table: "JournalEntries");

            migrationBuilder.DropColumn(
                name: "ReversedByEntryId",
                table: "JournalEntries");

            migrationBuilder.DropColumn(
                name: "ReversesEntryId",
                table: "JournalEntries");
        }
    }
}
