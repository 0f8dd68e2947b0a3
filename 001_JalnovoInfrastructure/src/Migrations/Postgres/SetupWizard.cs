using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jalnovo.Infrastructure.Persistence;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    [DbContext(typeof(PostgresJalnovoDbContext))]
    [Migration("20261025135250_SetupWizard")]
    public partial class SetupWizard : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes what the setup wizard migration added: the setup tables first, then the
            // ExternalRef indexes, then the columns, then the Key length change.
            migrationBuilder.DropTable(
                name: "SetupProgress");

            migrationBuilder.DropTable(
                name: "SetupStates");

            // Each ExternalRef index is dropped before its column. PostgreSQL would also drop the
            // index along with the column, but dropping it explicitly keeps the steps matched with
            // Up.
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

            // Dropping these licence columns and the AuditEntries Actor column deletes their
            // stored values for good. Running Up again brings back the columns but not that data.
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

            // Shrinking Key from 1000 to 500 characters fails in PostgreSQL if any stored key is
            // longer than 500 characters, which stops the rollback part way through. Check or trim
            // long keys before running Down.
            migrationBuilder.AlterColumn<string>(
                name: "Key",
                table: "Licences",
                type: "character varying(500)",
                maxLength: 500,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(1000)",
                oldMaxLength: 1000);
        }
    }
}
