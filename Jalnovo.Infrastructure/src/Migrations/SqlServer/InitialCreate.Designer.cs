using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jalnovo.Infrastructure.Persistence;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerJalnovoDbContext))]
    [Migration("20261019120000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Empty constructor; the partial class's other parts supply the migration's Up and Down
        /// behavior.
        /// </summary>
        public InitialCreate()
        {
        }
    }
}
