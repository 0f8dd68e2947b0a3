#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Jalnovo.Infrastructure.Persistence.SqlServerJalnovoDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261025135314_SetupWizard")]
    public partial class SetupWizard : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The wizard tables are dropped first. Nothing else in this Down depends on them, so
            // their position here carries no ordering constraint.
            migrationBuilder.DropTable(
                name: "SetupProgress");

            migrationBuilder.DropTable(
                name: "SetupStates");

            // Each ExternalRef index is dropped before its column, because SQL Server refuses to
            // drop a column that an index still references.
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

            // These ExternalRef drops must stay after the matching DropIndex calls above.
            // Reordering them makes the migration fail partway.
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

            // Dropping the licence columns discards their data for good. Running Up again
            // recreates the columns but not the values.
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

            // Shrinking Key from nvarchar(1000) to nvarchar(500) fails or truncates on SQL Server
            // if any stored key is longer than 500 characters. Check existing rows before running
            // this Down.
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
