/*
 * Moves the SQL Server schema forward by adding a nullable, indexed ExternalRef column to Users,
 * Tables, PriceLists, ModifierGroups and MenuItems, six new columns to Licences, an Actor column
 * to AuditEntries, a wider Licences.Key, and two new tables, SetupProgress and SetupStates. EF
 * Core runs Up when the database is brought past this migration and Down when it is rolled back
 * below it. The DbContext attribute ties the migration to the SQL Server context only. Down undoes
 * each change made in Up, dropping indexes before the columns they cover and narrowing Key last.
 */
#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Jalnovo.Infrastructure.Persistence.SqlServerJalnovoDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261025135314_SetupWizard")]
    public partial class SetupWizard : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Each ExternalRef is nullable, so existing rows need no value when the column is
            // added, and the 200-character cap keeps it small enough for the plain indexes created
            // further down.
            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "Users",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "Tables",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "PriceLists",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "ModifierGroups",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "MenuItems",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            // Edition is NOT NULL, so SQL Server needs a default to fill the rows already in
            // Licences; every existing licence receives the default value, and later inserts
            // supply their own.
            migrationBuilder.AddColumn<string>(
                name: "Edition",
                table: "Licences",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: false,
                defaultValue: "");

            // The NOT NULL constraint requires a default for existing rows, so every licence
            // present before this change is stored with IsTrial false.
            migrationBuilder.AddColumn<bool>(
                name: "IsTrial",
                table: "Licences",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The three datetimeoffset columns keep the offset alongside the time and stay null
            // for licences written before this change.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "IssuedAt",
                table: "Licences",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "LastSeenAt",
                table: "Licences",
                type: "datetimeoffset",
                nullable: true);

            // LicenceId is its own nullable column, separate from the Key column that is widened
            // below.
            migrationBuilder.AddColumn<string>(
                name: "LicenceId",
                table: "Licences",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "SupportUntil",
                table: "Licences",
                type: "datetimeoffset",
                nullable: true);

            // Actor is nullable, so audit rows written before this change keep a null actor.
            migrationBuilder.AddColumn<string>(
                name: "Actor",
                table: "AuditEntries",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            // Widens Key from 500 to 1000 characters, which as nvarchar means from 1000 to 2000
            // bytes of storage; the column stays NOT NULL and existing values are carried over
            // unchanged.
            migrationBuilder.AlterColumn<string>(
                name: "Key",
                table: "Licences",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(500)",
                oldMaxLength: 500);

            // Id has no database default, so each insert must supply the Guid; Status is limited
            // to 40 characters, Summary is optional up to 500, and At is always required.
            migrationBuilder.CreateTable(
                name: "SetupProgress",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Step = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Summary = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    At = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SetupProgress", x => x.Id);
                });

            // Apart from Id and FailedAttempts every column is nullable, so a row can exist before
            // any token, lock, session or completion time is set; FailedAttempts has no default,
            // so each insert must give it a value.
            migrationBuilder.CreateTable(
                name: "SetupStates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TokenHash = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    TokenCreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    FailedAttempts = table.Column<int>(type: "int", nullable: false),
                    LockedUntil = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    SessionHash = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    BusinessType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SetupStates", x => x.Id);
                });

            // These indexes are not unique, so several rows may share one ExternalRef and any
            // number may leave it null; they come after the AddColumn calls because an index can
            // only cover a column that already exists.
            migrationBuilder.CreateIndex(
                name: "IX_MenuItems_ExternalRef",
                table: "MenuItems",
                column: "ExternalRef");

            migrationBuilder.CreateIndex(
                name: "IX_ModifierGroups_ExternalRef",
                table: "ModifierGroups",
                column: "ExternalRef");

            migrationBuilder.CreateIndex(
                name: "IX_PriceLists_ExternalRef",
                table: "PriceLists",
                column: "ExternalRef");

            migrationBuilder.CreateIndex(
                name: "IX_Tables_ExternalRef",
                table: "Tables",
                column: "ExternalRef");

            migrationBuilder.CreateIndex(
                name: "IX_Users_ExternalRef",
                table: "Users",
                column: "ExternalRef");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The two tables from Up are dropped first; nothing else in this migration refers to
            // them, so their position in Down does not matter.
            migrationBuilder.DropTable(
                name: "SetupProgress");

            migrationBuilder.DropTable(
                name: "SetupStates");

            // The ExternalRef indexes must be removed before their columns, since SQL Server
            // refuses to drop a column that an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_Users_ExternalRef",
                table: "Users");

            migrationBuilder.DropIndex(
                name: "IX_Tables_ExternalRef",
                table: "Tables");

            migrationBuilder.DropIndex(
                name: "IX_PriceLists_ExternalRef",
                table: "PriceLists");

            migrationBuilder.DropIndex(
                name: "IX_ModifierGroups_ExternalRef",
                table: "ModifierGroups");

            migrationBuilder.DropIndex(
                name: "IX_MenuItems_ExternalRef",
                table: "MenuItems");

            // Dropping these columns discards any ExternalRef values stored since Up ran; running
            // Up again brings the columns back empty.
            migrationBuilder.DropColumn(
                name: "ExternalRef",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "ExternalRef",
                table: "Tables");

            migrationBuilder.DropColumn(
                name: "ExternalRef",
                table: "PriceLists");

            migrationBuilder.DropColumn(
                name: "ExternalRef",
                table: "ModifierGroups");

            migrationBuilder.DropColumn(
                name: "ExternalRef",
                table: "MenuItems");

            // Dropping the Licences columns loses their data; a later Up restores Edition and
            // IsTrial only with their defaults and the date columns as null.
            migrationBuilder.DropColumn(
                name: "Edition",
                table: "Licences");

            migrationBuilder.DropColumn(
                name: "IsTrial",
                table: "Licences");

            migrationBuilder.DropColumn(
                name: "IssuedAt",
                table: "Licences");

            migrationBuilder.DropColumn(
                name: "LastSeenAt",
                table: "Licences");

            migrationBuilder.DropColumn(
                name: "LicenceId",
                table: "Licences");

            migrationBuilder.DropColumn(
                name: "SupportUntil",
                table: "Licences");

            migrationBuilder.DropColumn(
                name: "Actor",
                table: "AuditEntries");

            // Narrowing Key back to 500 characters makes SQL Server reject the ALTER COLUMN if any
            // stored key is longer than 500, because it will not truncate existing data, so such a
            // row stops the rollback at this step.
            migrationBuilder.AlterColumn<string>(
                name: "Key",
                table: "Licences",
                type: "nvarchar(500)",
                maxLength: 500,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(1000)",
                oldMaxLength: 1000);
        }
    }
}
