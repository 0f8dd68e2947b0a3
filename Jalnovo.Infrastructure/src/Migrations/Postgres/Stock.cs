using Microsoft.EntityFrameworkCore.Migrations;
using Jalnovo.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres;

/// <inheritdoc />
[DbContext(typeof(PostgresJalnovoDbContext))]
[Migration("20261023120000_Stock")]
public partial class Stock : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SellsFromLocationId is nullable, so existing terminals are left without a location. Its
        // foreign key is added only at the end of Up, after StockLocations has been created.
        migrationBuilder.AddColumn<Guid>(
            name: "SellsFromLocationId",
            table: "Terminals",
            type: "uuid",
            nullable: true);

        // SplitFromLineId gets no foreign key and no index here, so the database accepts any uuid
        // or NULL in it.
        migrationBuilder.AddColumn<Guid>(
            name: "SplitFromLineId",
            table: "OrderLines",
            type: "uuid",
            nullable: true);

        // Total and the other numeric(18,4) columns hold 4 decimal places and at most 14 digits
        // before the point, so 99999999999999.9999 is the largest value they accept. Larger values
        // are rejected and smaller fractions are rounded to 4 places. SupplierId and LocationId
        // carry no foreign key, so the database accepts any uuid there.
        migrationBuilder.CreateTable(
            name: "Deliveries",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                SupplierId = table.Column<Guid>(type: "uuid", nullable: false),
                InvoiceNumber = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                Date = table.Column<DateOnly>(type: "date", nullable: false),
                LocationId = table.Column<Guid>(type: "uuid", nullable: false),
                Payment = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                PaymentReference = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                PostedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RejectNote = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                Total = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                ReversalStatus = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                ReversalReason = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                ReversalRequestedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ReversalRequestedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ReversalApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ReversedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Deliveries", x => x.Id);
            });

        // RecipeLines has no foreign keys, so MenuItemId and StockItemId are not checked against
        // other tables. That also lets Down drop it in any order.
        migrationBuilder.CreateTable(
            name: "RecipeLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                MenuItemId = table.Column<Guid>(type: "uuid", nullable: false),
                StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Unit = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                BaseQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                SortOrder = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RecipeLines", x => x.Id);
            });

        // VarianceValue is nullable, so a count can be stored before any variance is recorded.
        // RowVersion is a bigint with no database default, so its value must come from the
        // application.
        migrationBuilder.CreateTable(
            name: "StockCounts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                LocationId = table.Column<Guid>(type: "uuid", nullable: false),
                Kind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                IsOpening = table.Column<bool>(type: "boolean", nullable: false),
                Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                AsAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CountedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                SubmittedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ApprovedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RejectNote = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                VarianceValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockCounts", x => x.Id);
            });

        // Packs is unbounded text and NOT NULL, so every stock item must carry a value for it.
        // Category is stored as an integer, unlike the string Kind and Status columns in the other
        // tables.
        migrationBuilder.CreateTable(
            name: "StockItems",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                Category = table.Column<int>(type: "integer", nullable: false),
                BaseUnit = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                Packs = table.Column<string>(type: "text", nullable: false),
                Active = table.Column<bool>(type: "boolean", nullable: false),
                AverageCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockItems", x => x.Id);
            });

        // Nothing here makes (StockItemId, LocationId) unique, so the database allows more than
        // one StockLevels row for the same item and location.
        migrationBuilder.CreateTable(
            name: "StockLevels",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                LocationId = table.Column<Guid>(type: "uuid", nullable: false),
                OnHand = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                ReorderLevel = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockLevels", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "StockLocations",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                Active = table.Column<bool>(type: "boolean", nullable: false),
                SortOrder = table.Column<int>(type: "integer", nullable: false),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockLocations", x => x.Id);
            });

        // ReferenceType is required, but ReferenceId, LineQuantity, UserId and WorkPeriodId may
        // all be NULL. This table gets no indexes besides its primary key.
        migrationBuilder.CreateTable(
            name: "StockMovements",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                LocationId = table.Column<Guid>(type: "uuid", nullable: false),
                Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                UnitCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Kind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                ReferenceType = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                ReferenceId = table.Column<Guid>(type: "uuid", nullable: true),
                LineQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                UserId = table.Column<Guid>(type: "uuid", nullable: true),
                WorkPeriodId = table.Column<Guid>(type: "uuid", nullable: true),
                At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockMovements", x => x.Id);
            });

        // Unlike Deliveries and StockCounts, StockTransfers has no RowVersion column, and its
        // RejectNote is unbounded text rather than varchar(300).
        migrationBuilder.CreateTable(
            name: "StockTransfers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                FromLocationId = table.Column<Guid>(type: "uuid", nullable: false),
                ToLocationId = table.Column<Guid>(type: "uuid", nullable: false),
                Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                PostedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RejectNote = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockTransfers", x => x.Id);
            });

        // Phone, KraPin and Notes are all NOT NULL, so an insert must provide a value for each of
        // them, even when there is nothing to record.
        migrationBuilder.CreateTable(
            name: "Suppliers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                Phone = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                KraPin = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                Notes = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                Active = table.Column<bool>(type: "boolean", nullable: false),
                RowVersion = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Suppliers", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "WasteRecords",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                LocationId = table.Column<Guid>(type: "uuid", nullable: false),
                StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Unit = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                BaseQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                Note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                Cost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                PostedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RejectNote = table.Column<string>(type: "text", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WasteRecords", x => x.Id);
            });

        // The line tables are created after their parent tables because each one declares a
        // foreign key to its parent, and that parent must already exist.
        migrationBuilder.CreateTable(
            name: "DeliveryLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                DeliveryId = table.Column<Guid>(type: "uuid", nullable: false),
                StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                Unit = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                Factor = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                UnitCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_DeliveryLines", x => x.Id);
                // Cascade delete means that deleting a Deliveries row also deletes all of its
                // DeliveryLines rows.
                table.ForeignKey(
                    name: "FK_DeliveryLines_Deliveries_DeliveryId",
                    column: x => x.DeliveryId,
                    principalTable: "Deliveries",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "StockCountLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                CountId = table.Column<Guid>(type: "uuid", nullable: false),
                StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                Entered = table.Column<string>(type: "text", nullable: false),
                Counted = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                Expected = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                UnitCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockCountLines", x => x.Id);
                // Deleting a StockCounts row also deletes its StockCountLines rows.
                table.ForeignKey(
                    name: "FK_StockCountLines_StockCounts_CountId",
                    column: x => x.CountId,
                    principalTable: "StockCounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "StockTransferLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                TransferId = table.Column<Guid>(type: "uuid", nullable: false),
                StockItemId = table.Column<Guid>(type: "uuid", nullable: false),
                Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Unit = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                BaseQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_StockTransferLines", x => x.Id);
                // Deleting a StockTransfers row also deletes its StockTransferLines rows.
                table.ForeignKey(
                    name: "FK_StockTransferLines_StockTransfers_TransferId",
                    column: x => x.TransferId,
                    principalTable: "StockTransfers",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // This allows at most one non-rejected delivery per supplier and invoice number. Rows
        // whose Status is exactly 'Rejected' fall outside the index, so the same invoice can be
        // entered again after a rejection. "Status" is quoted because PostgreSQL folds unquoted
        // identifiers to lower case.
        migrationBuilder.CreateIndex(
            name: "IX_Deliveries_SupplierId_InvoiceNumber",
            table: "Deliveries",
            columns: new[] { "SupplierId", "InvoiceNumber" },
            unique: true,
            filter: "\"Status\" <> 'Rejected'");

        // PostgreSQL does not index referencing columns on its own. This index and the next two
        // serve lookups by parent id, including the lookups that cascade deletes perform.
        migrationBuilder.CreateIndex(
            name: "IX_DeliveryLines_DeliveryId",
            table: "DeliveryLines",
            column: "DeliveryId");

        migrationBuilder.CreateIndex(
            name: "IX_StockCountLines_CountId",
            table: "StockCountLines",
            column: "CountId");

        migrationBuilder.CreateIndex(
            name: "IX_StockTransferLines_TransferId",
            table: "StockTransferLines",
            column: "TransferId");

        // The index goes in before the foreign key, and both are created on the column added at
        // the start of Up.
        migrationBuilder.CreateIndex(
            name: "IX_Terminals_SellsFromLocationId",
            table: "Terminals",
            column: "SellsFromLocationId");

        // No onDelete is given, so the key uses NO ACTION. Deleting a StockLocations row that a
        // terminal still points at fails instead of clearing the terminal's column.
        migrationBuilder.AddForeignKey(
            name: "FK_Terminals_StockLocations_SellsFromLocationId",
            table: "Terminals",
            column: "SellsFromLocationId",
            principalTable: "StockLocations",
            principalColumn: "Id");
    }

    /// <summary>
    /// Reverts the stock schema in dependency order: foreign keys and child tables go first, so no
    /// table is dropped while another table still references it.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // StockLocations can't be dropped while Terminals still holds a foreign key to it.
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

        // Dropping this column loses which location each terminal sells from. Running Up again
        // brings the column back as NULL.
        migrationBuilder.DropColumn("SellsFromLocationId", "Terminals");

        // SplitFromLineId values are deleted with the column.
        migrationBuilder.DropColumn("SplitFromLineId", "OrderLines");
    }
}
