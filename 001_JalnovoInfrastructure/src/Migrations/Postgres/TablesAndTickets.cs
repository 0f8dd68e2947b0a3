using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jalnovo.Infrastructure.Persistence;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class TablesAndTickets : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // 5) Drop tables
            migrationBuilder.DropTable("OrderLines");
            // Drop order runs child to parent so foreign keys never block a drop; OrderLines goes
            // before Tickets, and Tables before Areas, which it presumably references.
            migrationBuilder.DropTable("Tickets");
            migrationBuilder.DropTable("Tables");
            migrationBuilder.DropTable("Areas");

            // 1) Drop sequence (Postgres)
            migrationBuilder.DropSequence("TicketNumbers");
        }
    }
}
