using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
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
