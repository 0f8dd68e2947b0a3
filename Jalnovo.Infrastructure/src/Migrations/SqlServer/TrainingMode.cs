using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Jalnovo.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerJalnovoDbContext))]
    [Migration("20261026120000_TrainingMode")]
    public partial class TrainingMode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each IsTraining column is added as NOT NULL with a default of false. Existing rows
            // therefore become non-training, and the default constraint stays on the column for
            // later inserts that omit it.
            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "Tickets",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "OrderLines",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "Payments",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // VoidsAndApprovals creates ApprovalRequests, DiscountLogs, GiftLogs and VoidLogs, and
            // its migration id sorts earlier. These four steps depend on that migration having
            // already run.
            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "ApprovalRequests",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "DiscountLogs",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "GiftLogs",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "VoidLogs",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "WorkPeriods",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "CashierShifts",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "DrawerMovements",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTraining",
                table: "AuditEntries",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // On Terminals the column is named TrainingMode, not IsTraining.
            migrationBuilder.AddColumn<bool>(
                name: "TrainingMode",
                table: "Terminals",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // With IsTraining in the key, one cashier and one terminal can each hold one open
            // shift per mode: one with IsTraining = 0 and one with IsTraining = 1. Only rows with
            // Status 'Open' are indexed, so closed shifts never conflict.
            migrationBuilder.DropIndex(
                name: "IX_CashierShifts_CashierUserId",
                table: "CashierShifts");

            migrationBuilder.CreateIndex(
                name: "IX_CashierShifts_CashierUserId_IsTraining",
                table: "CashierShifts",
                columns: new[] { "CashierUserId", "IsTraining" },
                unique: true,
                filter: "[Status] = 'Open'");

            migrationBuilder.DropIndex(
                name: "IX_CashierShifts_TerminalId",
                table: "CashierShifts");

            migrationBuilder.CreateIndex(
                name: "IX_CashierShifts_TerminalId_IsTraining",
                table: "CashierShifts",
                columns: new[] { "TerminalId", "IsTraining" },
                unique: true,
                filter: "[Status] = 'Open'");

            migrationBuilder.DropIndex(
                name: "IX_WorkPeriods_IsOpen",
                table: "WorkPeriods");

            // At most two work periods can be open at once: one live period and one training
            // period.
            migrationBuilder.CreateIndex(
                name: "IX_WorkPeriods_IsOpen_IsTraining",
                table: "WorkPeriods",
                columns: new[] { "IsOpen", "IsTraining" },
                unique: true,
                filter: "[IsOpen] = 1");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These indexes include IsTraining, so they must be dropped before that column is
            // removed below.
            migrationBuilder.DropIndex(
                name: "IX_CashierShifts_CashierUserId_IsTraining",
                table: "CashierShifts");

            migrationBuilder.DropIndex(
                name: "IX_CashierShifts_TerminalId_IsTraining",
                table: "CashierShifts");

            migrationBuilder.DropIndex(
                name: "IX_WorkPeriods_IsOpen_IsTraining",
                table: "WorkPeriods");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "Tickets");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "ApprovalRequests");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "DiscountLogs");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "GiftLogs");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "VoidLogs");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "WorkPeriods");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "CashierShifts");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "DrawerMovements");

            migrationBuilder.DropColumn(
                name: "IsTraining",
                table: "AuditEntries");

            migrationBuilder.DropColumn(
                name: "TrainingMode",
                table: "Terminals");

            // Recreating the single-column unique indexes fails if the data holds both a live and
            // a training open row for the same key, such as two work periods with IsOpen = 1.
            // Training rows stay in every table and can no longer be told apart from live ones
            // once IsTraining is gone.
            migrationBuilder.CreateIndex(
                name: "IX_WorkPeriods_IsOpen",
                table: "WorkPeriods",
                column: "IsOpen",
                unique: true,
                filter: "[IsOpen] = 1");

            migrationBuilder.CreateIndex(
                name: "IX_CashierShifts_CashierUserId",
                table: "CashierShifts",
                column: "CashierUserId",
                unique: true,
                filter: "[Status] = 'Open'");

            migrationBuilder.CreateIndex(
                name: "IX_CashierShifts_TerminalId",
                table: "CashierShifts",
                column: "TerminalId",
                unique: true,
                filter: "[Status] = 'Open'");
        }
    }
}
