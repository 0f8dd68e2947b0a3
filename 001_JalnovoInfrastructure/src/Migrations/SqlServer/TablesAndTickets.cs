using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer;

/// <inheritdoc />
public partial class TablesAndTickets : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables are dropped children first, so no foreign key still points at a table when it
        // goes; the TicketNumbers sequence is dropped last.
        migrationBuilder.DropTable(
            name: "OrderLines");

        migrationBuilder.DropTable(
            name: "Tickets");

        migrationBuilder.DropTable(
            name: "Tables");

        migrationBuilder.DropTable(
            name: "Areas");

        migrationBuilder.DropSequence(
            name: "TicketNumbers");
    }
}
