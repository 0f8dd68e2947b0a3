#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Jalnovo.Infrastructure.Persistence;

#pragma warning disable CA1861

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    [DbContext(typeof(SqlServerJalnovoDbContext))]
    [Migration("20261021131407_VoidsAndApprovals")]
    public partial class VoidsAndApprovals : Migration
    {
    }
}
