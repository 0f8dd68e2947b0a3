/*
 * Extends a SQL Server schema to record cash drawer sessions: a table of cashier shifts with
 * opening float, count and reconciliation amounts, a table of drawer movements tied to a shift and
 * work period, and a table of expense categories. Existing work period, ticket, payment and
 * journal rows gain nullable columns linking them to a shift or marking when sessions ended. Down
 * reverses Up by dropping the new tables, then the Payments index, then the added columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class CashierShifts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All four added columns are nullable, so rows already in these tables simply take
            // NULL and the migration needs no default value to run against populated tables.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "SessionsEndedAt",
                table: "WorkPeriods",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SettledShiftId",
                table: "Tickets",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ShiftId",
                table: "Payments",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ShiftId",
                table: "JournalEntries",
                type: "uniqueidentifier",
                nullable: true);

            // Money columns use decimal(18,4), leaving 14 digits before the point and 4 after, so
            // the largest amount that fits is 99,999,999,999,999.9999. Status is free text of up
            // to 40 characters, and its stored value is what the filtered indexes below test.
            migrationBuilder.CreateTable(
                name: "CashierShifts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CashierUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WorkPeriodId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OpeningFloat = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    FloatCountsJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OpenedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    Status = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    CountJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Counted = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    CountedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    Expected = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Difference = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Note = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    ClosedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    SignedOffByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashierShifts", x => x.Id);
                });

            // Each movement carries its own ShiftId, WorkPeriodId and TerminalId. Kind, Amount and
            // ByUserId are required, while category and approver are optional, and CategoryName is
            // stored as text next to CategoryId.
            migrationBuilder.CreateTable(
                name: "DrawerMovements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ShiftId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WorkPeriodId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    CategoryId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CategoryName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Note = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DrawerMovements", x => x.Id);
                });

            // SortOrder and Active are not nullable, so every inserted category needs explicit
            // values. RowVersion here, as in CashierShifts, is a plain bigint, which SQL Server
            // does not change on update by itself.
            migrationBuilder.CreateTable(
                name: "ExpenseCategories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseCategories", x => x.Id);
                });

            // Uniqueness applies only to rows whose Status is the text 'Open', so a cashier can
            // hold at most one open shift while any number of shifts in other statuses share the
            // same user. A shift is covered only if its Status is stored exactly as 'Open'.
            migrationBuilder.CreateIndex(
                name: "IX_CashierShifts_CashierUserId",
                table: "CashierShifts",
                column: "CashierUserId",
                unique: true,
                filter: "[Status] = 'Open'");

            // Same rule per terminal. Together with the previous index, an open shift claims both
            // its cashier and its terminal, so an insert or update that opens a second shift fails
            // if either one already has an open shift.
            migrationBuilder.CreateIndex(
                name: "IX_CashierShifts_TerminalId",
                table: "CashierShifts",
                column: "TerminalId",
                unique: true,
                filter: "[Status] = 'Open'");

            // Non-unique index, since many payments belong to one shift and rows without a shift
            // keep NULL.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_ShiftId",
                table: "Payments",
                column: "ShiftId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new tables go first, which discards every shift, movement and category row.
            migrationBuilder.DropTable(
                name: "DrawerMovements");

            migrationBuilder.DropTable(
                name: "ExpenseCategories");

            migrationBuilder.DropTable(
                name: "CashierShifts");

            // The index has to be dropped before the column it covers, because SQL Server will not
            // drop a column that an index still references.
            migrationBuilder.DropIndex(
                name: "IX_Payments_ShiftId",
                table: "Payments");

            // Dropping the added columns loses any shift links and end times written since Up ran.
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
