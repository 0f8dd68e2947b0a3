using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Platform;

/// <summary>
/// One remembered request, keyed by the caller's Idempotency-Key and scoped to the caller — a retried
/// request gets the same response back instead of running twice, exactly what a double-tap or a queued
/// ERP write-back should and shouldn't do. Rows are swept after <see cref="Lifetime"/>.
/// </summary>
public class IdempotencyRecord : Entity
{
    /// <summary>How long a record is kept.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

    public string Key { get; set; } = "";
    /// <summary>
    /// Records are scoped per caller, so two callers that choose the same Key don't collide.
    /// </summary>
    public string Caller { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string RequestHash { get; set; } = "";

    // The captured response, replayed verbatim on a retry.
    public bool Completed { get; set; }
    public bool Ran { get; set; }
    public int ResponseStatus { get; set; }
    public string? ResponseContentType { get; set; }
    public string? ResponseBody { get; set; }

    /// <summary>
    /// The record is due for sweeping once it is older than CreatedAt plus Lifetime, which is 24 h.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
}
