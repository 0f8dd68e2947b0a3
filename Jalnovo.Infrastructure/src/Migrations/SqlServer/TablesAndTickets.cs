/*
 * Creates the SQL Server schema for the dining floor and ticketing, and Down removes it again. Up
 * adds two number sequences and six tables (areas, tables, work periods, tickets, payments and
 * order lines), then the indexes that back their foreign keys and two filtered unique indexes.
 * Each table is created only after every table it references, and Down drops them in the reverse
 * order. Many id columns, such as user, terminal, work period, menu item and merged-ticket ids,
 * are plain uniqueidentifier columns with no foreign key, so the database does not check them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer;

/// <inheritdoc />
public partial class TablesAndTickets : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // With no start or increment given, EF Core creates this as a bigint sequence starting at
        // 1 and stepping by 1. No column default in this migration draws from it, so values are
        // only taken when something asks the sequence for them explicitly.
        migrationBuilder.CreateSequence(
            name: "ReceiptNumbers");

        // The first value handed out is 1001, then 1002 and so on. Like ReceiptNumbers, it is not
        // bound as a default to Tickets.Number here.
        migrationBuilder.CreateSequence(
            name: "TicketNumbers",
            startValue: 1001L);

        // Areas must exist before Tables, because Tables declares a foreign key to Areas.Id and
        // SQL Server rejects a foreign key to a table that does not exist yet.
        migrationBuilder.CreateTable(
            name: "Areas",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Name = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                SortOrder = table.Column<int>(type: "int", nullable: false),
                Active = table.Column<bool>(type: "bit", nullable: false),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Areas", x => x.Id);
            });

        // No table declares a foreign key to WorkPeriods, although Tickets and Payments carry a
        // WorkPeriodId. Its IsOpen flag is limited by the filtered unique index created at the end
        // of Up.
        migrationBuilder.CreateTable(
            name: "WorkPeriods",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                OpenedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                OpenedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                OpenedTerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ClosedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                ClosedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ClosedTerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                IsOpen = table.Column<bool>(type: "bit", nullable: false),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WorkPeriods", x => x.Id);
            });

        // Each RowVersion here and in the other tables is a plain bigint, not SQL Server
        // rowversion, so the database does not change it on update. It holds whatever value is
        // written to it.
        migrationBuilder.CreateTable(
            name: "Tables",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Name = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                AreaId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                SortOrder = table.Column<int>(type: "int", nullable: false),
                Active = table.Column<bool>(type: "bit", nullable: false),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Tables", x => x.Id);
                // Cascade means deleting an Area also deletes its Tables. That delete still fails
                // if any of those tables is referenced by a Ticket, because the Tickets to Tables
                // key does not cascade.
                table.ForeignKey(
                    name: "FK_Tables_Areas_AreaId",
                    column: x => x.AreaId,
                    principalTable: "Areas",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // TableId is nullable, so a ticket can exist without a table. Number, ReceiptNumber and
        // BillNumber are ordinary columns with no unique constraint in this migration. The Lock
        // columns are all nullable, so a ticket with no lock simply has them null.
        migrationBuilder.CreateTable(
            name: "Tickets",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Number = table.Column<long>(type: "bigint", nullable: false),
                TableId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                CustomerName = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: true),
                Note = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                Status = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                OpenedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                OpenedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                WorkPeriodId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                LastActivityAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                BillPrintedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                MergedIntoTicketId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                BillNumber = table.Column<int>(type: "int", nullable: false),
                PrintRound = table.Column<int>(type: "int", nullable: false),
                BilledRound = table.Column<int>(type: "int", nullable: false),
                LockTerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                LockUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                LockSessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                LockExpiresAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                SettledAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                SettledByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                SettledTerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                ReceiptNumber = table.Column<long>(type: "bigint", nullable: true),
                RoundingAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Tickets", x => x.Id);
                // No onDelete is given, which EF Core emits as NO ACTION. Deleting a Table row
                // that any ticket still points to fails instead of removing or orphaning the
                // ticket.
                table.ForeignKey(
                    name: "FK_Tickets_Tables_TableId",
                    column: x => x.TableId,
                    principalTable: "Tables",
                    principalColumn: "Id");
            });

        // The decimal(18,4) money columns keep four places after the point, so they hold values up
        // to 99,999,999,999,999.9999. Tendered and Change are nullable, so a payment row can leave
        // them empty.
        migrationBuilder.CreateTable(
            name: "Payments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                TicketId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                Type = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                Tendered = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                Change = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                MpesaCode = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                CardReference = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                TakenByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                BroughtByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                WorkPeriodId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                TakenAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                Status = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                RemovedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                RemovedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Payments", x => x.Id);
                // Deleting a ticket deletes its payments in the same statement. OrderLines uses
                // the same cascade below, so a ticket delete removes both kinds of child rows.
                table.ForeignKey(
                    name: "FK_Payments_Tickets_TicketId",
                    column: x => x.TicketId,
                    principalTable: "Tickets",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Quantity is decimal(18,4), not int, so a line can hold part quantities such as 0.5.
        // Gross, Net and Vat are stored columns that the database does not compute, so whatever is
        // written is kept as is. OptionIds is required while Options may be null.
        migrationBuilder.CreateTable(
            name: "OrderLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                TicketId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                MenuItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                ShortName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                Options = table.Column<string>(type: "nvarchar(max)", nullable: true),
                OptionIds = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Note = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                Status = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                PrintRound = table.Column<int>(type: "int", nullable: true),
                Quantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                UnitPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                VatRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                VatExempt = table.Column<bool>(type: "bit", nullable: false),
                Gross = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                Net = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                Vat = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                AddedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                AddedTerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                AddedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                PrintedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                CancelledAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                CancelledByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                VoidedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                VoidedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OrderLines", x => x.Id);
                table.ForeignKey(
                    name: "FK_OrderLines_Tickets_TicketId",
                    column: x => x.TicketId,
                    principalTable: "Tickets",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // SQL Server does not index foreign key columns on its own. This index and the other plain
        // TicketId, AreaId and TableId indexes keep lookups of a parent's children, and the checks
        // made during cascades, from scanning the whole child table.
        migrationBuilder.CreateIndex(
            name: "IX_OrderLines_TicketId",
            table: "OrderLines",
            column: "TicketId");

        // The filter leaves NULL rows out of the index, so any number of payments can have no
        // MpesaCode. Every non-null code must still be unique: a second payment carrying a code
        // that is already stored fails with a duplicate key error. Without the filter, SQL Server
        // would allow only one NULL.
        migrationBuilder.CreateIndex(
            name: "IX_Payments_MpesaCode",
            table: "Payments",
            column: "MpesaCode",
            unique: true,
            filter: "[MpesaCode] IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Payments_TicketId",
            table: "Payments",
            column: "TicketId");

        migrationBuilder.CreateIndex(
            name: "IX_Tables_AreaId",
            table: "Tables",
            column: "AreaId");

        migrationBuilder.CreateIndex(
            name: "IX_Tickets_TableId",
            table: "Tickets",
            column: "TableId");

        // Only rows with IsOpen = 1 enter this unique index, so at most one work period can be
        // open at any time while any number of closed (0) rows can coexist. For example, inserting
        // a second open period, or reopening an old one while another is open, fails with a
        // duplicate key error.
        migrationBuilder.CreateIndex(
            name: "IX_WorkPeriods_IsOpen",
            table: "WorkPeriods",
            column: "IsOpen",
            unique: true,
            filter: "[IsOpen] = 1");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables are dropped children first. OrderLines and Payments reference Tickets, Tickets
        // references Tables, and Tables references Areas, so each drop happens only once nothing
        // references that table. Indexes and foreign keys go with their tables.
        migrationBuilder.DropTable(
            name: "OrderLines");

        migrationBuilder.DropTable(
            name: "Payments");

        migrationBuilder.DropTable(
            name: "Tickets");

        migrationBuilder.DropTable(
            name: "Tables");

        migrationBuilder.DropTable(
            name: "Areas");

        // WorkPeriods has no foreign keys in or out, so its place in this order does not matter.
        migrationBuilder.DropTable(
            name: "WorkPeriods");

        // No column depends on the sequences, so they can be dropped last without conflict.
        migrationBuilder.DropSequence(
            name: "TicketNumbers");

        migrationBuilder.DropSequence(
            name: "ReceiptNumbers");
    }
}
