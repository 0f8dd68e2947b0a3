using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;

namespace Jalnovo.Application.Printers;

// The decisions the owner makes about a slip that will not print:
// tried once more, sent to another printer, or written off. Each is
// audited.
public sealed class PrintJobActions(
    IJalnovoDb db, PrinterAdmin admin,
    IAuditLog audit, TimeProvider clock)
{
    public async Task Retry(Guid jobId, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        var job = await Failed(jobId, ct);
        // Requeue is stamped with the clock's current time.
        job.Requeue(clock.GetUtcNow());
        audit.Write(new AuditRecord(
            "print.job_retried", "PrintJob", job.Id.ToString(), null,
            new { Kind = job.Kind },
            grant.ApprovedByUserId));
        await db.SaveChangesAsync(ct);
    }

    // Every failed job on one printer goes back into the queue; the
    // count tells the owner how many were released.
    public async Task<int> RetryAll(Guid printerId, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        // Tracked, because each job is changed and saved.
        var jobs = await db.PrintJobs
            .Where(j => j.PrinterId == printerId
                && j.Status == PrintJobStatus.Failed)
            .ToListAsync(ct);
        foreach (var job in jobs)
            job.Requeue(clock.GetUtcNow());
        // One audit record covers the batch, and it is written even when no job was failed, giving
        // a count of zero.
        audit.Write(new AuditRecord(
            "print.jobs_retried", "Printer", printerId.ToString(), null,
            new { Count = jobs.Count }, grant.ApprovedByUserId));
        await db.SaveChangesAsync(ct);
        return jobs.Count;
    }

    public async Task Redirect(
        Guid jobId, RedirectRequest request, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        var job = await Failed(jobId, ct);
        // The owner chooses the target from the active printers; the
        // job is requeued there.
        var target = await db.Printers
            .FirstOrDefaultAsync(
                p => p.Id == request.PrinterId && p.Active, ct)
            ?? throw new DomainException("Choose an active printer.");
        // Kept before it changes, for the audit's before view.
        var from = job.PrinterId;
        // The target can be the same printer the job failed on; it is then requeued there.
        job.PrinterId = target.Id;
        job.Requeue(clock.GetUtcNow());
        audit.Write(new AuditRecord(
            "print.job_redirected", "PrintJob", job.Id.ToString(),
            new { PrinterId = from }, new { PrinterId = target.Id, target.Name },
            grant.ApprovedByUserId));
        await db.SaveChangesAsync(ct);
    }

    // The owner has decided this slip will not be printed. The job
    // stays as the record, with the reason, but leaves the queue.
    public async Task Discard(
        Guid jobId, DiscardRequest request, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        var reason = (request.Reason ?? "").Trim();
        // Two characters or fewer after trimming is treated as no reason. This is checked before
        // the job is loaded, so a missing reason wins over a missing job.
        if (reason.Length < 3)
            throw new DomainException(
                "Say why this slip is being discarded.");
        var job = await Failed(jobId, ct);
        // Discard does not requeue, so the job keeps its attempts and last error.
        job.Status = PrintJobStatus.Discarded;
        job.DiscardReason = reason;
        audit.Write(new AuditRecord(
            "print.job_discarded", "PrintJob", job.Id.ToString(),
            new { Status = nameof(PrintJobStatus.Failed) },
            new
            {
                Status = nameof(PrintJobStatus.Discarded), Reason = reason,
                job.Kind, job.TicketId
            },
            grant.ApprovedByUserId));
        await db.SaveChangesAsync(ct);
    }

    // Only a failed job can be retried, moved or discarded.
    private async Task<PrintJob> Failed(Guid jobId, CancellationToken ct)
    {
        // Loaded tracked so the caller's changes are saved by SaveChangesAsync.
        var job = await db.PrintJobs.FirstOrDefaultAsync(
            j => j.Id == jobId, ct) ?? throw new NotFoundException(
            "Print job not found.");
        if (job.Status != PrintJobStatus.Failed) throw new ConflictException(
            "Only failed jobs can be retried, moved or discarded.");
        return job;
    }
}
