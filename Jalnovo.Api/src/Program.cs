using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Jalnovo.Api.Auth;
using Jalnovo.Api.Endpoints;
using Jalnovo.Api.Live;
using Jalnovo.Api.Platform;
using Jalnovo.Application;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Setup;
using Jalnovo.Application.Updates;
using Jalnovo.Infrastructure;
using Jalnovo.Infrastructure.Legacy;
using Jalnovo.Infrastructure.Persistence;
using Jalnovo.Infrastructure.Seeding;

namespace Jalnovo.Api;

/// <summary>JalnovoServer: the point-of-sale server. <c>JalnovoServer reset-admin</c> prints a one-hour code
/// that lets the owner set a new admin password at /api/setup/recover.</summary>
public partial class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The word is removed before Build, so the host's command-line configuration sees only the
        // other arguments.
        var resetAdmin = args.Contains("reset-admin");
        var app = Build(args.Where(a => a != "reset-admin").ToArray());

        if (resetAdmin)
        {
            await using var scope = app.Services.CreateAsyncScope();
            // The database is migrated here because this path never calls RunAsync, so StartupWork
            // does not run.
            await scope.ServiceProvider.GetRequiredService<JalnovoDbContext>().Database.MigrateAsync();
            try
            {
                Console.WriteLine("Admin recovery code (valid for one hour): " +
                    await scope.ServiceProvider.GetRequiredService<AdminRecovery>().Issue(default));
                return 0;
            }
            catch (ConflictException refused)
            {
                // A refused recovery prints its message to stderr and exits with code 1.
                Console.Error.WriteLine(refused.Message);
                return 1;
            }
        }
        await app.RunAsync();
        return 0;
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        LegacyNames.ApplyToConfiguration(builder.Configuration);
        var root = builder.Environment.ContentRootPath;
        // Legacy names are applied first, so the data directory is read under its current key. If
        // it is not set, "data" is used.
        LegacyNames.CopyOldDataDirectory(builder.Configuration["Jalnovo:DataDirectory"] ?? "data", root);

        // A relative log directory resolves against the content root, not against the working
        // directory.
        builder.Logging.AddProvider(new DailyFileLoggerProvider(
            Path.GetFullPath(builder.Configuration["Jalnovo:LogDirectory"] ?? "logs", root), TimeProvider.System));

        var services = builder.Services;
        // Both before AddApplication, which only adds them when the host hasn't.
        services.AddSingleton(new LicenceOptions(AcceptTestKey: false));
        services.AddSingleton(new DevelopmentHost(builder.Environment.IsDevelopment()));
        // Started before the infrastructure's background services, which need the migrated database.
        services.AddHostedService<StartupWork>();
        services.AddApplication();
        services.AddInfrastructure(builder.Configuration);

        services.AddHttpContextAccessor();
        services.AddScoped<CurrentSession>();
        // One CurrentSession per request serves both interfaces.
        services.AddScoped<ICurrentSession>(sp => sp.GetRequiredService<CurrentSession>());
        services.AddScoped<IApprovalTokenSource>(sp => sp.GetRequiredService<CurrentSession>());
        services.AddJalnovoAuthentication();
        services.AddSignalR();
        services.AddSingleton<IPosEvents, HubEvents>();
        services.AddSingleton<ITerminalPrintChannel, HubPrintChannel>();
        services.AddSingleton<IUpdateInstaller, BundleInstaller>();

        services.ConfigureHttpJsonOptions(o =>
        {
            foreach (var converter in Json.Options.Converters) o.SerializerOptions.Converters.Add(converter);
            // Null properties are written rather than left out, so a blanked field still appears
            // as null.
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.Never;
        });
        services.AddCors(o => o.AddPolicy("TerminalApp", p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
        // A server update package can be up to 600 MB.
        services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 600L * 1024 * 1024);

        var app = builder.Build();
        // Order matters here. Errors.Handle is outermost and catches whatever a later step throws,
        // including the rethrow from Idempotency. Gates refuses before routing.
        app.Use(Errors.Handle);
        app.Use(Gates.Check);
        app.UseRouting();
        app.UseCors();
        app.Use(CurrentSession.ResolveDevice);
        app.UseAuthentication();
        app.UseAuthorization();
        // Idempotency runs after authentication, so the session knows the caller, and after
        // routing, so the endpoint metadata is available.
        app.Use(Idempotency.Run);

        app.MapAuthEndpoints();
        app.MapBackupEndpoints();
        app.MapDayEndpoints();
        app.MapLicenceEndpoints();
        app.MapMenuEndpoints();
        app.MapMoneyEndpoints();
        app.MapPermissionEndpoints();
        app.MapPrinterEndpoints();
        app.MapReportEndpoints();
        app.MapSettingsEndpoints();
        app.MapSetupEndpoints();
        app.MapStaffEndpoints();
        app.MapStockEndpoints();
        app.MapSystemEndpoints();
        app.MapTerminalEndpoints();
        app.MapTicketEndpoints();
        app.MapUpdateEndpoints();
        app.MapHub<PosHub>(PosHub.Path);

        // Warnings gathered while applying legacy names are logged here, once a logger exists.
        foreach (var warning in LegacyNames.TakeWarnings()) app.Logger.LogWarning("{Warning}", warning);
        return app;
    }

    /// <summary>Runs <see cref="Start"/> as the server starts, before it takes requests.</summary>
    private sealed class StartupWork(IServiceScopeFactory scopes) : IHostedService
    {
        public async Task StartAsync(CancellationToken ct)
        {
            await using var scope = scopes.CreateAsyncScope();
            await Start(scope.ServiceProvider, ct);
        }

        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>Brings the database to the current schema, seeds what a first boot needs, and opens the
    /// server if setup is finished; while it isn't, prints the setup token.</summary>
    private static async Task Start(IServiceProvider services, CancellationToken ct)
    {
        var db = services.GetRequiredService<JalnovoDbContext>();
        await db.Database.MigrateAsync(ct);
        await services.GetRequiredService<Seeder>().Run(ct);
        var inProgress = await SetupFlow.InProgress(db, ct);
        // Gates reads this flag on every request. The server is opened only when no setup is in
        // progress.
        services.GetRequiredService<SetupGate>().Set(!inProgress);
        // If EnsureToken returns null, nothing is printed.
        if (inProgress && await services.GetRequiredService<SetupFlow>().EnsureToken(ct) is { } token)
            Console.WriteLine($"Setup token: {token}  (also in {services.GetRequiredService<ISetupTokenFile>().Path})");
    }
}
