/*
 * Extends a PostgreSQL schema through Entity Framework Core for ticket discounts, line voids,
 * gifts and approval requests. Up adds columns to Tickets, PriceChangeLogs and OrderLines, creates
 * four new tables, then adds two indexes and one foreign key. Down reverses those steps in roughly
 * the opposite order. Any data held only in the added columns or new tables is lost by Down, and
 * running Up again refills existing rows with defaults, not the old values.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class VoidsAndApprovals : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing tickets get NULL here. PostgreSQL rejects any value longer
            // than 40 characters in a character varying(40) column.
            migrationBuilder.AddColumn<string>(
                name: "DiscountKind",
                table: "Tickets",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            // Also nullable with no default, so rows that predate this migration carry no reason
            // until one is written.
            migrationBuilder.AddColumn<string>(
                name: "DiscountReason",
                table: "Tickets",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // Non-null columns added to a table that already has rows need a default, so every
            // existing ticket starts at 0. numeric(18,4) allows 14 digits before the point and 4
            // after; a write of 12.34567 is stored as 12.3457, and a value with 15 integer digits
            // fails.
            migrationBuilder.AddColumn<decimal>(
                name: "DiscountValue",
                table: "Tickets",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Existing price change rows are filled with the text Menu, because the column is
            // non-null and the table may already hold data.
            migrationBuilder.AddColumn<string>(
                name: "Kind",
                table: "PriceChangeLogs",
                type: "character varying(40)",
                maxLength: 40,
                nullable: false,
                defaultValue: "Menu");

            // Nullable uuid with no foreign key declared here, so the database does not check that
            // it matches an order line.
            migrationBuilder.AddColumn<Guid>(
                name: "OrderLineId",
                table: "PriceChangeLogs",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Reason",
                table: "PriceChangeLogs",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // Only this column of the four added to PriceChangeLogs gets an index further down;
            // OrderLineId has none.
            migrationBuilder.AddColumn<Guid>(
                name: "TicketId",
                table: "PriceChangeLogs",
                type: "uuid",
                nullable: true);

            // Defaults to 0 on existing lines, with the same 4-digit scale as the ticket-level
            // DiscountValue.
            migrationBuilder.AddColumn<decimal>(
                name: "Discount",
                table: "OrderLines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable so lines with no printer can remain; an index and a foreign key to Printers
            // are added for it at the end of Up.
            migrationBuilder.AddColumn<Guid>(
                name: "DispensePrinterId",
                table: "OrderLines",
                type: "uuid",
                nullable: true);

            // Existing order lines become false here, since a non-null boolean needs a value for
            // rows already present.
            migrationBuilder.AddColumn<bool>(
                name: "IsGift",
                table: "OrderLines",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable with no default, so existing lines have NULL rather than a copy of any
            // current price.
            migrationBuilder.AddColumn<decimal>(
                name: "OriginalUnitPrice",
                table: "OrderLines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // Up to 200 characters; NULL on every line that existed before this migration.
            migrationBuilder.AddColumn<string>(
                name: "VoidReason",
                table: "OrderLines",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // Status, Kind, Summary and PayloadJson are required, while DecidedByUserId, DecidedAt
            // and DecisionNote are nullable, so a row can be inserted before any decision is
            // recorded. PayloadJson is unbounded text, unlike the 200-character Summary and
            // Reason. RowVersion is a plain non-null bigint with no default, so each insert must
            // supply it.
            migrationBuilder.CreateTable(
                name: "ApprovalRequests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderLineId = table.Column<Guid>(type: "uuid", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    Reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    PayloadJson = table.Column<string>(type: "text", nullable: false),
                    Summary = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    RequestedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    PreferredApproverId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    DecidedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    DecidedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DecisionNote = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    WorkPeriodId = table.Column<Guid>(type: "uuid", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Only a primary key is declared; TicketId, TerminalId, WorkPeriodId and the
                    // user columns are plain uuids with no foreign key or index.
                    table.PrimaryKey("PK_ApprovalRequests", x => x.Id);
                });

            // Kind and OldKind are nullable while Value, OldValue and Amount are required
            // numerics, so a row can describe a change from or to no discount kind.
            // ApprovedByUserId is required but ApprovalRequestId is nullable, so a row always
            // names an approver yet need not point to a request.
            migrationBuilder.CreateTable(
                name: "DiscountLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    Value = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OldKind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    OldValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    RequestedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ApprovalRequestId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // As with the other new tables, lookups by TicketId get no index from this
                    // migration.
                    table.PrimaryKey("PK_DiscountLogs", x => x.Id);
                });

            // OrderLineId, ItemName, Quantity, UnitPrice, Amount and Reason are required, while
            // MenuItemId may be NULL. The row stores item name and prices in its own columns, so
            // reading it needs no join to menu data.
            migrationBuilder.CreateTable(
                name: "GiftLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    MenuItemId = table.Column<Guid>(type: "uuid", nullable: true),
                    ItemName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    RequestedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ApprovalRequestId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GiftLogs", x => x.Id);
                });

            // Same column layout as GiftLogs plus the required WasPoured flag; Reason is non-null
            // here, unlike the nullable VoidReason added to OrderLines.
            migrationBuilder.CreateTable(
                name: "VoidLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    MenuItemId = table.Column<Guid>(type: "uuid", nullable: true),
                    ItemName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    WasPoured = table.Column<bool>(type: "boolean", nullable: false),
                    RequestedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ApprovalRequestId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VoidLogs", x => x.Id);
                });

            // PostgreSQL does not index foreign key columns on its own, so this index backs
            // lookups by printer and the checks run when a Printers row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_OrderLines_DispensePrinterId",
                table: "OrderLines",
                column: "DispensePrinterId");

            // Index on the newly added nullable TicketId; rows with NULL are still stored in a
            // PostgreSQL B-tree index.
            migrationBuilder.CreateIndex(
                name: "IX_PriceChangeLogs_TicketId",
                table: "PriceChangeLogs",
                column: "TicketId");

            // No onDelete is passed, so the EF Core default NoAction applies and deleting a
            // printer still referenced by an order line fails. It requires an existing Printers
            // table whose Id column is unique.
            migrationBuilder.AddForeignKey(
                name: "FK_OrderLines_Printers_DispensePrinterId",
                table: "OrderLines",
                column: "DispensePrinterId",
                principalTable: "Printers",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removed first so the later DropIndex and DropColumn on DispensePrinterId operate on
            // a column no constraint depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_OrderLines_Printers_DispensePrinterId",
                table: "OrderLines");

            // Dropping the four tables discards every approval request and every discount, gift
            // and void log row.
            migrationBuilder.DropTable(
                name: "ApprovalRequests");

            migrationBuilder.DropTable(
                name: "DiscountLogs");

            migrationBuilder.DropTable(
                name: "GiftLogs");

            migrationBuilder.DropTable(
                name: "VoidLogs");

            // Indexes go before their columns are dropped, so each step undoes one Up step on its
            // own.
            migrationBuilder.DropIndex(
                name: "IX_PriceChangeLogs_TicketId",
                table: "PriceChangeLogs");

            migrationBuilder.DropIndex(
                name: "IX_OrderLines_DispensePrinterId",
                table: "OrderLines");

            // Dropping the three ticket discount columns loses the stored values; a later Up
            // brings DiscountValue back as 0 and the other two as NULL.
            migrationBuilder.DropColumn(
                name: "DiscountKind",
                table: "Tickets");

            migrationBuilder.DropColumn(
                name: "DiscountReason",
                table: "Tickets");

            migrationBuilder.DropColumn(
                name: "DiscountValue",
                table: "Tickets");

            // After removal, a reapplied Up refills Kind with Menu for every row, whatever value
            // it held before.
            migrationBuilder.DropColumn(
                name: "Kind",
                table: "PriceChangeLogs");

            migrationBuilder.DropColumn(
                name: "OrderLineId",
                table: "PriceChangeLogs");

            migrationBuilder.DropColumn(
                name: "Reason",
                table: "PriceChangeLogs");

            migrationBuilder.DropColumn(
                name: "TicketId",
                table: "PriceChangeLogs");

            // Line-level discount, printer, gift flag, original price and void reason are removed
            // last, after the index and foreign key on DispensePrinterId are already gone.
            migrationBuilder.DropColumn(
                name: "Discount",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "DispensePrinterId",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "IsGift",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "OriginalUnitPrice",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "VoidReason",
                table: "OrderLines");
        }
    }
}
