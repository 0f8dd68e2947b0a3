using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class VoidsAndApprovals : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop the foreign key first: the dispense printer column and its index below cannot
            // be removed while this constraint still points at Printers.
            migrationBuilder.DropForeignKey(
                name: "FK_OrderLines_Printers_DispensePrinterId",
                table: "OrderLines");

            // Dropping these log tables discards every approval, discount, gift and void record
            // they hold; rolling back loses that history for good.
            migrationBuilder.DropTable(
                name: "ApprovalRequests");

            migrationBuilder.DropTable(
                name: "DiscountLogs");

            migrationBuilder.DropTable(
                name: "GiftLogs");

            migrationBuilder.DropTable(
                name: "VoidLogs");

            // The index goes before its TicketId column so each drop names an object that still
            // exists.
            migrationBuilder.DropIndex(
                name: "IX_PriceChangeLogs_TicketId",
                table: "PriceChangeLogs");

            // Removed ahead of DispensePrinterId for the same reason as the PriceChangeLogs index.
            migrationBuilder.DropIndex(
                name: "IX_OrderLines_DispensePrinterId",
                table: "OrderLines");

            migrationBuilder.DropColumn(
                name: "DiscountKind",
                table: "Tickets");

            migrationBuilder.DropColumn(
                name: "DiscountReason",
                table: "Tickets");

            migrationBuilder.DropColumn(
                name: "DiscountValue",
                table: "Tickets");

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

            // Once dropped, discount and original-price data on order lines cannot be recovered by
            // reapplying the migration.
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
