/*
 * Runs the print queue and the print processor against a PostgreSQL database of the test's own,
 * migrated in InitializeAsync and dropped in DisposeAsync. Every context from Db() carries the one
 * PrintWakeUp interceptor, so a save in any context sets the signal that the test checks with a
 * zero wait. The class is also the IPosEvents sink and records each event as its name and payload
 * text. PrintOnce queues and saves a job in one context, runs one processor pass in a second, and
 * reads the outcome back in a third, so every assertion sees what reached the database.
 */
using System.Net;
using System.Net.Sockets;
using Jalnovo.Application.Events;
using Jalnovo.Application.Printing;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;
using Jalnovo.Infrastructure;
using Jalnovo.Infrastructure.Persistence;
using Jalnovo.Infrastructure.Printing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Jalnovo.Tests.Infrastructure;

/// <summary>The print queue against a migrated PostgreSQL database of its own, as in DatabaseTests.</summary>
public sealed class PrintPipelineTests : IAsyncLifetime, IPosEvents
{
    /// <summary>
    /// Every clock in these tests returns this one instant, so SentAt, LastPrintedAt and
    /// NextAttemptAt can be compared exactly, for example a retry at Now plus 2 s.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The server comes from JALNOVO_TEST_POSTGRES, or a local default if it is unset, and the
    /// database name gets a fresh Guid, so each test instance migrates and drops a database no
    /// other test shares.
    /// </summary>
    private readonly string connection = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("JALNOVO_TEST_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres")
    { Database = "jalnovo_test_" + Guid.NewGuid().ToString("N") }.ConnectionString;
    /// <summary>
    /// Shared by every context that Db() builds, so the signal set by one context's save can be
    /// awaited directly by the test.
    /// </summary>
    private readonly PrintWakeUp wakeUp = new();
    /// <summary>
    /// Filled by IPosEvents.Publish, one string per event, in the order the events arrive.
    /// </summary>
    private readonly List<string> published = [];

    private PostgresJalnovoDbContext Db() =>
        new(new DbContextOptionsBuilder<PostgresJalnovoDbContext>().UseNpgsql(connection).AddInterceptors(wakeUp).Options);

    public async Task InitializeAsync() { await using var db = Db(); await db.Database.MigrateAsync(); }
    public async Task DisposeAsync() { await using var db = Db(); await db.Database.EnsureDeletedAsync(); }
    /// <summary>
    /// The payload is turned into text with its ToString, which for an anonymous object gives the
    /// "{ Id = …, Status = … }" form that the retry test expects.
    /// </summary>
    Task IPosEvents.Publish(string name, object payload, CancellationToken ct) { published.Add(name + " " + payload); return Task.CompletedTask; }

    /// <summary>
    /// GetUtcNow returns the same instant on every call, so no time passes during a test.
    /// </summary>
    private sealed class Clock : TimeProvider { public override DateTimeOffset GetUtcNow() => Now; }

    /// <summary>Queues one job for a printer at the address, saves it, and runs one pass of the processor.</summary>
    private async Task<(PrintJob Job, Printer Printer, DateTimeOffset? Next)> PrintOnce(string address, PrintingOptions? printing = null)
    {
        var printer = new Printer { Name = "Kitchen", ConnectionMode = PrinterConnection.Network9100, Address = address };
        await using (var db = Db())
        {
            db.Printers.Add(printer);
            // The printer is added in this same context before SaveChangesAsync, so the printer
            // and its job are stored in one save.
            new PrintQueue(db, new Clock()).Enqueue(printer, PrintJobKind.Test, new PrintDocument([0x1B, 0x40, (byte)'H', (byte)'i'], "Hi"));
            await db.SaveChangesAsync();
        }
        // A zero wait only succeeds if the save outside any transaction has already set the
        // wake-up signal.
        Assert.True(await wakeUp.Wait(TimeSpan.Zero, default));

        // When no PrintingOptions are passed, the default options are used, which is the network
        // path in the first two tests.
        var options = Options.Create(new JalnovoOptions { Printing = printing ?? new() });
        DateTimeOffset? next;
        // The processor gets a fresh context so that it loads the job from the database rather
        // than from entities tracked by the enqueue context.
        await using (var db = Db())
            next = await new PrintJobProcessor(db, [new Network9100Transport(options), new FilePrinterTransport(options)], options,
                new Clock(), this, NullLogger<PrintJobProcessor>.Instance).Run(default);
        // SingleAsync also checks that exactly one job and one printer exist after the pass.
        await using var check = Db();
        return (await check.PrintJobs.SingleAsync(), await check.Printers.SingleAsync(), next);
    }

