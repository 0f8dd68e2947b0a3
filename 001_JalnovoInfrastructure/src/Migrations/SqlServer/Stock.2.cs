using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class Stock : Migration
    {

    }
}
