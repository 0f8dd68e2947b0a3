using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Money;

/// <summary>
/// The one envelope the bank statement, the internal ledger and the ERP
/// export all reconcile against: one row per thing that touched a till,
/// wallet or bank. Free text is bounded here rather than trusted to
/// whatever the client sends.
///
/// Mutable until Posted. A posted document is final: only the reversal
/// (storno) may undo it, with its own status and audit.
/// </summary>
public class MoneyDocument : VersionedEntity
{
    /// <summary>Maximum length of the short text fields.</summary>
    public const int MaxTextLength = 120;

    /// <summary>Maximum length of a note.</summary>
    public const int MaxNoteLength = 300;

    public MoneyDocumentKind Kind { get; set; }
    /// <summary>
    /// Once Posted, the document is final. Undoing it goes through ReversalStatus, and IsStanding
    /// reads both statuses together.
    /// </summary>
    public MoneyDocumentStatus Status { get; set; }

    /// <summary>The chosen business day — not the server clock at save time.</summary>
    public DateOnly BusinessDate { get; set; }

    public decimal Amount { get; set; }

    /// <summary>Money an account/processor keeps for itself — the checkout fee on a payment.</summary>
    public decimal Fee { get; set; }

    // Endpoint accounts.
    public MoneyAccount? From { get; set; }
    public MoneyAccount? To { get; set; }

    /// <summary>The document's category.</summary>
    public Guid? CategoryId { get; set; }
    public Guid? SupplierId { get; set; }
    public string? Payee { get; set; }

    /// <summary>Cheque number, transfer reference, external bill number.</summary>
    public string? Reference { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// This refers to a StoredFile. A document is the only thing that references such a file.
    /// </summary>
    public Guid? AttachmentFileId { get; set; }

    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    /// <summary>
    /// This stays null until the document is posted. From then on the fields above are final, and
    /// corrections go through the reversal fields below.
    /// </summary>
    public DateTimeOffset? PostedAt { get; set; }
    public string? RejectNote { get; set; }
    public Guid? JournalEntryId { get; set; }

    // Reversal (storno): its own status, who asked, who approved, and the entry it produced.
    public MoneyDocumentStatus? ReversalStatus { get; set; }
    public string? ReversalReason { get; set; }
    public Guid? ReversalRequestedByUserId { get; set; }
    /// <summary>
    /// The requester and the approver are recorded separately. IsStanding stays true until
    /// ReversalStatus reaches Posted, not when a reversal is merely requested.
    /// </summary>
    public Guid? ReversalApprovedByUserId { get; set; }
    public DateTimeOffset? ReversedAt { get; set; }
    public Guid? ReversalEntryId { get; set; }

    /// <summary>
    /// True while the document is posted and its reversal is not.
    /// </summary>
    public bool IsStanding => Status == MoneyDocumentStatus.Posted && ReversalStatus != MoneyDocumentStatus.Posted;

    /// <summary>
    /// Deliveries charged on this document.
    /// </summary>
    public List<Guid> DeliveryIds { get; set; } = [];

    /// <summary>Per-account opening lines of an opening-balance document.</summary>
    public List<OpeningLine> OpeningLines { get; set; } = [];
}

/// <summary>
/// One per-account line of an opening-balance document — wallet/plastic
/// float, bank balance, supplier opening balance. <see cref="SupplierId"/> is
/// the supplier referenced by a payable line.
/// </summary>
public sealed record OpeningLine(MoneyAccount? Account, Guid? SupplierId, decimal Amount);
