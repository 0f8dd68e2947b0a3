/*
 * Registers the infrastructure services: it binds the Jalnovo and Database option sections,
 * chooses the database provider, unprotects the connection string and sets up one scoped EF Core
 * context per scope. That context is also handed out as JalnovoDbContext and IJalnovoDb. The
 * context's two interceptors are taken from the container when each context is built, not when it
 * is registered. Security, ledger, query, file, setup, printing, backup and update services
 * follow, along with the hosted background services.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Tickets;
using Jalnovo.Application.Files;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Backups;
using Jalnovo.Application.Updates;
using Jalnovo.Application.Terminals;
using Jalnovo.Application.Security;
using Jalnovo.Application.Setup;
using Jalnovo.Infrastructure.Backups;
using Jalnovo.Infrastructure.Files;
using Jalnovo.Infrastructure.Import;
using Jalnovo.Infrastructure.Ledger;
using Jalnovo.Infrastructure.Persistence;
using Jalnovo.Application.Stock;
using Jalnovo.Infrastructure.Printing;
using Jalnovo.Infrastructure.Platform;
using Jalnovo.Infrastructure.Seeding;
using Jalnovo.Infrastructure.Security;
using Jalnovo.Infrastructure.Updates;
using System.Data.Common;

namespace Jalnovo.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration config)
    {
        services.Configure<JalnovoOptions>(config.GetSection(JalnovoOptions.Section));
        services.Configure<DatabaseOptions>(config.GetSection("Database"));

        // Bound here as well as through Configure because the provider has to be known now, while
        // registrations are still being made.
        var dbOptions = config.GetSection("Database").Get<DatabaseOptions>();
        // Get returns null when the Database section binds to nothing, and Postgres is then used.
        var provider = dbOptions?.Provider ?? DatabaseProvider.Postgres;

        // A missing connection string stops startup here with an InvalidOperationException, before
        // any context is registered.
        var connection = MachineSecrets.UnprotectConnectionString(
            config.GetConnectionString(JalnovoOptions.ConnectionStringName)
            ?? throw new InvalidOperationException($"ConnectionStrings:{JalnovoOptions.ConnectionStringName} is not set."));

        // This is scoped, so each context's interceptor is its scope's own IdempotencyMark.
        // PrintWakeUp is a singleton, so every context shares one.
        services.AddScoped<IdempotencyMark>();

        // PrintWakeUp and IdempotencyMark are both interceptors on the context.
        if (provider == DatabaseProvider.SqlServer)
        {
            // The options lambda runs each time a context is created. PrintWakeUp can therefore be
            // registered further down without breaking this resolution.
            services.AddDbContext<SqlServerJalnovoDbContext>((sp, o) =>
                    o.UseSqlServer(connection, x => x.UseQuerySplittingBehavior(QuerySplittingBehavior.SingleQuery))
                     .AddInterceptors(sp.GetRequiredService<PrintWakeUp>(), sp.GetRequiredService<IdempotencyMark>()),
                ServiceLifetime.Scoped);
            // Aliases the same scoped instance, so code asking for JalnovoDbContext or the concrete
            // type shares one context and change tracker per scope.
            services.AddScoped<JalnovoDbContext>(sp => sp.GetRequiredService<SqlServerJalnovoDbContext>());
        }
        else
        {
            // Any provider value other than SqlServer ends up on this Postgres path.
            services.AddDbContext<PostgresJalnovoDbContext>((sp, o) =>
                    o.UseNpgsql(connection, x => x.UseQuerySplittingBehavior(QuerySplittingBehavior.SingleQuery))
                     .AddInterceptors(sp.GetRequiredService<PrintWakeUp>(), sp.GetRequiredService<IdempotencyMark>()),
                ServiceLifetime.Scoped);
            services.AddScoped<JalnovoDbContext>(sp => sp.GetRequiredService<PostgresJalnovoDbContext>());
        }
        // IJalnovoDb is the same instance again, not a third context.
        services.AddScoped<IJalnovoDb>(sp => sp.GetRequiredService<JalnovoDbContext>());

        // --- auth + security ---
        services.AddSingleton<ServerSecrets>();
        services.AddSingleton<IPinHasher, PinHasher>();

        // --- ledger ---
        services.AddScoped<ILedgerPostingService, LedgerPostingService>();

        // --- read-only query slices ---
        services.AddScoped<ITicketDatabase>(sp => new TicketDatabase(sp.GetRequiredService<JalnovoDbContext>()));
        // Both query slices are built over the scope's JalnovoDbContext, so they see the same
        // context as writes made in that scope.
        services.AddScoped<IStockDatabase>(sp => new StockDatabase(sp.GetRequiredService<JalnovoDbContext>()));

        // --- files ---
        services.AddSingleton<IFileStorage, LocalFileStorage>();

        // --- first-boot setup ---
        services.AddSingleton<ISetupTokenFile, SetupTokenFile>();
        services.AddScoped<ISambaPosSource, SambaPosReader>();
        services.AddScoped<Seeder>();

        // --- printing ---
        // Each transport is registered as an IPrinterTransport.
        services.AddScoped<IPrinterTransport, Network9100Transport>();
        services.AddScoped<IPrinterTransport, WindowsShareTransport>();
        services.AddScoped<IPrinterTransport, ViaTerminalTransport>();
        // A consumer asking for IEnumerable<IPrinterTransport> gets all four in this order. A
        // consumer asking for a single IPrinterTransport gets the last one registered,
        // FilePrinterTransport.
        services.AddScoped<IPrinterTransport, FilePrinterTransport>();

        // Resolved by both context registrations above as an interceptor.
        services.AddSingleton<PrintWakeUp>();
        services.AddScoped<PrintJobProcessor>();
        services.AddScoped<ILogoProvider, SkiaLogoProvider>();
        services.AddScoped<ILogoImages, SkiaLogoImages>();
        services.AddScoped<IPrinterChecker, PrinterChecker>();
        services.AddHostedService<PrintDispatcher>();
        services.AddHostedService<PrinterHealthMonitor>();
        services.AddHostedService<HousekeepingService>();
        services.AddHostedService<TicketLockSweeper>();

        // --- backups ---
        services.AddSingleton<BackupEngine>();
        // Forwards to the concrete registration, so BackupEngine and IBackupEngine resolve to one
        // shared engine rather than two singletons.
        services.AddSingleton<IBackupEngine>(sp => sp.GetRequiredService<BackupEngine>());
        services.AddHostedService<BackupScheduler>();

        // --- updates ---
        services.AddSingleton<IUpdateSource, HttpUpdateSource>();
        services.AddSingleton<ITerminalUpdateFiles, TerminalUpdateFiles>();
        services.AddSingleton<IServerProbe, ServerProbe>();

        // Returns the same collection so that calls can be chained.
        return services;
    }
}
