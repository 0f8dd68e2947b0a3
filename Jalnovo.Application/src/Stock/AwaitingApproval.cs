using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Money;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>
/// The stock tab's pending queue. Every item awaiting action lands here,
/// whatever produced it:
/// <list type="bullet">
/// <item>a received invoice's queued stock sheet, or a delivery void awaiting its second signature;</item>
/// <item>a counted session waiting for approval;</item>
/// <item>the other pending stock activity;</item>
/// <item>queued money documents and payment-reversal requests.</item>
/// </list>
/// </summary>
/// <remarks>
/// Visibility: someone who may touch stock sees the stock rows, and someone who
/// may view cash sees the money ones. Each row carries the permission needed to
/// act on it.
/// </remarks>
public sealed class AwaitingApproval(
    IJalnovoDb db,
    ICurrentSession session,
    StockAccess access,
    MoneyAccess money,
    WasteAndTransferCommands activity)
{
    /// <summary>
    /// Everything still awaiting a decision, oldest first. Stock-side rows are
    /// deliveries or voids, stock counts, and the other pending stock activity,
    /// each as its own row because each posts separately. Money rows are added
    /// when the session may view cash. Throws only when the session may see
    /// neither side.
    /// </summary>
    public async Task<IReadOnlyList<StockActivityDto>> Execute(CancellationToken ct = default)
    {
        var user = session.RequireUser();

        // Two independent scope checks. Each one reports whether the session
        // holds that permission without ever throwing, so a denied check for
        // one half cannot sink the visible half.
        var hasStockAccess = await Sees(() => access.RequireAny(user, ct));
        var hasMoneyAccess = await Sees(() => money.RequireView(user, ct));

        // The exception names stock.receive even when both checks failed, so a caller sees that
        // key whichever side was denied.
        if (!hasStockAccess && !hasMoneyAccess)
            throw new PermissionDeniedException("stock.receive");

        var stockRows = hasStockAccess
            ? (await activity.Activity(null, null, StockDocumentStatus.Pending, ct, null)).ToList()
            : new List<StockActivityDto>();

        if (hasMoneyAccess)
            stockRows.AddRange(await MoneyPending(ct));

        // A money-only viewer stops here, skipping the stock lookups and queries. Money rows still
        // need sorting because MoneyPending returns them in query order.
        if (!hasStockAccess)
            return stockRows.OrderBy(r => r.At).ToList();

        // Whole tables are loaded once so each row resolves names by dictionary. Any id missing
        // from them renders as "?" instead of failing.
        var suppliers = await db.Suppliers.AsNoTracking()
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        var locations = await db.StockLocations.AsNoTracking()
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var users = await db.Users.AsNoTracking()
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        // Deliveries come in two forms: the queued sheet (`Pending`) and the
        // void of a posted one (`ReversalStatus = Pending`). Each document
        // yields one row.
        foreach (var d in await db.Deliveries.AsNoTracking()
            .Where(d => d.Status == StockDocumentStatus.Pending
                     || d.ReversalStatus == StockDocumentStatus.Pending)
            .ToListAsync(ct))
        {
            // A document whose status is Posted can only have matched through its pending
            // reversal, so Posted marks a void row. A pending sheet with a pending reversal still
            // shows as a delivery.
            var reversing = d.Status == StockDocumentStatus.Posted;
            stockRows.Add(new StockActivityDto(
                d.Id,
                reversing ? "Reversal" : "Delivery",
                reversing ? d.ReversalRequestedAt ?? d.CreatedAt : d.CreatedAt,
                suppliers.GetValueOrDefault(d.SupplierId, "?") + " · invoice " + d.InvoiceNumber,
                locations.GetValueOrDefault(d.LocationId, "?"),
                d.Total,
                "Pending",
                users.GetValueOrDefault(reversing ? d.ReversalRequestedByUserId ?? d.CreatedByUserId : d.CreatedByUserId, "?"),
                ApprovedBy: null,
                Note: reversing ? d.ReversalReason : null,
                ApproveKey: reversing ? "stock.adjust" : "stock.receive"));
        }

        // Counted sessions waiting for approval need `stock.adjust`.
        foreach (var c in await db.StockCounts.AsNoTracking()
            .Where(c => c.Status == StockCountStatus.Submitted)
            .ToListAsync(ct))
        {
            // SubmittedAt falls back to AsAt, so a count with no submission time still gets a
            // place in the oldest-first order.
            stockRows.Add(new StockActivityDto(
                c.Id, "Count", c.SubmittedAt ?? c.AsAt,
                c.IsOpening
                    ? "Opening stock"
                    : c.Kind == StockCountKind.Full ? "Full count" : "Partial count",
                locations.GetValueOrDefault(c.LocationId, "?"),
                c.VarianceValue,
                "Pending",
                users.GetValueOrDefault(c.CountedByUserId, "?"),
                ApprovedBy: null,
                Note: null,
                ApproveKey: "stock.adjust"));
        }

        // Stock and money rows are merged before this one sort, so the two sides interleave by
        // time. OrderBy is stable, so rows with equal times keep the order they were added: money
        // before deliveries, deliveries before counts.
        return stockRows.OrderBy(r => r.At).ToList();
    }

    /// <summary>
    /// Runs a permission check and reports whether it passed. A denied
    /// permission yields false instead of an exception.
    /// </summary>
    private static async Task<bool> Sees(Func<Task> require)
    {
        try
        {
            await require();
            return true;
        }
        catch (PermissionDeniedException)
        {
            // Only a denied permission becomes false. Any other exception, including cancellation,
            // still propagates out of Execute.
            return false;
        }
    }

    /// <summary>
    /// The pending money documents: queued documents (`Status = Pending`) and
    /// reversal requests on posted ones (`ReversalStatus = Pending`). Both are
    /// mapped to the same row shape this queue renders. A reversal needs
    /// `cash.book`; a queued document needs the permission for its kind.
    /// </summary>
    private async Task<IEnumerable<StockActivityDto>> MoneyPending(CancellationToken ct)
    {
        var docs = await db.MoneyDocuments.AsNoTracking()
            .Where(d => d.Status == MoneyDocumentStatus.Pending
                     || d.ReversalStatus == MoneyDocumentStatus.Pending)
            .ToListAsync(ct);

        // These lookups are loaded separately from the ones in Execute, so a user with both
        // permissions reads Users and Suppliers twice per call.
        var users = await db.Users.AsNoTracking()
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        var categories = await db.ExpenseCategories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var suppliers = await db.Suppliers.AsNoTracking()
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        return docs.Select(d =>
        {
            // As with deliveries, a Posted document can only be here through a queued reversal.
            // Unlike deliveries, its row keeps CreatedAt rather than the reversal request time.
            var reversing = d.Status == MoneyDocumentStatus.Posted;

            // The location column carries the business date instead, formatted with the invariant
            // culture, e.g. "5 Mar". The reason column carries the note for a queued document.
            return new StockActivityDto(
                d.Id,
                reversing ? "MoneyReversal" : "Money",
                d.CreatedAt,
                MoneyActions.Title(d, categories, suppliers),
                d.BusinessDate.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture),
                d.Amount,
                "Pending",
                users.GetValueOrDefault(reversing
                    ? d.ReversalRequestedByUserId ?? d.CreatedByUserId
                    : d.CreatedByUserId, "?"),
                ApprovedBy: null,
                Note: reversing ? d.ReversalReason : d.Note,
                ApproveKey: reversing ? "cash.book" : MoneyActions.KeyFor(d.Kind));
        });
    }
}
