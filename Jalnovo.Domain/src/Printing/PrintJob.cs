using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;

namespace Jalnovo.Domain.Printing;

/// <summary>
/// One printed piece of paper, held server-side so it's printable and reprintable from anywhere and
/// can be retried without a device. It's rendered content, not an aggregate — minimal state and small
/// behaviour only.
/// </summary>
public class PrintJob : Entity
{
    /// <summary>Stop retrying after this many failed attempts (the job goes to <see cref="PrintJobStatus.Failed"/>).</summary>
    public const int MaxAttempts = 4;

    public Guid PrinterId { get; set; }
    public Printer Printer { get; set; } = null!;

    public PrintJobKind Kind { get; set; }
    public PrintJobStatus Status { get; set; }

    /// <summary>The device's raw output stream — what it must physically emit (ESC/POS bytes).</summary>
    public byte[] Content { get; set; } = [];

    /// <summary>The same receipt as text, for the review surfaces (and as a readable transcript).</summary>
    public string TextPreview { get; set; } = "";

    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Requeue sets this to now, making the job due at once. A failure that isn't the last pushes
    /// it back by Backoff.
    /// </summary>
    public DateTimeOffset NextAttemptAt { get; set; }
    public DateTimeOffset? SentAt { get; set; }

    public Guid? TicketId { get; set; }
    public Guid? CreatedByUserId { get; set; }

    /// <summary>Short human label shown on the kitchen / bar indicators (e.g. "Kitchen · 2 items").</summary>
    public string? Label { get; set; }

    /// <summary>True when the job is a later print of something already printed, so the review
    /// lists can tell the first print from later prints.</summary>
    public bool IsReprint { get; set; }

    /// <summary>When the slip was cleared from the printer.</summary>
    public DateTimeOffset? SlipClearedAt { get; set; }

    /// <summary>Why a finished slip was thrown away. Null otherwise.</summary>
    public string? DiscardReason { get; set; }

    /// <summary>Puts the job back in line for its printer (a reprint). Attempts are cleared —
    /// reprinting is the person's considered move, not another retry; if it also fails, the next
    /// failure weighs in fresh against the ladder.</summary>
    public void Requeue(DateTimeOffset now)
    {
        Status = PrintJobStatus.Queued;
        Attempts = 0;
        // Only the status, the count and the due time reset. LastError and SentAt keep their
        // previous values.
        NextAttemptAt = now;
    }

    /// <summary>Wait before attempt <paramref name="attemptsSoFar"/>+1: 2 s, 4 s, 8 s, 16 s (capped by
    /// the attempt count in the service).</summary>
    public static TimeSpan Backoff(int attemptsSoFar) => TimeSpan.FromSeconds(Math.Pow(2, attemptsSoFar));

    public void MarkSent(DateTimeOffset now)
    {
        // A successful send counts as an attempt, so Attempts is the total number of tries,
        // including the one that worked.
        Attempts++;
        Status = PrintJobStatus.Sent;
        SentAt = now;
        // This clears any failure from earlier attempts, so a sent job shows no stale error.
        LastError = null;
    }

    /// <summary>Records a failed attempt; returns true when this was the last one (now <see cref="PrintJobStatus.Failed"/>).</summary>
    public bool MarkAttemptFailed(string error, DateTimeOffset now)
    {
        Attempts++;
        LastError = error;
        // On the fourth failure the job becomes Failed and no new due time is set.
        if (Attempts >= MaxAttempts)
        {
            Status = PrintJobStatus.Failed;
            return true;
        }
        // Attempts has already been incremented here. The first failure waits 2 s, the second 4 s
        // and the third 8 s.
        NextAttemptAt = now + Backoff(Attempts);
        return false;
    }
}
