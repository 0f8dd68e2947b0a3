using Microsoft.EntityFrameworkCore.Migrations;
using Jalnovo.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.Postgres;

/// <inheritdoc />
public partial class Stock : Migration
{
}
