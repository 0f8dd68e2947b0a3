using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class VoidsAndApprovals : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key must be dropped before its index and the DispensePrinterId column,
            // since SQL Server refuses to drop a column or index that a constraint still
            // references.
            migrationBuilder.DropForeignKey(
                name: "FK_OrderLines_Printers_DispensePrinterId",
                table: "OrderLines");

            // These tables are dropped whole, along with every row they hold.
            migrationBuilder.DropTable(
                name: "ApprovalRequests");

            migrationBuilder.DropTable(
                name: "DiscountLogs");

            migrationBuilder.DropTable(
                name: "GiftLogs");

            migrationBuilder.DropTable(
                name: "VoidLogs");

            // Indexes go before their columns because SQL Server will not drop a column that an
            // index still covers.
            migrationBuilder.DropIndex(
                name: "IX_PriceChangeLogs_TicketId",
                table: "PriceChangeLogs");

            migrationBuilder.DropIndex(
                name: "IX_OrderLines_DispensePrinterId",
                table: "OrderLines");

            // Dropping these columns discards their data; running Up again recreates them empty,
            // so discounts, gifts and void reasons cannot be recovered by reapplying the
            // migration.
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
