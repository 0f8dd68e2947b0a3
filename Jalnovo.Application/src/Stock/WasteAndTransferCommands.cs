using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Day;
using Jalnovo.Application.Events;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Money;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Settings;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>Recording waste and moving stock between locations.</summary>
/// <remarks>
/// Both are small documents, and the same rule governs them: when the user may post them, they post the
/// instant we save; otherwise they wait for a manager, stock still where it is.
/// </remarks>
public sealed class WasteAndTransferCommands(IJalnovoDb db, ICurrentSession session, StockAccess access,
    StockBook book, ILedgerPostingService ledger, PrintQueue queue, BusinessClock businessClock,
    IAuditLog audit, IPosEvents events, TimeProvider clock)
{
    /// <summary>The Ledger source for waste.</summary>
    public const string WasteSource = "Waste";

    /// <summary>What was wasted, and why.</summary>
    public async Task<StockActivityDto> RecordWaste(RecordWasteRequest r, CancellationToken ct)
    {
        SessionUser user = session.RequireUser();
        bool postNow = await access.PostsNow(user, "stock.waste", ct);

        StockItem item = await db.StockItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == r.StockItemId, ct)
            ?? throw new DomainException("Choose the stock item.");
        if (!await db.StockLocations.AnyAsync(l => l.Id == r.LocationId, ct))
            throw new DomainException("Choose the location.");
        if (r.Quantity <= 0) throw new DomainException("Enter how much was wasted.");

        // The named reasons, not free text.
        string reason = WasteReasons.All.FirstOrDefault(x => string.Equals(x, r.Reason?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new DomainException("Choose a reason.");
        string? note = r.Note?.Trim();
        // Other is the only reason that demands a note, and an all-whitespace note counts as none.
        if (reason == "Other" && string.IsNullOrEmpty(note)) throw new DomainException("Add a note for Other.", "note_required");
        if (note is not null && note.Length > 200) throw new DomainException("Keep the note short.");

        // A blank unit falls back to the item's base unit, so the factor is that of the base unit.
        string unit = string.IsNullOrWhiteSpace(r.Unit) ? item.BaseUnitName : r.Unit.Trim();

        var waste = new WasteRecord
        {
            LocationId = r.LocationId,
            StockItemId = item.Id,
            Quantity = r.Quantity,
            Unit = unit,
            BaseQuantity = r.Quantity * item.FactorOf(unit),
            Reason = reason,
            Note = string.IsNullOrEmpty(note) ? null : note,
            Status = StockDocumentStatus.Pending,
            CreatedByUserId = user.UserId,
            CreatedAt = clock.GetUtcNow(),
        };

        // The audit row, the waste record, the stock movement and any ledger entry share one
        // transaction, so a failure in posting leaves no half-recorded waste.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        db.WasteRecords.Add(waste);
        audit.Write(new AuditRecord("stock.waste", "WasteRecord", waste.Id.ToString(), null, new
        {
            item = item.Name, waste.Quantity, waste.Unit, waste.Reason, waste.Note, approval = !postNow,
        }));
        if (postNow) await PostWaste(waste, user.UserId, null, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        await StockEvents.Publish(events, "waste", ct);
        // The command has already saved and committed, so the row is read back through Activity
        // with only its own id; that path skips the rights check, and Single assumes exactly one
        // row comes back.
        return (await Activity(null, null, null, ct, [waste.Id])).Single();
    }

    /// <summary>Moves stock from one location to another.</summary>
    public async Task<StockActivityDto> RecordTransfer(TransferRequest r, CancellationToken ct)
    {
        SessionUser user = session.RequireUser();
        // Transfers are checked against the receiving permission, not a separate transfer
        // permission; Approve and Reject use the same key.
        bool postNow = await access.PostsNow(user, "stock.receive", ct);

        if (r.FromLocationId == r.ToLocationId) throw new DomainException("Choose two different locations.");
        // Two matching rows are required because both ids have to exist. The check above has
        // already ruled out the same id twice, which would otherwise count only once.
        if (await db.StockLocations.CountAsync(l => l.Id == r.FromLocationId || l.Id == r.ToLocationId, ct) != 2)
            throw new DomainException("Choose where it comes from and where it goes.");

        var lines = r.Lines ?? [];
        if (lines.Count == 0) throw new DomainException("Add at least one item.");
        // Duplicate items in the lines are looked up once, but each line is kept as its own
        // transfer line.
        List<Guid> ids = lines.Select(l => l.StockItemId).Distinct().ToList();
        Dictionary<Guid, StockItem> items = await db.StockItems.AsNoTracking()
            .Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        var transfer = new StockTransfer
        {
            FromLocationId = r.FromLocationId,
            ToLocationId = r.ToLocationId,
            Status = StockDocumentStatus.Pending,
            CreatedByUserId = user.UserId,
            CreatedAt = clock.GetUtcNow(),
        };
        foreach (TransferLineRequest line in lines)
        {
            // An id that is missing from the lookup means the item was deleted or never existed,
            // and it rejects the whole transfer.
            if (!items.TryGetValue(line.StockItemId, out StockItem? item))
                throw new DomainException("That stock item no longer exists.");
            if (line.Quantity <= 0) throw new DomainException($"Enter how much {item.Name} moves.");
            string unit = string.IsNullOrWhiteSpace(line.Unit) ? item.BaseUnitName : line.Unit.Trim();
            transfer.Lines.Add(new StockTransferLine
            {
                TransferId = transfer.Id,
                StockItemId = item.Id,
                Quantity = line.Quantity,
                Unit = unit,
                BaseQuantity = line.Quantity * item.FactorOf(unit),
            });
        }

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        db.StockTransfers.Add(transfer);
        audit.Write(new AuditRecord("stock.transfer", "StockTransfer", transfer.Id.ToString(), null, new
        {
            r.FromLocationId, r.ToLocationId,
            lines = transfer.Lines.Select(l => new { l.StockItemId, l.Quantity, l.Unit }),
            approval = !postNow,
        }));
        if (postNow) await PostTransfer(transfer, user.UserId, null, ct);
        // The slip is queued after posting so that it sees the final status; a transfer still
        // waiting prints as pending. A missing or inactive printer skips the slip without failing
        // the transfer.
        if (r.PrinterId is { } pid) await PrintSlip(transfer, pid, items, ct);
        // Saving comes after both posting and printing, so the document, its movements, its audit
        // row and its print job commit together or not at all.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        await StockEvents.Publish(events, "transfers", ct);
        return (await Activity(null, null, null, ct, [transfer.Id])).Single();
    }

    /// <summary>Approves a waiting waste or transfer — one you don't make yourself.</summary>
    /// <remarks>Approving posts it exactly as saving would have, had its maker been allowed to.</remarks>
    public async Task<StockActivityDto> Approve(Guid id, CancellationToken ct)
    {
        SessionUser user = session.RequireUser();
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Waste and transfers share one id space from the caller's side, and waste is tried first.
        if (await db.WasteRecords.FirstOrDefaultAsync(w => w.Id == id, ct) is { } waste)
        {
            if (waste.Status != StockDocumentStatus.Pending) throw new ConflictException("This isn't waiting for approval.", "not_pending");
            // RequireApprover is given the maker's id, so the check can refuse approval of a
            // document the approver made.
            await access.RequireApprover(user, "stock.waste", waste.CreatedByUserId, ct);
            await PostWaste(waste, user.UserId, user.UserId, ct);
        }
        else if (await db.StockTransfers.Include(t => t.Lines).FirstOrDefaultAsync(t => t.Id == id, ct) is { } transfer)
        {
            if (transfer.Status != StockDocumentStatus.Pending) throw new ConflictException("This isn't waiting for approval.", "not_pending");
            await access.RequireApprover(user, "stock.receive", transfer.CreatedByUserId, ct);
            await PostTransfer(transfer, user.UserId, user.UserId, ct);
        }
        else throw new NotFoundException("Not found.");

        audit.Write(new AuditRecord("stock.approved", "StockDocument", id.ToString(),
            new { status = "Pending" },
            new { status = "Posted" }, UserId: user.UserId));
        // The status check and the posting run inside one transaction. A second approval of the
        // same id sees the status already posted and fails with not_pending.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await StockEvents.Publish(events, "activity", ct);
        return (await Activity(null, null, null, ct, [id])).Single();
    }

    /// <summary>Throws one out. A note for the maker is asked for, not insisted on.</summary>
    public async Task<StockActivityDto> Reject(Guid id, RejectStockRequest r, CancellationToken ct)
    {
        SessionUser user = session.RequireUser();
        string? note = r.Note?.Trim();

        // Rejection moves no stock, so it runs without an explicit transaction: one save writes
        // the status change and the audit row.
        if (await db.WasteRecords.FirstOrDefaultAsync(w => w.Id == id, ct) is { } waste)
        {
            if (waste.Status != StockDocumentStatus.Pending) throw new ConflictException("This isn't waiting for approval.", "not_pending");
            await access.RequireApprover(user, "stock.waste", waste.CreatedByUserId, ct);
            waste.Status = StockDocumentStatus.Rejected;
            // An empty note is stored as an empty string, not null, unlike waste notes on
            // creation.
            waste.RejectNote = note;
        }
        else if (await db.StockTransfers.FirstOrDefaultAsync(t => t.Id == id, ct) is { } transfer)
        {
            if (transfer.Status != StockDocumentStatus.Pending) throw new ConflictException("This isn't waiting for approval.", "not_pending");
            await access.RequireApprover(user, "stock.receive", transfer.CreatedByUserId, ct);
            transfer.Status = StockDocumentStatus.Rejected;
            transfer.RejectNote = note;
        }
        else throw new NotFoundException("Not found.");

        audit.Write(new AuditRecord("stock.rejected", "StockDocument", id.ToString(), null, new { note },
            UserId: user.UserId));
        await db.SaveChangesAsync(ct);
        await StockEvents.Publish(events, "activity", ct);
        return (await Activity(null, null, null, ct, [id])).Single();
    }

    /// <summary>
    /// Posts one waste row: the stock drops at what it sat at, and the cost of it becomes an expense.
    /// </summary>
    /// <remarks>
    /// The cost is taken from the drop itself — <see cref="Moved.Value"/>, negated — rather than from
    /// <c>quantity × average</c> computed a second time, because we don't want the expense and the stock
    /// movement to round differently by a cent. Owned by the caller's transaction.
    /// </remarks>
    private async Task PostWaste(WasteRecord waste, Guid userId, Guid? approvedBy, CancellationToken ct)
    {
        WorkPeriodDto? day = await WorkPeriods.Current(db, ct);
        // Average cost is read at posting time, not at recording time, so a waste approved later
        // is valued at the average on the day of approval.
        decimal averageCost = await db.StockItems.Where(i => i.Id == waste.StockItemId).Select(i => i.AverageCost).FirstAsync(ct);
        Moved moved = await book.Move(waste.StockItemId, waste.LocationId, -waste.BaseQuantity, averageCost,
            StockMovementKind.Waste, WasteSource, waste.Id, userId, day?.Id, ct);

        // The cost comes from the movement's own value, negated and rounded to cents, so the
        // expense matches the stock drop exactly. For example, a movement value of -12.345 gives a
        // cost of 12.35 under the rounding MoneyMath applies.
        waste.Cost = MoneyMath.Round(-moved.Value, 2);
        waste.Status = StockDocumentStatus.Posted;
        waste.ApprovedByUserId = approvedBy;
        waste.PostedAt = clock.GetUtcNow();

        // A write-off is an expense for the business day it's posted in. A waste with no average cost on
        // file posts nothing rather than a zero line.
        if (waste.Cost > 0)
            await ledger.Post(new JournalEntryDraft(
                Date: clock.GetUtcNow(),
                Memo: "Waste · " + waste.Reason,
                SourceType: WasteSource,
                SourceId: waste.Id.ToString(),
                Lines:
                [
                    JournalLineDraft.Dr("STOCK_LOSS", waste.Cost),
                    JournalLineDraft.Cr("STOCK", waste.Cost),
                ],
                WorkPeriodId: day?.Id,
                BusinessDate: await BusinessDates.Today(db, clock, ct)), ct);
    }

    /// <summary>Moves each line's stock from one location to the other.</summary>
    /// <remarks>
    /// Every line's <c>BaseQuantity</c> is taken off the source and put on the destination, at that item's
    /// average cost — which doesn't change, because the cost pool is per item. Both movements carry the
    /// transfer's id as their source.
    /// </remarks>
    private async Task PostTransfer(StockTransfer transfer, Guid userId, Guid? approvedBy, CancellationToken ct)
    {
        WorkPeriodDto? day = await WorkPeriods.Current(db, ct);
        // Duplicate item ids are harmless: the query takes the distinct set, and the dictionary
        // has one cost per item.
        List<Guid> ids = transfer.Lines.Select(l => l.StockItemId).ToList();
        Dictionary<Guid, decimal> costs = await db.StockItems.Where(i => ids.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => i.AverageCost, ct);

        foreach (StockTransferLine line in transfer.Lines)
        {
            // Out and in use the same cost, so the item's average is left unchanged.
            await book.Move(line.StockItemId, transfer.FromLocationId, -line.BaseQuantity, costs[line.StockItemId],
                StockMovementKind.TransferOut, "Transfer", transfer.Id, userId, day?.Id, ct);
            await book.Move(line.StockItemId, transfer.ToLocationId, line.BaseQuantity, costs[line.StockItemId],
                StockMovementKind.TransferIn, "Transfer", transfer.Id, userId, day?.Id, ct);
        }
        transfer.Status = StockDocumentStatus.Posted;
        transfer.ApprovedByUserId = approvedBy;
        transfer.PostedAt = clock.GetUtcNow();
    }

    private async Task PrintSlip(StockTransfer transfer, Guid printerId, Dictionary<Guid, StockItem> items, CancellationToken ct)
    {
        Printer? printer = await db.Printers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == printerId && p.Active, ct);
        if (printer is null) return;
        // All location names are loaded, because both ends of the transfer are looked up by id;
        // locations were already checked to exist.
        Dictionary<Guid, string> locations = await db.StockLocations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        string by = await db.Users.Where(u => u.Id == transfer.CreatedByUserId).Select(u => u.Name).FirstAsync(ct);

        PrintDocument doc = StockSlips.Transfer(locations[transfer.FromLocationId], locations[transfer.ToLocationId],
            await businessClock.Now(ct), by,
            transfer.Lines.Select(l => ($"{l.Quantity:0.##} {l.Unit}", items[l.StockItemId].Name)).ToList(),
            transfer.Status == StockDocumentStatus.Pending, new SlipStyle(printer.Columns, printer.CutAfterSlip));
        queue.Enqueue(printer, Jalnovo.Domain.Printing.PrintJobKind.Stock, doc);
    }

    /// <summary>
    /// The paper trail behind the lists — waste and transfers.
    /// </summary>
    /// <param name="kind">"Waste" or "Transfer", or null for both.</param>
    /// <param name="from">Only those made from this business day on.</param>
    /// <param name="status">Only one status.</param>
    /// <param name="only">Only these ids — for a command returning the row it just wrote.</param>
    public async Task<IReadOnlyList<StockActivityDto>> Activity(string? kind, DateOnly? from,
        StockDocumentStatus? status, CancellationToken ct, IReadOnlyCollection<Guid>? only = null)
    {
        // Asking for particular rows is for commands that have already checked the user's rights.
        if (only is null) await access.RequireAny(session.RequireUser(), ct);

        // A paper trail references users and locations by id; the screen needs names.
        var locations = await db.StockLocations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        Dictionary<Guid, StockItem> items = await db.StockItems.AsNoTracking().ToDictionaryAsync(i => i.Id, ct);
        Dictionary<Guid, string> users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        TimeZoneInfo tz = BusinessTimeZone.Find((await SettingsRegistry.Load(db, ct)).String("business.timeZone"));
        // The from filter is a business day in the configured time zone, converted to that day's
        // starting instant.
        DateTimeOffset? since = from is { } d ? StockCatalog.Start(d, tz) : null;

        var result = new List<StockActivityDto>();

        if (kind is null or "Waste")
        {
            IQueryable<WasteRecord> q = db.WasteRecords.AsNoTracking().AsQueryable();
            if (only is not null) q = q.Where(w => only.Contains(w.Id));
            if (since is { } s) q = q.Where(w => w.CreatedAt >= s);
            if (status is { } st) q = q.Where(w => w.Status == st);
            // Each kind is capped at 300 newest rows before merging, so with both kinds the merged
            // list can hold up to 600 rows.
            foreach (WasteRecord w in await q.OrderByDescending(w => w.CreatedAt).Take(300).ToListAsync(ct))
            {
                // Items are indexed directly, so a waste row whose item has been deleted would
                // throw rather than show "?".
                StockItem item = items[w.StockItemId];
                result.Add(new StockActivityDto(w.Id, "Waste", w.CreatedAt,
                    $"{item.Name} · {w.Quantity:0.##} {w.Unit} · {w.Reason}",
                    locations.GetValueOrDefault(w.LocationId, "?"),
                    // A pending waste has no cost on file yet — one at today's average says what it's
                    // about to cost, rather than a zero that means nothing either way.
                    w.Status == StockDocumentStatus.Posted ? w.Cost : MoneyMath.Round(w.BaseQuantity * item.AverageCost, 2),
                    w.Status.ToString(), users.GetValueOrDefault(w.CreatedByUserId, "?"),
                    w.ApprovedByUserId is { } a ? users.GetValueOrDefault(a) : null,
                    w.Note ?? w.RejectNote, "stock.waste"));
            }
        }

        if (kind is null or "Transfer")
        {
            IQueryable<StockTransfer> q = db.StockTransfers.AsNoTracking().Include(t => t.Lines).AsQueryable();
            if (only is not null) q = q.Where(t => only.Contains(t.Id));
            if (since is { } s) q = q.Where(t => t.CreatedAt >= s);
            if (status is { } st) q = q.Where(t => t.Status == st);
            foreach (StockTransfer t in await q.OrderByDescending(t => t.CreatedAt).Take(300).ToListAsync(ct))
                result.Add(new StockActivityDto(t.Id, "Transfer", t.CreatedAt,
                    string.Join(", ", t.Lines.Select(l => $"{items[l.StockItemId].Name} {l.Quantity:0.##} {l.Unit}")),
                    $"{locations.GetValueOrDefault(t.FromLocationId, "?")} → {locations.GetValueOrDefault(t.ToLocationId, "?")}",
                    null, t.Status.ToString(), users.GetValueOrDefault(t.CreatedByUserId, "?"),
                    t.ApprovedByUserId is { } a ? users.GetValueOrDefault(a) : null,
                    t.RejectNote, "stock.receive"));
        }

        // Both lists are already newest-first; this merges them by creation time.
        return result.OrderByDescending(r => r.At).ToList();
    }
}
