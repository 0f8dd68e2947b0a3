/*
 * Records supplier deliveries of stock and carries them through approval, posting, rejection and
 * reversal. Receive checks the request and builds a Delivery with its lines, then posts it at once
 * or leaves it Pending, as access.PostsNow decides for the user; Approve posts a Pending one
 * later. Posting locks the items, moves each line into stock through StockBook, updates each
 * item's average cost and writes the stock journal plus any cost-of-sales correction. Reverse and
 * ApproveReversal take the goods back out the same way. Receive, Approve, Reverse and
 * ApproveReversal save inside one transaction, and every changing command publishes a "deliveries"
 * event after saving and returns the fresh view from Get.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Events;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Money;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Money; using Jalnovo.Domain.People;
using Jalnovo.Domain.Settings;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>Deliveries: recorded in, or held to be approved — stock-keeping's approval, as orders are</summary>
public sealed class DeliveryCommands(
    IJalnovoDb db,
    ICurrentSession session,
    StockAccess access,
    StockBook book,
    ILedgerPostingService ledger,
    IAuditLog audit,
    IPosEvents events,
    TimeProvider clock
)
{
    /// <summary>
    /// Used both as the ledger source and as the audit entity type, so journal entries and audit
    /// records of a delivery share one key with the delivery id.
    /// </summary>
    public const string LedgerSource = "Delivery";
    /// <summary>
    /// Kept apart from LedgerSource so a cost-of-sales correction entry can be told from the
    /// delivery's own stock entry for the same delivery id.
    /// </summary>
    public const string CostCorrectionSource = "DeliveryCostCorrection";

    public async Task<DeliveryDto> Receive(ReceiveDeliveryRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        // Decided before anything is written: true posts stock and ledger now, false leaves the
        // delivery Pending for an approver.
        var postNow = await access.PostsNow(user, "stock.receive", ct);
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == r.SupplierId && s.Active, ct) ?? throw new DomainException("Choose the supplier.");
        if (!await db.StockLocations.AnyAsync(l => l.Id == r.LocationId && l.Active, ct)) throw new DomainException("Choose where it goes.");
        var invoice = (r.InvoiceNumber ?? "").Trim();
        // A null invoice becomes empty and fails here; one longer than 40 characters gets the same
        // message.
        if (invoice is { Length: 0 } || invoice.Length > 40) throw new DomainException("Type the supplier's invoice number.", "invoice_required");
        var zone = BusinessTimeZone.Find((await SettingsRegistry.Load(db, ct)).String("business.timeZone"));
        // Today is taken in the business time zone, not UTC: at 22:30 UTC in a zone three hours
        // ahead it is already 01:30 the next day, so a delivery dated that next day is not in the
        // future.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), zone).DateTime);
        var date = r.Date ?? today;
        if (date > today) throw new DomainException("The delivery date can't be in the future.", "date_future");
        // Rejected deliveries don't count, so an invoice whose earlier delivery was rejected can
        // be entered again.
        await EnsureInvoiceUnused(supplier, invoice, ct);

        // Only Mpesa and Bank payments keep a reference; for any other payment it is set to null
        // even if one was sent.
        var reference = r.Payment is DeliveryPayment.Mpesa or DeliveryPayment.Bank ? (r.PaymentReference ?? "").Trim() : null;
        if (reference is { Length: 0 }) throw new DomainException("Type the M-Pesa or bank reference.", "reference_required");
        if (reference is not null && reference.Length > 60) throw new DomainException("The reference is too long.");
        var lines = r.Lines ?? [];
        if (lines.Count == 0) throw new DomainException("Add at least one item.");
        var ids = lines.Select(l => l.StockItemId).Distinct().ToList();
        // Items are looked up by distinct id, so repeated lines of one item need only one row; an
        // id with no row fails in the loop below.
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        // Every delivery starts Pending; Post switches it to Posted when it is posted now.
        var delivery = new Delivery
        {
            SupplierId = supplier.Id,
            InvoiceNumber = invoice,
            Date = date,
            LocationId = r.LocationId,
            Payment = r.Payment,
            PaymentReference = reference,
            Status = StockDocumentStatus.Pending,
            CreatedByUserId = user.UserId,
            CreatedAt = clock.GetUtcNow(),
        };
        foreach (var requested in lines)
        {
            // Fails on the first line whose item was not found, before anything is saved.
            if (!items.TryGetValue(requested.StockItemId, out var item)) throw new DomainException("That stock item no longer exists.");
            if (requested.Quantity <= 0m) throw new DomainException("Enter how many " + item.Name + " came.");
            if (requested.UnitCost < 0m) throw new DomainException("The cost of " + item.Name + " can't be below 0.");
            // A blank unit falls back to the item's largest unit, and the factor is taken for
            // whichever unit is kept.
            var unit = string.IsNullOrWhiteSpace(requested.Unit) ? item.LargestUnit : requested.Unit.Trim();
            delivery.Lines.Add(new DeliveryLine
            {
                DeliveryId = delivery.Id,
                StockItemId = item.Id,
                Unit = unit,
                Factor = item.FactorOf(unit),
                Quantity = requested.Quantity,
                UnitCost = requested.UnitCost,
                LineTotal = MoneyMath.Round(requested.Quantity * requested.UnitCost),
            });
        }
        // Total is the sum of the already rounded line totals, e.g. 37.50 and 12.00 give 49.50, so
        // it always matches the lines shown.
        delivery.Total = delivery.Lines.Sum(l => l.LineTotal);

        // One transaction holds the delivery, its audit record and, when posted now, the stock
        // moves and journals; if Save throws, disposing the uncommitted transaction rolls them all
        // back.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        db.Deliveries.Add(delivery);
        audit.Write(new AuditRecord("stock.delivery", LedgerSource, delivery.Id.ToString(), null,
            new { supplier = supplier.Name, invoice = delivery.InvoiceNumber, date = delivery.Date, total = delivery.Total, payment = delivery.Payment.ToString(), pending = !postNow }));
        if (postNow) await Post(delivery, user.UserId, null, ct);
        // Save re-checks the invoice when the database refuses the insert, turning a duplicate
        // that slipped in meanwhile into the invoice_used conflict.
        await Save(ct, supplier, invoice);
        await tx.CommitAsync(ct);
        // Published only after commit, so listeners never hear of a delivery that was rolled back.
        await StockEvents.Publish(events, "deliveries", ct);
        return await Get(delivery.Id, ct);
    }

    public async Task<DeliveryDto> Approve(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();
        // The transaction opens before Load so the Pending check, the posting and the status
        // change are saved together.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var delivery = await Load(id, ct);
        if (delivery.Status != StockDocumentStatus.Pending) throw new ConflictException("This delivery isn't waiting for approval.", "not_pending");
        // The approver is checked against the user who created the delivery.
        await access.RequireApprover(user, "stock.receive", delivery.CreatedByUserId, ct);
        // The approving user is both the mover of stock and the ApprovedByUserId.
        await Post(delivery, user.UserId, user.UserId, ct);
        audit.Write(new AuditRecord("stock.approved", LedgerSource, delivery.Id.ToString(), new { status = "Pending" }, new { status = "Posted" }, user.UserId));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await StockEvents.Publish(events, "deliveries", ct);
        return await Get(id, ct);
    }

    public async Task<DeliveryDto> Reject(Guid id, RejectStockRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        var delivery = await Load(id, ct);
        // A Pending delivery is rejected outright under stock.receive; otherwise a Pending
        // reversal is rejected under stock.adjust, leaving the delivery itself Posted.
        if (delivery.Status == StockDocumentStatus.Pending) { await access.RequireApprover(user, "stock.receive", delivery.CreatedByUserId, ct); delivery.Status = StockDocumentStatus.Rejected; }
        else if (delivery.ReversalStatus is StockDocumentStatus.Pending) { await access.RequireApprover(user, "stock.adjust", delivery.ReversalRequestedByUserId!.Value, ct); delivery.ReversalStatus = StockDocumentStatus.Rejected; }
        else throw new ConflictException("Nothing on this delivery is waiting for approval.", "not_pending");
        // The note is set for either kind of rejection and is cleared again by a later Reverse.
        delivery.RejectNote = Note(r.Note);
        audit.Write(new AuditRecord("stock.rejected", LedgerSource, delivery.Id.ToString(), null, new { note = delivery.RejectNote }, user.UserId));
        await db.SaveChangesAsync(ct);
        await StockEvents.Publish(events, "deliveries", ct);
        return await Get(id, ct);
    }

    public async Task<DeliveryDto> Reverse(Guid id, ReverseDeliveryRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        var postNow = await access.PostsNow(user, "stock.adjust", ct);
        var reason = Note(r.Reason) ?? throw new DomainException("Say why the delivery is reversed.", "reason_required");
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var delivery = await Load(id, ct);
        // A reversal whose status is null or Rejected may be requested; Pending or Posted blocks a
        // second one.
        if (delivery.Status != StockDocumentStatus.Posted || delivery.ReversalStatus is StockDocumentStatus.Pending or StockDocumentStatus.Posted)
            throw new ConflictException("Only a recorded delivery can be reversed, once.", "not_pending");
        delivery.ReversalReason = reason;
        delivery.ReversalRequestedByUserId = user.UserId;
        delivery.ReversalRequestedAt = clock.GetUtcNow();
        delivery.ReversalStatus = StockDocumentStatus.Pending;
        // Clears the note of an earlier rejected reversal so it doesn't show on the new request.
        delivery.RejectNote = null;
        // When the reversal must wait, the on-hand check still runs now, so a request that could
        // never be posted is refused at once; PostReversal repeats it at posting time.
        if (postNow) await PostReversal(delivery, user.UserId, ct); else await EnsureReversible(delivery, ct);
        audit.Write(new AuditRecord("stock.delivery_reversed", LedgerSource, delivery.Id.ToString(), null, new { reason, pending = !postNow }));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await StockEvents.Publish(events, "deliveries", ct);
        return await Get(id, ct);
    }

    public async Task<DeliveryDto> ApproveReversal(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var delivery = await Load(id, ct);
        // Only the reversal status is checked; Reverse has already required the delivery to be
        // Posted.
        if (delivery.ReversalStatus != StockDocumentStatus.Pending) throw new ConflictException("No reversal is waiting for approval.", "not_pending");
        await access.RequireApprover(user, "stock.adjust", delivery.ReversalRequestedByUserId!.Value, ct);
        await PostReversal(delivery, user.UserId, ct);
        audit.Write(new AuditRecord("stock.approved", LedgerSource, delivery.Id.ToString(), new { status = "Pending" }, new { status = "Posted" }, user.UserId));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await StockEvents.Publish(events, "deliveries", ct);
        return await Get(id, ct);
    }

    public async Task<IReadOnlyList<DeliveryDto>> List(CancellationToken ct)
    {
        await access.RequireAny(session.RequireUser(), ct);
        // Newest 200 by business date, then by creation time; View keeps this order.
        var ids = await db.Deliveries.AsNoTracking().OrderByDescending(d => d.Date).ThenByDescending(d => d.CreatedAt).Select(d => d.Id).Take(200).ToListAsync(ct);
        return await View(ids, ct);
    }

    /// <summary>
    /// View drops ids with no delivery, so an empty result becomes NotFoundException.
    /// </summary>
    public async Task<DeliveryDto> Get(Guid id, CancellationToken ct) => (await View([id], ct)).SingleOrDefault() ?? throw new NotFoundException("Delivery not found.");

    /// <summary>The last cost of this item from this supplier in this unit</summary>
    public async Task<LastCostDto> LastCost(Guid supplierId, Guid itemId, string? unit, CancellationToken ct)
    {
        await access.RequireAny(session.RequireUser(), ct);
        // Pending deliveries count, as do reversed ones, since a reversal leaves Status Posted; a
        // null unit matches any unit, and with no match the cost is null.
        var cost = await db.DeliveryLines.AsNoTracking()
            .Join(db.Deliveries, l => l.DeliveryId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.SupplierId == supplierId && x.l.StockItemId == itemId && x.d.Status != StockDocumentStatus.Rejected && (unit == null || x.l.Unit == unit))
            .OrderByDescending(x => x.d.Date).ThenByDescending(x => x.d.CreatedAt)
            .Select(x => (decimal?)x.l.UnitCost).FirstOrDefaultAsync(ct);
        return new LastCostDto(cost);
    }

    /// <summary>Goods in: stock up and the weighted average moves — its cost is what this stock has cost us</summary>
    private async Task Post(Delivery delivery, Guid userId, Guid? approvedBy, CancellationToken ct)
    {
        // The current work period may be null; its id is then passed on as null.
        var day = await WorkPeriods.Current(db, ct);
        var ids = delivery.Lines.Select(l => l.StockItemId).Distinct().ToList();
        // Items are locked before their counts and average costs are read, so the values used
        // below are not changed by another posting meanwhile.
        await book.LockItems(ids, ct);
        var items = await db.StockItems.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        var correction = 0m;
        foreach (var line in delivery.Lines)
        {
            var item = items[line.StockItemId];
            // Read before Move, so before holds the stock as it was without this line.
            var before = await book.TotalOnHand(item.Id, ct);
            var oldAverage = item.AverageCost;
            // The item entity is tracked and shared in the dictionary, so a second line of the
            // same item starts from the average this line just set.
            item.AverageCost = StockBook.AverageAfterDelivery(before, oldAverage, line.BaseQuantity, line.BaseUnitCost);
            // Corrections are summed unrounded across the lines and rounded once at the end.
            correction += StockBook.CostOfSalesCorrection(before, oldAverage, item.AverageCost);
            await book.Move(item.Id, delivery.LocationId, line.BaseQuantity, line.BaseUnitCost, StockMovementKind.Delivery, LedgerSource, delivery.Id, userId, day?.Id, ct);
        }
        delivery.Status = StockDocumentStatus.Posted;
        delivery.ApprovedByUserId = approvedBy;
        delivery.PostedAt = clock.GetUtcNow();
        // A zero-cost delivery moves stock but writes no stock journal; the cost correction below
        // is still posted.
        if (delivery.Total > 0m)
            await ledger.Post(new JournalEntryDraft(clock.GetUtcNow(), await Memo(delivery, LedgerSource, ct), LedgerSource, delivery.Id.ToString(),
                [JournalLineDraft.Dr("STOCK", delivery.Total), JournalLineDraft.Cr(PaidFrom(delivery.Payment), delivery.Total)], WorkPeriodId: day?.Id, BusinessDate: delivery.Date), ct);
        await PostCostCorrection(delivery, MoneyMath.Round(correction), day?.Id, ct);
    }

    private async Task PostCostCorrection(Delivery delivery, decimal amount, Guid? dayId, CancellationToken ct)
    {
        // Positive amounts debit cost of sales and credit stock; negative ones swap sides with the
        // sign removed, e.g. 15 gives Dr COST_OF_SALES 15, Cr STOCK 15 and -15 gives Dr STOCK 15,
        // Cr COST_OF_SALES 15.
        if (amount == 0m) return;
        await ledger.Post(new JournalEntryDraft(clock.GetUtcNow(), await Memo(delivery, "Cost of items sold below zero", ct), CostCorrectionSource, delivery.Id.ToString(),
            amount > 0m
                ? [JournalLineDraft.Dr("COST_OF_SALES", amount), JournalLineDraft.Cr("STOCK", amount)]
                : [JournalLineDraft.Dr("STOCK", -amount), JournalLineDraft.Cr("COST_OF_SALES", -amount)],
            WorkPeriodId: dayId, BusinessDate: delivery.Date), ct);
    }

    private async Task PostReversal(Delivery delivery, Guid userId, CancellationToken ct)
    {
        // Checked again here because stock may have been sold between the request and its
        // approval.
        await EnsureReversible(delivery, ct);
        var day = await WorkPeriods.Current(db, ct);
        var ids = delivery.Lines.Select(l => l.StockItemId).Distinct().ToList();
        await book.LockItems(ids, ct);
        var items = await db.StockItems.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        foreach (var line in delivery.Lines)
        {
            var item = items[line.StockItemId];
            var before = await book.TotalOnHand(item.Id, ct);
            item.AverageCost = StockBook.AverageAfterReversal(before, item.AverageCost, line.BaseQuantity, line.BaseUnitCost);
            // Each line goes back out at the same base unit cost it came in at, as a negative
            // Delivery-source movement.
            await book.Move(item.Id, delivery.LocationId, -line.BaseQuantity, line.BaseUnitCost, StockMovementKind.DeliveryReversal, LedgerSource, delivery.Id, userId, day?.Id, ct);
        }
        delivery.ReversalStatus = StockDocumentStatus.Posted;
        // Left null when the requester posts it directly, so an approver is recorded only when
        // someone else approved it.
        delivery.ReversalApprovedByUserId = userId == delivery.ReversalRequestedByUserId ? null : userId;
        delivery.ReversedAt = clock.GetUtcNow();
        if (delivery.Total > 0m)
            await ledger.Post(new JournalEntryDraft(clock.GetUtcNow(), await Memo(delivery, "Delivery reversed", ct), LedgerSource, delivery.Id + ":reversal",
                [JournalLineDraft.Dr(PaidFrom(delivery.Payment), delivery.Total), JournalLineDraft.Cr("STOCK", delivery.Total)],
                WorkPeriodId: day?.Id, BusinessDate: await BusinessDates.Today(db, clock, ct)), ct);
    }

    private async Task EnsureReversible(Delivery delivery, CancellationToken ct)
    {
        // Lines are grouped by item so the check compares the whole delivered quantity of each
        // item: lines of 10 and 5 base units against 12 on hand fail, since 12 < 15.
        foreach (var byItem in delivery.Lines.GroupBy(l => l.StockItemId))
        {
            // Only the delivery's own location counts; with no stock level row the value is 0,
            // which fails for any positive quantity.
            var onHand = await db.StockLevels.Where(l => l.StockItemId == byItem.Key && l.LocationId == delivery.LocationId).Select(l => l.OnHand).FirstOrDefaultAsync(ct);
            if (onHand < byItem.Sum(l => l.BaseQuantity)) throw new ConflictException("Some of this delivery has already been sold. Count the stock instead.", "already_sold");
        }
    }

    /// <summary>
    /// Names the ledger account credited on delivery and debited on reversal; Bank and any other
    /// payment value go to BANK.
    /// </summary>
    public static string PaidFrom(DeliveryPayment payment) => payment switch
    {
        DeliveryPayment.OnCredit => "SUPPLIER_PAYABLES",
        DeliveryPayment.Cash => "SAFE",
        DeliveryPayment.Mpesa => "MPESA",
        _ => "BANK",
    };

    private async Task<string> Memo(Delivery delivery, string what, CancellationToken ct)
    {
        // FirstAsync throws if the supplier row is gone.
        var supplier = await db.Suppliers.Where(s => s.Id == delivery.SupplierId).Select(s => s.Name).FirstAsync(ct);
        return what + " · " + supplier + " " + delivery.InvoiceNumber;
    }

    private async Task EnsureInvoiceUnused(Supplier supplier, string invoice, CancellationToken ct)
    {
        var lower = invoice.ToLower();
        // Compares lower-cased invoices, so "inv-7" and "INV-7" from one supplier clash.
        var clash = await db.Deliveries.AsNoTracking().Where(d => d.SupplierId == supplier.Id && d.InvoiceNumber.ToLower() == lower && d.Status != StockDocumentStatus.Rejected).Select(d => (DateOnly?)d.Date).FirstOrDefaultAsync(ct);
        if (clash is { } date) throw new ConflictException($"Invoice {invoice} from {supplier.Name} is already recorded on {date:d MMM}.", "invoice_used");
    }

    /// <summary>Saving is where a double submission truly lands — the server has the last word</summary>
    private async Task Save(CancellationToken ct, Supplier supplier, string invoice)
    {
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) when (ex is not DbUpdateConcurrencyException)
        {
            (db as DbContext)?.ChangeTracker.Clear();
            await EnsureInvoiceUnused(supplier, invoice, ct);
            // No clash was found, so the original database error is passed on unchanged.
            throw;
        }
    }

    private async Task<Delivery> Load(Guid id, CancellationToken ct) =>
        await db.Deliveries.Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == id, ct) ?? throw new NotFoundException("Delivery not found.");

    private static string? Note(string? text)
    {
        var trimmed = text?.Trim();
        // The length is checked after trimming, so surrounding spaces don't count.
        if (trimmed?.Length > 300) throw new DomainException("Keep the note under 300 characters.");
        // Blank or whitespace-only text becomes null, which Reverse treats as no reason given.
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private async Task<IReadOnlyList<DeliveryDto>> View(IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        var deliveries = await db.Deliveries.AsNoTracking().Include(d => d.Lines).Where(d => ids.Contains(d.Id)).ToListAsync(ct);
        // All suppliers and locations are read to name the rows; a missing one shows as "?".
        var suppliers = await db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        var locations = await db.StockLocations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var itemIds = deliveries.SelectMany(d => d.Lines).Select(l => l.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, i => i.Name, ct);
        var userIds = deliveries.SelectMany(d => new[] { d.CreatedByUserId, d.ApprovedByUserId ?? Guid.Empty }).Distinct().ToList();
        var users = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        // Walking ids rather than the query result keeps the caller's order, and OfType drops ids
        // with no delivery.
        return ids.Select(id => deliveries.FirstOrDefault(d => d.Id == id)).OfType<Delivery>().Select(d => new DeliveryDto(
            d.Id, d.Date, d.SupplierId, suppliers.GetValueOrDefault(d.SupplierId, "?"), d.InvoiceNumber, d.LocationId, locations.GetValueOrDefault(d.LocationId, "?"),
            d.Total, d.Payment.ToString(), d.PaymentReference, d.Status.ToString(), d.ReversalStatus?.ToString(), d.ReversalReason,
            users.GetValueOrDefault(d.CreatedByUserId, "?"), d.ApprovedByUserId is { } a ? users.GetValueOrDefault(a) : null, d.CreatedAt, d.RejectNote,
            d.Lines.Select(l => new DeliveryLineDto(l.StockItemId, items.GetValueOrDefault(l.StockItemId, "?"), l.Unit, l.Factor, l.Quantity, l.UnitCost, l.LineTotal)).ToList())).ToList();
    }
}
