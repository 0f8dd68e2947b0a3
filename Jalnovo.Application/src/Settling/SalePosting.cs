using Jalnovo.Domain.Common;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Settling;

/// <summary>
/// What settling a ticket books to the ledger: the payments taken, the sales and VAT by the
/// rate each line was sold at, and any rounding.
///
/// VAT is read from the rate and exemption stored on each line, so the entry books what the
/// receipt charged.
/// </summary>
public static class SalePosting
{
    /// <summary>
    /// Marks the journal entry's source, alongside the ticket id, as coming from a settled sale.
    /// </summary>
    public const string SourceType = "Sale";

    /// <param name="shiftId">
    /// The cashier's shift if they're on one. When null, the ticket's settled shift goes on the
    /// entry instead.
    /// </param>
    public static JournalEntryDraft? Draft(
        Ticket ticket, IReadOnlyList<Payment> payments, Guid workPeriodId, DateTimeOffset now, Guid? shiftId = null)
    {
        var narration = $"Receipt {ticket.ReceiptNumber} · Ticket #{ticket.Number}";
        var lines = new List<JournalLineDraft>();

        // Zero and negative amounts add no line, so a payment type that wasn't used never appears
        // in the entry.
        void Debit(string account, decimal amount, string text)
        { if (amount > 0) { lines.Add(JournalLineDraft.Dr(account, amount, text)); } }

        void Credit(string account, decimal amount, string text)
        { if (amount > 0) { lines.Add(JournalLineDraft.Cr(account, amount, text)); } }

        // Each payment type is summed into a single debit; for example, two cash payments of 300
        // and 200 make one CASH debit of 500.
        Debit("CASH",          payments.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount), "Cash");
        Debit("MPESA",         payments.Where(p => p.Type == PaymentType.Mpesa).Sum(p => p.Amount), "M-Pesa");
        Debit("CARD_CLEARING", payments.Where(p => p.Type == PaymentType.Card).Sum(p => p.Amount), "Card");

        // Sales broken out by the rate each line was sold at. Exempt lines are their own stream
        // so the VAT return can see what had no VAT, instead of it disappearing into a 0.
        foreach (var byRate in ticket.Lines.Where(l => l.Counts)
            .GroupBy(l => new { l.VatRate, l.VatExempt }).OrderByDescending(g => g.Key.VatRate))
        {
            // The group key includes the exemption flag, so exempt lines and 0% lines stay
            // separate even when their rate is the same.
            var label = byRate.Key.VatExempt ? "VAT exempt" : $"VAT {byRate.Key.VatRate:0.##}%";
            Credit("SALES", byRate.Sum(l => l.Net), $"Sales · {label}");
            Credit("VAT_PAYABLE", byRate.Sum(l => l.Vat), label);
        }

        // Rounding is booked as a gain or loss rather than quietly folded into a sale, so the
        // totals still add up.
        Credit("ROUNDING",     ticket.RoundingAmount, "Rounding");
        // Only one of these two lines is ever added: a positive rounding is credited, a negative
        // one is debited as its absolute value.
        Debit("ROUNDING",      -ticket.RoundingAmount, "Rounding");

        CostOfSales(ticket, lines);

        // A ticket with nothing to book returns null, and the caller posts nothing.
        return lines.Count is 0
            ? null
            : new JournalEntryDraft(now, narration, SourceType, ticket.Id.ToString(),
                lines, workPeriodId, ShiftId: shiftId ?? ticket.SettledShiftId);
    }

    private static void CostOfSales(Ticket ticket, List<JournalLineDraft> lines) { }
}
