/*
 * Adds cash-book storage to the Postgres schema, written as an Entity Framework Core migration. Up
 * adds date, flag and link columns to four existing tables, creates the MoneyDocuments table, and
 * indexes JournalEntries.BusinessDate. Down drops the new table and index first, then removes each
 * added column, so rolling back discards any data written to them.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class CashBook : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing WorkPeriods rows need no value and stay null after the
            // migration.
            migrationBuilder.AddColumn<DateOnly>(
                name: "BusinessDate",
                table: "WorkPeriods",
                type: "date",
                nullable: true);

            // Non-null with a default of false, so every existing StoredFiles row reads false once
            // the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "IsPrivate",
                table: "StoredFiles",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable uuid; this migration declares no foreign key for it, so the database does
            // not check that it refers to an existing row.
            migrationBuilder.AddColumn<Guid>(
                name: "ExpenseCategoryId",
                table: "JournalLines",
                type: "uuid",
                nullable: true);

            // Nullable like the WorkPeriods column, so journal entries created before this
            // migration keep a null business date.
            migrationBuilder.AddColumn<DateOnly>(
                name: "BusinessDate",
                table: "JournalEntries",
                type: "date",
                nullable: true);

            // Existing journal entries get false, the same default pattern as IsPrivate.
            migrationBuilder.AddColumn<bool>(
                name: "IsLate",
                table: "JournalEntries",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // This column and ReversesEntryId are both nullable uuids with no foreign key here, so
            // the database does not enforce that they match each other.
            migrationBuilder.AddColumn<Guid>(
                name: "ReversedByEntryId",
                table: "JournalEntries",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReversesEntryId",
                table: "JournalEntries",
                type: "uuid",
                nullable: true);

            // Kind, Status, From, To and ReversalStatus are stored as strings of at most 40
            // characters. Amount and Fee use numeric(18,4), which holds up to 14 digits before the
            // point and 4 after, e.g. 12345678901234.5678. DeliveryIds is a Postgres uuid array
            // and OpeningLines is text; both are non-null, so an insert must supply a value even
            // when there is nothing to list.
            migrationBuilder.CreateTable(
                name: "MoneyDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    BusinessDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Fee = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    From = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    To = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    SupplierId = table.Column<Guid>(type: "uuid", nullable: true),
                    Payee = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Reference = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Note = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    AttachmentFileId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    PostedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RejectNote = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    JournalEntryId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReversalStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    ReversalReason = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    ReversalRequestedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReversalApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReversedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ReversalEntryId = table.Column<Guid>(type: "uuid", nullable: true),
                    DeliveryIds = table.Column<List<Guid>>(type: "uuid[]", nullable: false),
                    OpeningLines = table.Column<string>(type: "text", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the table's only constraint, so columns such as
                    // CategoryId or JournalEntryId are not checked against other tables.
                    table.PrimaryKey("PK_MoneyDocuments", x => x.Id);
                });

            // The index is not unique, so many entries may share a business date, and rows with a
            // null date are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntries_BusinessDate",
                table: "JournalEntries",
                column: "BusinessDate");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it.
            migrationBuilder.DropTable(
                name: "MoneyDocuments");

            // The index is removed here, before its BusinessDate column is dropped further down.
            migrationBuilder.DropIndex(
                name: "IX_JournalEntries_BusinessDate",
                table: "JournalEntries");

            // From here on, each dropped column loses its values, and running Up again does not
            // restore them.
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

            migrationBuilder.DropColumn(
                name: "ReversedByEntryId",
                table: "JournalEntries");

            migrationBuilder.DropColumn(
                name: "ReversesEntryId",
                table: "JournalEntries");
        }
    }
}