    [Fact]
    public async Task A_queued_job_reaches_the_network_printer_and_is_marked_sent()
    {
        // Port 0 lets the system pick a free loopback port, which becomes the printer address.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        // The listener accepts one client and copies until the sender closes the connection, so
        // this task ends only after the transport has finished and closed its socket.
        var received = Task.Run(async () =>
        {
            using var client = await printer.AcceptTcpClientAsync();
            var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        });

        var (job, state, next) = await PrintOnce($"127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}");
        printer.Stop();

        Assert.Equal(new byte[] { 0x1B, 0x40, (byte)'H', (byte)'i' }, await received);
        // One attempt, marked Sent, with SentAt taken from the fixed clock.
        Assert.Equal((PrintJobStatus.Sent, 1, Now), (job.Status, job.Attempts, job.SentAt));
        Assert.Equal((PrinterStatus.Online, Now), (state.Status, state.LastPrintedAt));
        // No next time is returned because no job is left waiting for a retry.
        Assert.Null(next);
    }

    [Fact]
    public async Task An_unreachable_printer_fails_the_attempt_and_schedules_the_retry()
    {
        // The port is picked and then released, so nothing listens on it and the connection is
        // refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var (job, state, next) = await PrintOnce($"127.0.0.1:{port}");

        // After the first failed attempt, the job goes back to Queued with its next try 2 s after
        // Now, and Run returns that same time.
        Assert.Equal((PrintJobStatus.Queued, 1, Now.AddSeconds(2)), (job.Status, job.Attempts, job.NextAttemptAt));
        Assert.Equal(Now.AddSeconds(2), next);
        Assert.Contains($"127.0.0.1:{port}", job.LastError);
        Assert.Equal((PrinterStatus.Error, job.LastError), (state.Status, state.LastError));
        // Exactly one event is published, the printer's change to Error, with the printer's Id.
        Assert.Equal($"printer.status {{ Id = {state.Id}, Status = Error }}", Assert.Single(published));
    }

    [Fact]
    public async Task A_job_saved_inside_a_transaction_wakes_the_dispatcher_at_the_commit()
    {
        await using var db = Db();
        // No address is needed because no processor runs in this test.
        var printer = new Printer { Name = "Bar" };
        db.Printers.Add(printer);
        await using var transaction = await db.Database.BeginTransactionAsync();
        new PrintQueue(db, new Clock()).Enqueue(printer, PrintJobKind.Test, new PrintDocument([1], "1"));
        await db.SaveChangesAsync();
        // Inside an open transaction the save does not wake the dispatcher, and the signal only
        // comes once CommitAsync succeeds.
        Assert.False(await wakeUp.Wait(TimeSpan.Zero, default));
        await transaction.CommitAsync();
        Assert.True(await wakeUp.Wait(TimeSpan.Zero, default));
    }

    [Fact]
    public async Task The_file_transport_writes_every_job_when_printing_goes_to_files()
    {
        var folder = Path.Combine(Path.GetTempPath(), "jalnovo-print-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The address points at the usual network port, but the File transport mode sends the
            // job to the folder instead.
            var (job, _, _) = await PrintOnce("127.0.0.1:9100", new PrintingOptions { Transport = PrintTransportMode.File, OutputDirectory = folder });

            Assert.Equal(PrintJobStatus.Sent, job.Status);
            // The folder holds exactly one file, and its bytes equal the job's stored content.
            Assert.Equal(job.Content, await File.ReadAllBytesAsync(Assert.Single(Directory.GetFiles(folder))));
        }
        finally
        {
            // Deleted in finally so that a failed assertion still removes the folder.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
