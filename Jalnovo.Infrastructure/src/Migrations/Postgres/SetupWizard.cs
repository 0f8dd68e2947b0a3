/*
 * An Entity Framework Core migration for the PostgreSQL context `PostgresJalnovoDbContext` that
 * both applies and reverses one schema change. `Up` adds an indexed, nullable `ExternalRef` column
 * to five tables, extends `Licences` with edition, trial and date columns, adds `Actor` to
 * `AuditEntries`, widens `Licences.Key`, and creates the `SetupProgress` and `SetupStates` tables.
 * `Down` undoes each of these steps. It drops the new tables first, then each index before its
 * column, then the added columns, and finally narrows `Key` back. EF runs `Up` when migrating
 * forward past this migration and `Down` when rolling back below it.
 */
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // `ExternalRef` is nullable, so rows that already exist need no value and stay null.
            // The same 200-character definition is repeated below for `Tables`, `PriceLists`,
            // `ModifierGroups` and `MenuItems`.
            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "Users",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "Tables",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "PriceLists",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "ModifierGroups",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalRef",
                table: "MenuItems",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // `Edition` is NOT NULL, so the empty-string default is what fills every existing
            // `Licences` row. Without a default, PostgreSQL would reject adding this column to a
            // table that already has rows.
            migrationBuilder.AddColumn<string>(
                name: "Edition",
                table: "Licences",
                type: "character varying(200)",
                maxLength: 200,
                nullable: false,
                defaultValue: "");

            // The same applies to `IsTrial`: existing licences get false instead of violating NOT
            // NULL.
            migrationBuilder.AddColumn<bool>(
                name: "IsTrial",
                table: "Licences",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // `DateTimeOffset` maps to `timestamp with time zone`. `IssuedAt`, `LastSeenAt` and
            // `SupportUntil` are nullable, so existing licences carry no dates until something
            // writes them.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "IssuedAt",
                table: "Licences",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "LastSeenAt",
                table: "Licences",
                type: "timestamp with time zone",
                nullable: true);

            // `LicenceId` is an ordinary nullable text column of up to 200 characters. It has no
            // index or unique constraint, so duplicates and nulls are accepted.
            migrationBuilder.AddColumn<string>(
                name: "LicenceId",
                table: "Licences",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "SupportUntil",
                table: "Licences",
                type: "timestamp with time zone",
                nullable: true);

            // `Actor` is nullable, so audit entries written before this migration keep null.
            migrationBuilder.AddColumn<string>(
                name: "Actor",
                table: "AuditEntries",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // Widening from `varchar(500)` to `varchar(1000)` keeps every stored key unchanged.
            // The reverse step in `Down` only succeeds if no key is longer than 500 characters.
            migrationBuilder.AlterColumn<string>(
                name: "Key",
                table: "Licences",
                type: "character varying(1000)",
                maxLength: 1000,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(500)",
                oldMaxLength: 500);

            // `SetupProgress` has no database default on its uuid `Id`, so every insert must
            // supply it. `Step` and `At` are required. `Status` is capped at 40 characters and
            // `Summary` is optional, up to 500.
            migrationBuilder.CreateTable(
                name: "SetupProgress",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Step = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Status = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Summary = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    At = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The only constraint is the primary key. Nothing stops the same `Step` from
                    // being recorded more than once.
                    table.PrimaryKey("PK_SetupProgress", x => x.Id);
                });

            // In `SetupStates`, every column except `Id` and `FailedAttempts` is nullable. A row
            // can therefore exist before any token, session, lock or completion time is set.
            migrationBuilder.CreateTable(
                name: "SetupStates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    TokenCreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    SessionHash = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    BusinessType = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SetupStates", x => x.Id);
                });

            // These five indexes are not unique, so several rows may share an `ExternalRef` or
            // leave it null. They only speed up lookups and filters on that column.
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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two setup tables have no foreign keys to or from other tables here, so dropping
            // them first does not depend on anything else in `Down`.
            migrationBuilder.DropTable(
                name: "SetupProgress");

            migrationBuilder.DropTable(
                name: "SetupStates");

            // Each `ExternalRef` index is removed before the column it covers is dropped further
            // down.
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

            // Dropping a column discards its data. A later `Up` re-adds it empty, so `ExternalRef`
            // values do not survive a rollback and reapply.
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

            // Rolling back likewise loses every licence's edition, trial flag, dates and
            // `LicenceId`.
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

            // `Actor` values recorded on audit entries are lost here as well.
            migrationBuilder.DropColumn(
                name: "Actor",
                table: "AuditEntries");

            // Narrowing `Key` back to 500 characters makes PostgreSQL reject the change if any
            // stored key exceeds that length. In that case this last step of `Down` fails.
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
