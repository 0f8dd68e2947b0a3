/*
 * These tests cover the persistence side. They check that migrations match the model, that seeding
 * can be repeated, that row versions catch stale saves, that training and live data are kept
 * apart, that the number sequences count up, that backups can be taken, checked and restored, and
 * that lapsed ticket locks are swept. Db() builds a new context on every call, so two calls behave
 * like separate sessions that see only committed rows.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Backups;
using Jalnovo.Application.Events;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;
using Jalnovo.Infrastructure;
using Jalnovo.Infrastructure.Backups;
using Jalnovo.Infrastructure.Persistence;
using Jalnovo.Infrastructure.Platform;
using Jalnovo.Infrastructure.Seeding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Jalnovo.Tests.Infrastructure;

/// <summary>Against a real PostgreSQL (JALNOVO_TEST_POSTGRES, else the local server .ci/run starts):
/// each test migrates a database of its own and drops it afterwards.</summary>
public sealed class DatabaseTests : IAsyncLifetime
{
    /// <summary>
    /// The random suffix gives each test a database of its own, separate from every other test.
    /// </summary>
    private readonly string connection = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("JALNOVO_TEST_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres")
    { Database = "jalnovo_test_" + Guid.NewGuid().ToString("N") }.ConnectionString;

    /// <summary>
    /// TrainingMode on the context decides which rows are seen and which are written. This is shown
    /// by the training test.
    /// </summary>
    private PostgresJalnovoDbContext Db(bool training = false) =>
        new(new DbContextOptionsBuilder<PostgresJalnovoDbContext>().UseNpgsql(connection).Options) { TrainingMode = training };

    public async Task InitializeAsync()
    {
        await using var db = Db();
        // MigrateAsync creates the database if it is missing and then applies every migration.
        await db.Database.MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        await using var db = Db();
        await db.Database.EnsureDeletedAsync();
    }

    [Fact]
    public async Task Migrating_an_empty_database_gives_every_column_of_the_model()
    {
        await using var db = Db();
        // The alias is "Value" because EF Core maps a scalar SqlQueryRaw result from a column with
        // that name.
        var columns = await db.Database.SqlQueryRaw<string>(
            "SELECT table_name || '.' || column_name AS \"Value\" FROM information_schema.columns WHERE table_schema = 'public'").ToListAsync();

        // No migration is left to apply, and the model has no changes that lack a migration. Every
        // mapped table.column also exists in the schema.
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.Empty(db.Model.GetEntityTypes()
            .SelectMany(t => t.GetProperties().Select(p => t.GetTableName() + "." + p.GetColumnName()))
            .Except(columns));
    }

    [Fact]
    public async Task Seeding_twice_creates_the_defaults_once()
    {
        // Each run uses a separate context, so the second run sees what the first one committed.
        for (var run = 0; run < 2; run++)
        {
            await using var db = Db();
            await new Seeder(db).Run(default);
        }

        await using var check = Db();
        Assert.Equal(4, await check.Roles.CountAsync());
        // Each of the 4 roles gets one row per permission key.
        Assert.Equal(4 * PermissionKeys.All.Count, await check.RolePermissions.CountAsync());
        Assert.Equal(19, await check.LedgerAccounts.CountAsync());
        Assert.Equal(5, await check.ExpenseCategories.CountAsync());
        Assert.Equal(1, await check.PriceLists.CountAsync(l => l.IsDefault));
        Assert.Equal(PermissionValue.NeedsApproval, await check.RolePermissions
            .Where(p => p.Role.SystemKey == RoleKeys.Waiter && p.PermissionKey == PermissionKeys.OrderVoid).Select(p => p.Value).SingleAsync());
    }

    [Fact]
    public async Task A_save_over_a_stale_row_version_is_refused()
    {
        var printer = new Printer { Name = "Bar" };
        await using (var db = Db()) { db.Printers.Add(printer); await db.SaveChangesAsync(); }

        await using var first = Db();
        await using var second = Db();
        var mine = await first.Printers.SingleAsync();
        var theirs = await second.Printers.SingleAsync();
        mine.Name = "Kitchen";
        await first.SaveChangesAsync();
        theirs.Name = "Counter";

        // The first save bumps the row version to 1. The second context still holds the old
        // version, so its save is refused.
        Assert.Equal(1, mine.RowVersion);
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => second.SaveChangesAsync());
    }

    [Fact]
    public async Task A_training_scope_writes_and_sees_training_rows_only_with_one_open_day_each()
    {
        // One open work period is added in training mode and one in live mode.
        foreach (var training in new[] { true, false })
        {
            await using var db = Db(training);
            db.WorkPeriods.Add(new WorkPeriod { OpenedAt = DateTimeOffset.UtcNow });
            await db.SaveChangesAsync();
        }

        await using var trainer = Db(training: true);
        Assert.True((await trainer.WorkPeriods.SingleAsync()).IsTraining);
        // Each mode sees only its own row. Ignoring the query filters shows both.
        Assert.Equal(2, await trainer.WorkPeriods.IgnoreQueryFilters().CountAsync());
        await using var live = Db();
        Assert.False((await live.WorkPeriods.SingleAsync()).IsTraining);
        live.WorkPeriods.Add(new WorkPeriod { OpenedAt = DateTimeOffset.UtcNow });
        // A second open live period is refused by the database on save.
        await Assert.ThrowsAsync<DbUpdateException>(() => live.SaveChangesAsync());
    }

    [Theory]
    [InlineData("TicketNumbers", 1001)]
    [InlineData("ReceiptNumbers", 1)]
    public async Task The_number_sequences_count_up(string sequence, long first)
    {
        await using var db = Db();
        // The interpolated value is sent as a parameter. The quote marks wrapped around the
        // sequence name preserve its case when it is cast to regclass.
        async Task<long> Next() =>
            (await db.Database.SqlQuery<long>($"SELECT nextval({'"' + sequence + '"'}::regclass) AS \"Value\"").ToListAsync()).Single();

        Assert.Equal(first, await Next());
        Assert.Equal(first + 1, await Next());
    }

    /// <summary>
    /// Records the names of published events so the sweeper test can count them.
    /// </summary>
    private sealed class Events : IPosEvents
    {
        public List<string> Names { get; } = [];
        public Task Publish(string name, object payload, CancellationToken ct = default) { Names.Add(name); return Task.CompletedTask; }
    }

    /// <summary>
    /// A minimal container with just the services that the backup engine and the sweeper resolve
    /// through scopes. Each scope's context comes from Db().
    /// </summary>
    private ServiceProvider Services(IPosEvents? events = null) => new ServiceCollection()
        .AddScoped<JalnovoDbContext>(_ => Db()).AddScoped<IJalnovoDb>(sp => sp.GetRequiredService<JalnovoDbContext>())
        .AddSingleton(TimeProvider.System).AddSingleton(events ?? new Events()).AddSingleton<TableMapVersion>()
        .AddScoped<TicketEvents>().AddScoped<ReleaseTicketLocks>().BuildServiceProvider();

    [Fact]
    public async Task A_pg_dump_backup_is_inspected_with_its_password_and_restored_over_later_changes()
    {
        // A unique temp folder serves as the content root.
        var folder = Path.Combine(Path.GetTempPath(), "jalnovo-" + Guid.NewGuid().ToString("N"));
        var engine = new BackupEngine(Options.Create(new JalnovoOptions { DataDirectory = "data" }), Options.Create(new DatabaseOptions()),
            new ConfigurationBuilder().AddInMemoryCollection([new("ConnectionStrings:Jalnovo", connection)]).Build(),
            new HostingEnvironment { ContentRootPath = folder }, Services().GetRequiredService<IServiceScopeFactory>(), TimeProvider.System);
        // A password is set, so the backup is expected to be encrypted.
        engine.SaveSettings(new SaveBackupSettingsRequest("05:00", null, true, "a long password"));
        await using (var db = Db()) { db.Printers.Add(new Printer { Name = "Bar" }); await db.SaveChangesAsync(); }

        // The backup is taken while the printer exists. The printer is then removed, so the
        // restore has a later change to undo.
        var path = engine.PathOf((await engine.Run(BackupReason.Manual, default)).Name)!;
        await using (var db = Db()) { db.Printers.RemoveRange(db.Printers); await db.SaveChangesAsync(); }
        await Assert.ThrowsAsync<DomainException>(() => engine.Inspect(path, "not the password", default));
        Assert.True((await engine.Inspect(path, "a long password", default)).Encrypted);
        // backupFirst takes a BeforeRestore backup before restoring. It is listed first, ahead of
        // the earlier manual backup.
        await engine.Restore(path, "a long password", default, backupFirst: true);

        await using var check = Db();
        Assert.Equal("Bar", (await check.Printers.SingleAsync()).Name);
        Assert.Equal([BackupReason.BeforeRestore, BackupReason.Manual], engine.List().Select(b => b.Reason));
        Assert.Equal("ok", engine.Health(DateTimeOffset.UtcNow).State);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task The_lock_sweeper_releases_a_lapsed_ticket_lock_and_keeps_a_live_one()
    {
        var now = DateTimeOffset.UtcNow;
        var session = new UserSession { UserId = Guid.NewGuid(), TerminalId = Guid.NewGuid(), StartedAt = now, LastSeenAt = now, ExpiresAt = now.AddHours(1) };
        Ticket Locked(long number, DateTimeOffset expires) => new()
        {
            Number = number, OpenedByUserId = session.UserId, OpenedAt = now, TerminalId = session.TerminalId, WorkPeriodId = Guid.NewGuid(),
            LockSessionId = session.Id, LockTerminalId = session.TerminalId, LockUserId = session.UserId, LockExpiresAt = expires,
        };
        await using (var db = Db())
        {
            db.UserSessions.Add(session);
            // Both tickets are locked by one session. Ticket 1's lock lapsed a second ago, and
            // ticket 2's runs for another minute.
            db.Tickets.AddRange(Locked(1, now.AddSeconds(-1)), Locked(2, now.AddMinutes(1)));
            await db.SaveChangesAsync();
        }
        var events = new Events();

        // Sweep reports 1 lock released. Only ticket 2 stays locked, and one event is published.
        Assert.Equal(1, await new TicketLockSweeper(Services(events).GetRequiredService<IServiceScopeFactory>(), TimeProvider.System,
            NullLogger<TicketLockSweeper>.Instance).Sweep(default));
        await using var check = Db();
        Assert.Equal([2L], await check.Tickets.Where(k => k.LockSessionId != null).Select(k => k.Number).ToListAsync());
        Assert.Single(events.Names);
    }
}
