using System.Text.RegularExpressions;
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

/// <summary>A payment against a ticket. More than one can be taken while the ticket is open.</summary>
public partial class Payment : Entity, ITrainingData
{
    public bool IsTraining { get; set; }

    /// <summary>
    /// Matches the ten characters CleanMpesaCode checks for.
    /// </summary>
    public const int MpesaCodeLength = 10;
    public const int MaxReferenceLength = 40;

    public required Guid TicketId { get; set; }

    /// <summary>
    /// Only Removed status takes a payment out of the totals; its type never does.
    /// </summary>
    public required PaymentType Type { get; set; }

    /// <summary>The amount paid.</summary>
    public decimal Amount { get; set; }

    /// <summary>The amount handed over in cash. More than <see cref="Amount"/> when there was change to give.</summary>
    public decimal? Tendered { get; set; }

    /// <summary>What was given back in change. Stored, so the figure shown on the bill is the figure that
    /// was shown to the customer.</summary>
    public decimal? Change { get; set; }

    public string MpesaCode { get; set; }
    public string CardReference { get; set; }

    /// <summary>Who took it.</summary>
    public required Guid TakenByUserId { get; set; }

    /// <summary>Who brought it.</summary>
    public required Guid BroughtByUserId { get; set; }
    public required Guid TerminalId { get; set; }
    public required Guid WorkPeriodId { get; set; }

    /// <summary>The cashier's shift, for the reconciliation that counts by people rather than by work period.</summary>
    public Guid? ShiftId { get; set; }

    public DateTimeOffset TakenAt { get; set; }
    public PaymentStatus Status { get; set; } = PaymentStatus.Pending;

    /// <summary>Kept, rather than deleting, so the removal stays on record.</summary>
    public DateTimeOffset? RemovedAt { get; set; }
    public Guid? RemovedByUserId { get; set; }

    /// <summary>Whether this counts towards what has been paid. A <see cref="PaymentStatus.Removed"/> payment is a record
    /// of one taken by mistake, and is left out of what the customer has paid.</summary>
    public bool Counts => Status != PaymentStatus.Removed;

    /// <summary>Trims the code, upper-cases it, and checks it has the right shape: ten letters or digits.
    /// Returns null if the shape is wrong.</summary>
    public static string CleanMpesaCode(string code)
    {
        // A null or blank code cleans to an empty string, which fails the match and gives null.
        var trimmed = (code ?? "").Trim().ToUpperInvariant();
        return MpesaCodeShape().IsMatch(trimmed) ? trimmed : null;
    }

    /// <summary>
    /// A code in lower case still matches, because it is upper-cased before the test.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]{10}$")]
    private static partial Regex MpesaCodeShape();
}
