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
    /// admin site's client signed in as that owner.</summary>
    public async Task<HttpClient> SetUp(string business = "Mama Oliech Bar")
    {
        var wizard = CreateClient();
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

    public static async Task<HttpResponseMessage> Ok(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: " +
            $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return response;
    }
}
