using Microsoft.EntityFrameworkCore.Migrations;

namespace Jalnovo.Infrastructure.Migrations.SqlServer;

public partial class Stock : Migration
{
    /// <summary>
    /// Reverts the stock schema in dependency order: foreign keys and child tables go first, so no
    /// table is dropped while another table still references it.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // SQL Server refuses to drop StockLocations while Terminals still holds a foreign key to
        // it.
        migrationBuilder.DropForeignKey("FK_Terminals_StockLocations_SellsFromLocationId", "Terminals");

        migrationBuilder.DropTable("DeliveryLines");

        migrationBuilder.DropTable("RecipeLines");

        migrationBuilder.DropTable("StockCountLines");

        migrationBuilder.DropTable("StockLevels");

        migrationBuilder.DropTable("StockMovements");

        migrationBuilder.DropTable("StockTransferLines");

        migrationBuilder.DropTable("WasteRecords");

        // Parent tables follow only after every line table pointing at them is gone.
        migrationBuilder.DropTable("Deliveries");

        migrationBuilder.DropTable("StockCounts");

        migrationBuilder.DropTable("StockTransfers");

        migrationBuilder.DropTable("StockItems");

        migrationBuilder.DropTable("Suppliers");

        migrationBuilder.DropTable("StockLocations");

        // The index must be dropped before its column.
        migrationBuilder.DropIndex("IX_Terminals_SellsFromLocationId", "Terminals");

        migrationBuilder.DropColumn("SellsFromLocationId", "Terminals");

        migrationBuilder.DropColumn("SplitFromLineId", "OrderLines");
    }
}
