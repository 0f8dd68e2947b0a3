/*
 * Migrates a PostgreSQL schema to record cashier shifts. Up adds nullable shift and timestamp
 * columns to four existing tables, creates the CashierShifts, DrawerMovements and
 * ExpenseCategories tables, and adds indexes; Down undoes each step. Because every added column is
 * nullable, existing rows stay valid with NULL and need no backfill. The migration declares no
 * foreign keys, so the shift, user, terminal and category ids are plain uuid columns. Down drops
 * the new tables first, then the Payments index, then the added columns.
 */
#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class CashierShifts : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Existing WorkPeriods rows receive NULL here, since the column has no default.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "SessionsEndedAt",
                table: "WorkPeriods",
                type: "timestamp with time zone",
                nullable: true);

            // No index is created for Tickets.SettledShiftId, so lookups by shift on Tickets scan
            // the table.
            migrationBuilder.AddColumn<Guid>(
                name: "SettledShiftId",
                table: "Tickets",
                type: "uuid",
                nullable: true);

            // This column is the only added shift link that gets an index, created at the end of
            // Up.
            migrationBuilder.AddColumn<Guid>(
                name: "ShiftId",
                table: "Payments",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ShiftId",
                table: "JournalEntries",
                type: "uuid",
                nullable: true);

            // Money columns use numeric(18,4), which holds 14 integer digits and 4 decimals; for
            // example, 12345.6789 is stored exactly. The count, expected, difference, close and
            // sign-off columns are nullable, so a row can be inserted with only the opening
            // values. Status is free text of up to 40 characters, and the filtered indexes below
            // match it against 'Open' case-sensitively.
            migrationBuilder.CreateTable(
                name: "CashierShifts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CashierUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: false),
                    WorkPeriodId = table.Column<Guid>(type: "uuid", nullable: false),
                    OpeningFloat = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    FloatCountsJson = table.Column<string>(type: "text", nullable: true),
                    OpenedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CountJson = table.Column<string>(type: "text", nullable: true),
                    Counted = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    CountedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Expected = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    Difference = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    Note = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    ClosedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    SignedOffByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint on this table; CashierUserId,
                    // TerminalId and WorkPeriodId are not enforced against any other table.
                    table.PrimaryKey("PK_CashierShifts", x => x.Id);
                });

            // CategoryName is stored beside CategoryId, and neither is constrained against
            // ExpenseCategories, so a movement row does not depend on a category row existing.
            migrationBuilder.CreateTable(
                name: "DrawerMovements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ShiftId = table.Column<Guid>(type: "uuid", nullable: false),
                    WorkPeriodId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    CategoryName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DrawerMovements", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ExpenseCategories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    Active = table.Column<bool>(type: "boolean", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseCategories", x => x.Id);
                });

            // This is a partial unique index: only rows whose Status equals 'Open' take part. A
            // cashier can therefore have any number of shifts with other statuses but at most one
            // open shift. A second insert with 'Open' for the same CashierUserId fails with a
            // unique violation. The column name is double-quoted because PostgreSQL folds unquoted
            // identifiers to lower case.
            migrationBuilder.CreateIndex(
                name: "IX_CashierShifts_CashierUserId",
                table: "CashierShifts",
                column: "CashierUserId",
                unique: true,
                filter: "\"Status\" = 'Open'");

            // This index applies the same one-open-shift rule per terminal, independently of the
            // cashier index. An open shift must therefore be unique on both its user and its
            // terminal.
            migrationBuilder.CreateIndex(
                name: "IX_CashierShifts_TerminalId",
                table: "CashierShifts",
                column: "TerminalId",
                unique: true,
                filter: "\"Status\" = 'Open'");

            // The index is non-unique, since a shift can have many payments and legacy payments
            // share NULL.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_ShiftId",
                table: "Payments",
                column: "ShiftId");
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // No foreign keys link the three new tables, so they can be dropped in any order.
            migrationBuilder.DropTable(
                name: "DrawerMovements");

            migrationBuilder.DropTable(
                name: "ExpenseCategories");

            migrationBuilder.DropTable(
                name: "CashierShifts");

            // PostgreSQL would also remove this index when its column is dropped. Dropping it
            // first keeps Down symmetric with Up.
            migrationBuilder.DropIndex(
                name: "IX_Payments_ShiftId",
                table: "Payments");

            // Rolling back discards any values written to the added columns, so shift links
            // recorded after Up are lost.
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
