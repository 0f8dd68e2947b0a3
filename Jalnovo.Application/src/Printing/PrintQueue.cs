using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Application.Printing;

/// <summary>
/// Puts a job on the queue.
/// </summary>
/// <remarks>
/// This is also where a training session gets stamped, and where a job is timestamped.
/// </remarks>
public sealed class PrintQueue
{
    /// <summary>Creates an instance.</summary>
    public PrintQueue(IJalnovoDb db, TimeProvider clock, ICurrentSession? session = null)
    {
        _db = db;
        _clock = clock;
        _session = session;
        // MinValue lets the first job take the clock as it is, since any real time is later.
        _last = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Queues a document. Returns the job so the caller can show "waiting for printer"
    /// against it.
    /// </summary>
    /// <param name="document">The receipt, already built.</param>
    /// <param name="label">An attendance chip's display name, or a drawer number.</param>
    /// <param name="reprint">Marks the job as a copy rather than an original.</param>
    public PrintJob Enqueue(
        Printer printer,
        PrintJobKind kind,
        PrintDocument document,
        Guid? ticketId = null,
        string? label = null,
        bool reprint = false)
    {
        // The banner is added here, after the document was built, so every caller's receipt gets
        // it in training without building it differently.
        if (_db.TrainingMode)
        {
            document = ReceiptBuilder.MarkTraining(document);
        }

        // Jobs are returned in CreatedAt order and remembered by id, so two in the same
        // tick would come back in an arbitrary order.
        var now = _clock.GetUtcNow();
        // Equal or earlier clock readings are nudged 1 ms past the last one, so CreatedAt is
        // strictly increasing within this instance, even if the clock steps back.
        if (now <= _last)
        {
            now = _last.AddMilliseconds(1);
        }

        _last = now;

        var job = new PrintJob
        {
            PrinterId = printer.Id,
            Kind = kind,
            Content = document.EscPos,
            TextPreview = document.Text,
            CreatedAt = now,
            NextAttemptAt = now,
            TicketId = ticketId,
            CreatedByUserId = _session?.User?.UserId,
            Label = label,
            IsReprint = reprint,
        };

        // The job is only added to the context here; nothing is saved until the caller saves.
        _db.PrintJobs.Add(job);

        return job;
    }

    private readonly IJalnovoDb _db;
    private readonly TimeProvider _clock;

    private readonly ICurrentSession? _session;
    private DateTimeOffset _last;
}
