using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres
{
    public partial class SetupWizard : Migration
    {
    }
}
