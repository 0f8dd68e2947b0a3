using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Ledger;

namespace Jalnovo.Application.Cash;

/// <summary>The shift's ledger story. A shift only earns a second debit on close; an
/// opening float, a paid-out and a cash drop earn one the moment they're taken.</summary>
public static class ShiftPosting
{
    /// <summary>
    /// Every entry here carries this source type; floats and closes key on the shift id, movements
    /// on the movement id.
    /// </summary>
    public const string SourceType = "Shift";

    /// <summary>The float that opened the drawer: cash out of the safe, into the till.</summary>
    public static JournalEntryDraft? Float(CashierShift shift, DateTimeOffset now) =>
        shift.OpeningFloat <= 0 ? null
        : new JournalEntryDraft(now, "Opening float", SourceType, shift.Id.ToString(),
            [JournalLineDraft.Dr("CASH", shift.OpeningFloat, "Float into the drawer"),
             JournalLineDraft.Cr("SAFE", shift.OpeningFloat, "Float from the safe")],
            WorkPeriodId: shift.WorkPeriodId, ShiftId: shift.Id);

    /// <summary>A drop or a paid-out. The drawer is money being moved; only a paid-out is a
    /// <i>cost</i>, and only a cost is categorised.</summary>
    public static JournalEntryDraft Movement(CashierShift shift, DrawerMovement m, DateTimeOffset now) =>
        m.Kind switch
        {
            DrawerMovementKind.Drop => new JournalEntryDraft(now, "Cash drop", SourceType, m.Id.ToString(),
                [JournalLineDraft.Dr("SAFE", m.Amount, "Dropped to the safe"),
                 JournalLineDraft.Cr("CASH", m.Amount, "From the drawer")],
                WorkPeriodId: shift.WorkPeriodId, ShiftId: shift.Id),
            _ => new JournalEntryDraft(now, "Pay out · " + m.CategoryName, SourceType, m.Id.ToString(),
                [JournalLineDraft.Dr("EXPENSES", m.Amount, m.CategoryName ?? "Other", m.CategoryId),
                 JournalLineDraft.Cr("CASH", m.Amount, "Paid from the drawer")],
                WorkPeriodId: shift.WorkPeriodId, ShiftId: shift.Id),
        };

    /// <summary>The close of the shift: the difference against what the drawer can't explain,
    /// and the count that went back to the safe.</summary>
    public static JournalEntryDraft? Close(CashierShift shift, decimal counted, decimal difference,
        DateTimeOffset now)
    {
        // Each branch adds a matched debit and credit of equal amount, so the entry balances
        // whatever mix of lines it ends up with.
        var lines = new List<JournalLineDraft>();
        // A negative difference is a shortfall; it is negated so both lines carry a positive
        // amount, e.g. difference -12.50 posts 12.50 to CASH_OVER_SHORT and out of CASH.
        if (difference < 0)
        {
            lines.Add(JournalLineDraft.Dr("CASH_OVER_SHORT", -difference, "Cash short"));
            lines.Add(JournalLineDraft.Cr("CASH", -difference, "Cash short"));
        }
        else if (difference > 0)
        {
            // Cash over raises CASH and credits CASH_OVER_SHORT; a zero difference posts neither
            // pair.
            lines.Add(JournalLineDraft.Dr("CASH", difference, "Cash over"));
            lines.Add(JournalLineDraft.Cr("CASH_OVER_SHORT", difference, "Cash over"));
        }

        // The counted amount is moved back to the safe after the over/short pair, so CASH is
        // adjusted to the count before it is emptied.
        if (counted > 0)
        {
            lines.Add(JournalLineDraft.Dr("SAFE", counted, "Drawer to the safe"));
            lines.Add(JournalLineDraft.Cr("CASH", counted, "Drawer to the safe"));
        }

        // With no difference and nothing counted there is nothing to post, so no entry is
        // returned.
        return lines.Count == 0 ? null
            : new JournalEntryDraft(now, "Cash-up", SourceType, shift.Id.ToString(), lines,
                WorkPeriodId: shift.WorkPeriodId, ShiftId: shift.Id);
    }
}
