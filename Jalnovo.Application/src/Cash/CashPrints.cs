/*
 * Loads the terminal's receipt printer and the business settings, lets the caller's builder render
 * the slip with a local-time converter, and queues the result as a cash-up job.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Cash;

/// <summary>Queues a drawer slip — the report of a cash-up — to the terminal's receipt
/// printer, if it has an active one.</summary>
public sealed class CashPrints(IJalnovoDb db, PrintQueue queue)
{
    public async Task<PrintJob?> Print(Guid terminalId, Func<SlipStyle, string, Func<DateTimeOffset, DateTimeOffset>, PrintDocument> build, CancellationToken ct)
    {
        // FirstAsync throws when no terminal has this id.
        var terminal = await db.Terminals.AsNoTracking().Include(t => t.ReceiptPrinter)
            .FirstAsync(t => t.Id == terminalId, ct);
        // A missing or inactive printer yields null, and nothing is queued.
        if (terminal.ReceiptPrinter is not { Active: true } printer) return null;

        // Ordering by Id picks the same settings row each time; an empty table falls back to
        // default settings.
        var s = await db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct) ?? new BusinessSettings();
        var zone = BusinessTimeZone.Find(s.TimeZone);
        var doc = build(SlipStyle.For(printer, null, s.Currency), s.Name,
            at => BusinessClock.ToLocal(at, zone));
        return queue.Enqueue(printer, PrintJobKind.CashUp, doc);
    }
}
