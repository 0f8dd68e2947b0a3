using Microsoft.AspNetCore.SignalR.Client;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Jalnovo.Infrastructure.Persistence;

namespace Jalnovo.Tests.Api;

/// <summary>
/// JalnovoServer in-process, as the README command starts it, on a PostgreSQL database of its own (migrated and
/// seeded at start) and a folder of its own for data, logs and the setup token. Dropped afterwards.
/// </summary>
public sealed class Server : WebApplicationFactory<Jalnovo.Api.Program>
{
    public readonly string Folder = Directory.CreateTempSubdirectory("jalnovo-server-").FullName;

    public readonly string Connection = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("JALNOVO_TEST_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres")
    { Database = "jalnovo_test_" + Guid.NewGuid().ToString("N") }.ConnectionString;

    public string TokenFile => Path.Combine(Folder, "setup-token.txt");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Jalnovo", Connection);
        builder.UseSetting("Jalnovo:DataDirectory", Path.Combine(Folder, "data"));
        builder.UseSetting("Jalnovo:BackupDirectory", Path.Combine(Folder, "backups"));
        builder.UseSetting("Jalnovo:LogDirectory", Path.Combine(Folder, "logs"));
        builder.UseSetting("Jalnovo:SetupTokenFile", TokenFile);
        builder.UseSetting("Jalnovo:Printing:Transport", "File");
        builder.UseSetting("Jalnovo:Printing:OutputDirectory", Path.Combine(Folder, "print-output"));
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await using var db = new PostgresJalnovoDbContext(new DbContextOptionsBuilder<PostgresJalnovoDbContext>().UseNpgsql(Connection).Options);
        await db.Database.EnsureDeletedAsync();
        Directory.Delete(Folder, true);
    }

    /// <summary>Goes through the setup wizard as its owner does, with the 30-day trial, and returns the
    /// admin site's client signed in as that owner. <paramref name="host"/>: this server started with other
    /// settings or services (WithWebHostBuilder), on the same database and folder.</summary>
    public async Task<HttpClient> SetUp(string business = "Mama Oliech Bar", WebApplicationFactory<Jalnovo.Api.Program>? host = null)
    {
        var wizard = (host ?? this).CreateClient();
        await Ok(wizard.PostAsJsonAsync("/api/setup/unlock", new { token = File.ReadAllText(TokenFile).Trim() }));
        await Ok(wizard.PutAsJsonAsync("/api/setup/business", new
        {
            name = business, type = "Bar", address = "Kisumu", phone = "0700 000000", vatRate = 16, currency = "KES", timeZone = "Africa/Nairobi",
        }));
        await Ok(wizard.PostAsJsonAsync("/api/setup/steps/business/done", new { summary = business }));
        await Ok(wizard.PostAsJsonAsync("/api/setup/admin", new
        {
            fullName = "Akinyi Odhiambo", userName = "akinyi", password = "tusker-baridi-2026", pin = "2580", pinAgain = "2580",
        }));
        await Ok(wizard.PostAsync("/api/setup/licence/trial", null));
        await Ok(wizard.PostAsync("/api/setup/finish", null));
        return wizard;
    }

    /// <summary>Pairs a new terminal as a till and an admin do it; returns the till's client (device token set)
    /// and the terminal's id.</summary>
    public async Task<(HttpClient Till, Guid TerminalId)> Pair(HttpClient admin, string name, WebApplicationFactory<Jalnovo.Api.Program>? host = null)
    {
        var till = (host ?? this).CreateClient();
        var started = await Json(till.PostAsync("/api/terminals/pairing", null));
        await Ok(admin.PostAsJsonAsync("/api/admin/terminals/pair", new { code = started.GetProperty("code").GetString(), newTerminalName = name }));
        var claim = await Json(till.PostAsJsonAsync("/api/terminals/pairing/claim",
            new { pairingId = started.GetProperty("pairingId").GetGuid(), secret = started.GetProperty("secret").GetString() }));
        till.DefaultRequestHeaders.Add("X-Device-Token", claim.GetProperty("deviceToken").GetString());
        return (till, claim.GetProperty("terminalId").GetGuid());
    }

    /// <summary>Adds a person in one of the built-in roles (waiter, cashier, supervisor) with a starting PIN; a role
    /// that signs in to the admin site (supervisor) needs an admin password of 10 characters or more.</summary>
    public static async Task<Guid> Staff(HttpClient admin, string name, string role, string pin, string adminPassword = "")
    {
        var grid = await Json(admin.GetAsync("/api/admin/permissions"));
        var roleId = grid.GetProperty("roles").EnumerateArray().First(r => r.GetProperty("systemKey").GetString() == role).GetProperty("id").GetGuid();
        var saved = await Json(admin.PostAsJsonAsync("/api/admin/staff", new { name, roleId, startingPin = pin, adminPassword }));
        return saved.GetProperty("member").GetProperty("id").GetGuid();
    }

    /// <summary>Signs in with a PIN on a paired till; returns a client carrying the till's device token and the session.</summary>
    public async Task<HttpClient> SignIn(HttpClient till, string pin, WebApplicationFactory<Jalnovo.Api.Program>? host = null)
    {
        var login = await Json(till.PostAsJsonAsync("/api/auth/pin", new { pin }));
        var client = (host ?? this).CreateClient();
        client.DefaultRequestHeaders.Add("X-Device-Token", till.DefaultRequestHeaders.GetValues("X-Device-Token"));
        client.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("token").GetString());
        return client;
    }

    /// <summary>A live-event hub connection as a till (device token) or a signed-in client opens it.</summary>
    public HubConnection Hub(string? deviceToken = null, string? sessionToken = null, WebApplicationFactory<Jalnovo.Api.Program>? host = null) =>
        new HubConnectionBuilder()
            .WithUrl(new Uri(ClientOptions.BaseAddress, $"/api/live?device={deviceToken}&access_token={sessionToken}"), o =>
            {
                o.HttpMessageHandlerFactory = _ => (host ?? this).Server.CreateHandler();
                o.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
            })
            .Build();

    public static async Task<System.Text.Json.JsonElement> Json(Task<HttpResponseMessage> call) =>
        await (await Ok(call)).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();

    public static async Task<HttpResponseMessage> Ok(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: " +
            $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return response;
    }
}
