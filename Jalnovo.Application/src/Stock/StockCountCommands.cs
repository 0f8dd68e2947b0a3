using System.Text.Json;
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
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Settings;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>Counting stock. Taking inventory isn't a direct change — the user who counted may not be the
/// one who approves it — so a count is written down, reviewed, and only then moves the books.
///
/// Counting NEVER posts. Approval is the only thing that moves stock, so a count sheet is a test read of
/// the stock: if it is wrong you print another one, because nothing has been changed yet.
///
/// An opening count is the exception that proves it: a business starting at Jalnovo comes up counting its
/// shelves, and on approval each item also takes the cost typed in that count. That settles what the
/// business had — no loss is pushed through, no balances are adjusted at a cost nobody ever paid.
///
/// Counting blind. While a draft is OPEN the expected balance and the difference aren't on screen — a
/// counter who can see what the system thinks is counted towards it, not what is there. Once submitted
/// the comparison shows, so the approver can see what to say about it.</summary>
public sealed class StockCountCommands(
    IJalnovoDb db,
    ICurrentSession session,
    StockAccess access,
    StockBook book,
    ILedgerPostingService ledger,
    PrintQueue queue,
    IAuditLog audit,
    IPosEvents events,
    IPermissionService permissions,
    TimeProvider clock)
{
    public const string LedgerSource = "StockCount";

    public async Task<CountDto> Start(StartCountRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        await RequireCounter(user, ct);

        var location = await db.StockLocations.AsNoTracking().FirstOrDefaultAsync(l => l.Id == r.LocationId && l.Active, ct)
                       ?? throw new DomainException("Choose the location to count.");
        // Only one Draft or Submitted count may exist per location at a time.
        if (await db.StockCounts.AnyAsync(c => c.LocationId == r.LocationId
                                               && (c.Status == StockCountStatus.Draft || c.Status == StockCountStatus.Submitted), ct))
            throw new ConflictException(location.Name + " has a count in progress. Finish or approve it first.", "count_open");

        // An opening count is allowed only before the location has any approved count.
        if (r.IsOpening && await db.StockCounts.AnyAsync(c => c.LocationId == r.LocationId && c.Status == StockCountStatus.Approved, ct))
            throw new DomainException(location.Name + " has been counted before: only the first count can be the opening stock.", "not_first");

        // A partial count lists the chosen ITEMS; a whole-place count lists every active one.
        var items = db.StockItems.AsNoTracking().Where(i => i.Active);
        if (r.Kind == StockCountKind.Partial)
        {
            var ids = r.ItemIds ?? [];
            if (ids.Count == 0) throw new DomainException("Pick the items to count.");
            items = items.Where(i => ids.Contains(i.Id));
        }

        var count = new StockCount
        {
            LocationId = location.Id,
            Kind = r.Kind,
            IsOpening = r.IsOpening,
            Status = StockCountStatus.Draft,
            AsAt = clock.GetUtcNow(),
            CountedByUserId = user.UserId
        };
        // Lines are created in category-then-name order, the same order the sheets and Get use.
        foreach (var id in await items.OrderBy(i => i.Category).ThenBy(i => i.Name).Select(i => i.Id).ToListAsync(ct))
            count.Lines.Add(new StockCountLine { CountId = count.Id, StockItemId = id });
        // A partial count whose chosen items are all inactive or unknown ends up empty and is
        // refused here.
        if (count.Lines.Count == 0) throw new DomainException("There are no stock items to count.");

        db.StockCounts.Add(count);
        // The audit record is written before SaveChanges so it is stored in the same save as the
        // new count.
        audit.Write(new AuditRecord("stock.count", LedgerSource, count.Id.ToString(), null,
            new { Status = "Draft", location.Name, Kind = r.Kind.ToString(), r.IsOpening, count.AsAt }));
        await db.SaveChangesAsync(ct);
        await StockEvents.Publish(events, "counts", ct);
        return await Get(count.Id, ct);
    }

    public async Task<CountDto> Enter(Guid id, EnterCountsRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        await RequireCounter(user, ct);

        var count = await Load(id, ct);
        if (count.Status != StockCountStatus.Draft)
            throw new ConflictException("This count was submitted already.", "not_pending");

        var ids = count.Lines.Select(l => l.StockItemId).ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        foreach (var entry in r.Lines ?? [])
        {
            var line = count.Lines.FirstOrDefault(l => l.StockItemId == entry.StockItemId)
                       ?? throw new DomainException("That item isn't in this count.");
            var item = items[line.StockItemId];

            // Each unit counted: the packs and the loose units, added up in the base unit.
            var entered = new Dictionary<string, decimal>();
            decimal? baseTotal = null;
            foreach (var (unit, qty) in entry.Entered ?? [])
            {
                // A negative quantity in any unit rejects the whole request before anything is
                // saved.
                if (qty < 0) throw new DomainException("A count of " + item.Name + " can't be below 0.");
                var factor = item.FactorOf(unit);                 // throws if that isn't one of this item's units
                entered[unit] = qty;
                // Every unit is converted to the base unit before adding. For example, 2 packs of
                // 12 plus 5 loose gives 29. If no units are entered, the total stays null, and the
                // line still counts as uncounted at submit.
                baseTotal = (baseTotal ?? 0) + qty * factor;
            }
            // Each entry replaces the line's whole set of units, so units left out of a re-entry
            // are dropped.
            line.Entered = entered;
            line.Counted = baseTotal;

            if (count.IsOpening)
            {
                // A cost is kept only on an opening count. On other counts any cost sent with the
                // entry is ignored.
                if (entry.UnitCost < 0) throw new DomainException("The cost of " + item.Name + " can't be below 0.");
                line.UnitCost = entry.UnitCost;
            }
        }
        await db.SaveChangesAsync(ct);
        return await Get(id, ct);
    }

    public async Task<CountDto> Submit(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();
        await RequireCounter(user, ct);
        var count = await Load(id, ct);
        if (count.Status != StockCountStatus.Draft)
            throw new ConflictException("This count was submitted already.", "not_pending");

        // A line left blank is NOT "zero": it would silently say the item isn't there — and pass straight
        // through the approval, because 0 − expected is the whole expected. So everything has to be
        // answered for first.
        var uncounted = count.Lines.Count(l => l.Counted is null);
        if (uncounted > 0)
            throw new DomainException(uncounted == 1
                ? "1 item not counted. Enter 0 if there are none."
                : uncounted + " items not counted. Enter 0 if there are none.", "uncounted");

        // Only lines with a positive count need a cost. A line counted at 0 may leave the cost
        // empty.
        if (count.IsOpening && count.Lines.Any(l => l.Counted > 0 && l.UnitCost is null))
            throw new DomainException("Opening stock needs a cost per unit for each item there is.", "cost_required");

        var costs = await Costs(count, ct);

        // Expected is read at submit time, not at start, and as of AsAt. Movements after the
        // count's moment are therefore left out of the comparison.
        foreach (var line in count.Lines)
            line.Expected = await OnHandAt(count.LocationId, line.StockItemId, count.AsAt, ct);

        count.VarianceValue = count.IsOpening
            ? null
            : MoneyMath.Round(count.Lines.Sum(l => l.Difference!.Value * costs[l.StockItemId]), 2);

        count.Status = StockCountStatus.Submitted;
        count.SubmittedAt = clock.GetUtcNow();
        // The submitter becomes the counter of record. That is the user the self-approval rules
        // compare against, not whoever started the draft.
        count.CountedByUserId = user.UserId;
        count.RejectNote = null;

        audit.Write(new AuditRecord("stock.count", LedgerSource, count.Id.ToString(),
            new { Status = "Draft" }, new { Status = "Submitted", count.VarianceValue }));
        await db.SaveChangesAsync(ct);
        await StockEvents.Publish(events, "counts", ct);
        return await Get(id, ct);
    }

    public async Task<CountDto> Approve(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();
        // Locking, movements, the journal and the status change all share one transaction. The
        // commit comes only after SaveChanges, so a failure anywhere leaves the count Submitted and
        // the stock untouched.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var count = await Load(id, ct);
        if (count.Status != StockCountStatus.Submitted)
            throw new ConflictException("This count isn't waiting for approval.", "not_pending");

        // The first count can be approved by the person who took it — on an installation whose only user
        // is the one doing the setting up, it's the only way the stock comes in at all — but ONLY while
        // setup is underway. Approving your own count is the point of review turning to nothing once the
        // system is running, so from that moment it's somebody else's job.
        var bySetup = count.IsOpening && count.CountedByUserId == user.UserId && await SetupFlow.InProgress(db, ct);
        if (bySetup) await permissions.Require(user, "stock.adjust", ct: ct);
        else await access.RequireApprover(user, "stock.adjust", count.CountedByUserId, ct);

        var day = await WorkPeriods.Current(db, ct);

        var ids = count.Lines.Select(l => l.StockItemId).ToList();
        // Items are locked before they are read, so the average costs used and changed here are
        // not read under a concurrent movement of the same items.
        await book.LockItems(ids, ct);
        var items = await db.StockItems.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        // Accumulated as POSITIVES.
        decimal shorts = 0, overs = 0;
        foreach (var line in count.Lines)
        {
            var item = items[line.StockItemId];
            // A missing difference is treated as no change, so the line is skipped after its cost
            // is recorded.
            var difference = line.Difference ?? 0;

            // An opening count sets what the business actually had, so the item takes the cost its
            // shelves were bought at — the average is the WRONG number at this point, because nothing
            // was ever bought into a fresh install. A count of a line that IS empty keeps whatever the
            // item had.
            if (count.IsOpening && line.UnitCost is { } taken && line.Counted > 0)
                item.AverageCost = taken;
            // The cost is read after any opening override. So an opening line with a typed cost
            // values its difference at that cost, and every other line uses the locked item's
            // current average.
            var cost = line.UnitCost ?? item.AverageCost;       // what each one's worth, where this is done
            // The cost is written back so that Get values the difference at the same cost the
            // approval used, even if the average moves later.
            line.UnitCost = cost;                                // a surplus takes it, so it's on the page
            if (difference == 0) continue;
            // The movement is valued at the item's average cost, which for an opening line was
            // just replaced by the typed cost above. The returned value carries the sign of the
            // difference: positive for a surplus, negative for a shortfall.
            var moved = await book.Move(item.Id, count.LocationId, difference, item.AverageCost,
                count.IsOpening ? StockMovementKind.Opening : StockMovementKind.CountAdjust,
                "Count", count.Id, user.UserId, day?.Id, ct);
            // The shortfall is negated so that both totals stay positive. For example, moves of
            // +4.00 and −10.50 give overs 4.00 and shorts 10.50.
            if (moved.Value > 0) overs += moved.Value; else shorts -= moved.Value;
        }
        shorts = MoneyMath.Round(shorts, 2);
        overs = MoneyMath.Round(overs, 2);

        // What a count found missing is a loss, at each item's own cost. What it found EXTRA is a gain.
        // Where neither is material, there's nothing to post.
        var lossAccount = count.IsOpening ? "OPENING_BALANCES" : "STOCK_LOSS";
        var lines = new List<JournalLineDraft>();
        // Overs of 12.50 give Dr STOCK 12.50 and Cr STOCK_LOSS 12.50, or Cr OPENING_BALANCES on an
        // opening count. Shorts post the reverse pair.
        if (overs > 0) lines.AddRange([JournalLineDraft.Dr("STOCK", overs), JournalLineDraft.Cr(lossAccount, overs)]);
        if (shorts > 0) lines.AddRange([JournalLineDraft.Dr(lossAccount, shorts), JournalLineDraft.Cr("STOCK", shorts)]);
        var location = await db.StockLocations.Where(l => l.Id == count.LocationId).Select(l => l.Name).FirstAsync(ct);
        // When both totals round to 0, no journal is posted, but the count is still approved.
        if (lines.Count > 0)
            await ledger.Post(new JournalEntryDraft(clock.GetUtcNow(),
                (count.IsOpening ? "Opening stock" : "Stock count") + " · " + location,
                LedgerSource, count.Id.ToString(), lines, day?.Id, BusinessDate: await BusinessDates.Today(db, clock, ct)), ct);

        // The stored variance is net, with a gain positive. For example, overs 4.00 and shorts
        // 10.50 give −6.50. An opening count stores none.
        count.VarianceValue = count.IsOpening ? null : overs - shorts;
        count.Status = StockCountStatus.Approved;
        count.ApprovedByUserId = user.UserId;
        count.ApprovedAt = clock.GetUtcNow();
        audit.Write(new AuditRecord("stock.count", LedgerSource, count.Id.ToString(),
            new { Status = "Submitted" }, new { Status = "Approved", count.VarianceValue }, user.UserId,
            Actor: bySetup ? "setup" : null));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await StockEvents.Publish(events, "counts", ct);
        return await Get(id, ct);
    }

    public async Task<CountDto> Reject(Guid id, RejectStockRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        var count = await Load(id, ct);
        if (count.Status != StockCountStatus.Submitted)
            throw new ConflictException("This count isn't waiting for approval.", "not_pending");
        await access.RequireApprover(user, "stock.adjust", count.CountedByUserId, ct);
        // A rejected count returns to Draft, so the counter can edit it and submit it again.
        count.Status = StockCountStatus.Draft;
        // The note is trimmed and then capped at 300 characters. A blank note is stored as null.
        count.RejectNote = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim()[..Math.Min(r.Note.Trim().Length, 300)];
        count.VarianceValue = null;
        // Expected is cleared so the count goes back to blind, and it is recomputed at the next
        // submit.
        foreach (var line in count.Lines) line.Expected = null;     // re-read at the next submit
        audit.Write(new AuditRecord("stock.count", LedgerSource, count.Id.ToString(),
            new { Status = "Submitted" }, new { Status = "Draft", Note = count.RejectNote }, user.UserId));
        await db.SaveChangesAsync(ct);
        await StockEvents.Publish(events, "counts", ct);
        return await Get(id, ct);
    }

    public async Task<IReadOnlyList<CountListItem>> List(CancellationToken ct)
    {
        var user = session.RequireUser();
        await access.RequireAny(user, ct);
        // The list is limited to the 200 most recent counts by AsAt.
        var counts = await db.StockCounts.AsNoTracking().OrderByDescending(c => c.AsAt).Take(200).ToListAsync(ct);
        var locations = await db.StockLocations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        return counts.Select(c => new CountListItem(
            c.Id, c.AsAt, locations.GetValueOrDefault(c.LocationId, "?"),
            c.Kind.ToString(), c.IsOpening, users.GetValueOrDefault(c.CountedByUserId, "?"),
            c.ApprovedByUserId is { } by ? users.GetValueOrDefault(by) : null,
            c.Status.ToString(), c.VarianceValue)).ToList();
    }

    public async Task<CountDto> Get(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();
        await access.RequireAny(user, ct);
        var count = await db.StockCounts.AsNoTracking().Include(c => c.Lines).FirstOrDefaultAsync(c => c.Id == id, ct)
                    ?? throw new NotFoundException("Count not found.");

        var ids = count.Lines.Select(l => l.StockItemId).ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        var location = await db.StockLocations.AsNoTracking().Where(l => l.Id == count.LocationId).Select(l => l.Name).FirstAsync(ct);
        var users = await db.Users.AsNoTracking().Where(u => u.Id == count.CountedByUserId || u.Id == count.ApprovedByUserId)
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        // While a draft is open the count is BLIND: no expected balance, no difference. The totals are
        // left out too — they're the same comparison added up.
        var blind = count.Status == StockCountStatus.Draft || count.IsOpening;

        var lines = count.Lines
            .OrderBy(l => items[l.StockItemId].Category).ThenBy(l => items[l.StockItemId].Name)
            .Select(l =>
            {
                var item = items[l.StockItemId];
                // The value of a difference is that difference times what each one's worth — the LINE's
                // unit cost when the counter took one (an opening count does), else the item's average.
                var cost = l.UnitCost ?? item.AverageCost;
                return new CountLineDto(
                    item.Id, item.Name, item.BaseUnitName,
                    new[] { new CountUnitDto(item.BaseUnitName, 1m) }
                        .Concat(item.Packs.OrderByDescending(p => p.Factor).Select(p => new CountUnitDto(p.Name, p.Factor))).ToList(),
                    l.Entered,
                    l.Counted, l.Counted is { } v ? item.Describe(v) : null,
                    blind ? null : l.Expected,
                    blind || l.Expected is not { } e ? null : item.Describe(e),
                    blind ? null : l.Difference,
                    blind ? null : (l.Difference is { } d ? MoneyMath.Round(d * cost, 2) : null),
                    count.IsOpening ? l.UnitCost : null);
            }).ToList();

        // This only drives what the screen offers. It does not allow the setup self-approval that
        // Approve accepts, and Approve checks permissions again itself.
        var canApprove = count.Status == StockCountStatus.Submitted
                         && count.CountedByUserId != user.UserId
                         && await access.Check(user, "stock.adjust", ct) == PermissionValue.Allowed;

        return new CountDto(count.Id, count.LocationId, location, count.Kind.ToString(), count.IsOpening,
            count.Status.ToString(), count.AsAt,
            users.GetValueOrDefault(count.CountedByUserId, "?"), count.SubmittedAt,
            count.ApprovedByUserId is { } by ? users.GetValueOrDefault(by) : null, count.ApprovedAt,
            count.RejectNote, await WorkPeriods.Current(db, ct) is not null, blind,
            count.Lines.Count(l => l.Counted is null),
            blind ? 0 : count.Lines.Count(l => l.Difference < 0),
            blind ? null : count.VarianceValue,
            canApprove, lines, count.RowVersion);
    }

    /// <summary>The count sheet as a PDF — the packs and the loose units side by side, so the person
    /// counting writes a number for each. Blank, on purpose: an expected balance on the sheet is the
    /// count being counted towards, which is what the blind count exists to stop.</summary>
    public async Task<byte[]> SheetPdf(Guid id, CancellationToken ct)
    {
        var (location, asAt, items) = await Sheet(id, ct);
        var business = (await SettingsRegistry.Load(db, ct)).String("business.name");

        var pdf = new SimplePdf();
        float y = 0;
        void Header()
        {
            pdf.Text(40, 50, "Stock count · " + location, 18, bold: true);
            pdf.Text(40, 70, $"{business} · as at {asAt:dd MMM yyyy HH:mm} · counted by ____________________", 10);
            pdf.Text(40, 98, "Stock item", 9, bold: true); pdf.Text(300, 98, "Count (write each pack and loose units)", 9, bold: true);
            pdf.Line(40, 104, 555.28f, 104);
            y = 124;
        }

        Header();
        foreach (var (name, cells) in items)
        {
            // A new page and a repeated header start before a row would run past the bottom
            // margin.
            if (y > 781.89f) { pdf.NewPage(); Header(); }
            pdf.Text(40, y, name, 11);
            float x = 300;
            foreach (var c in cells)
            {
                pdf.Box(x, y - 13, 42, 18);
                pdf.Text(x + 46, y, c, 9);
                // The next box starts after this unit's label plus a gap, so long pack names push
                // later boxes to the right.
                x += 46 + SimplePdf.Measure(c, 9) + 14;
            }
            pdf.Line(40, y + 9, 555.28f, y + 9, 0.25f);
            y += 28;
        }
        return pdf.Build();
    }

    /// <summary>The count sheet, printed — the same columns as the PDF one. Blank, for the
    /// reason the blind count exists.</summary>
    public async Task PrintSheet(Guid id, PrintCountSheetRequest r, CancellationToken ct)
    {
        var (location, asAt, items) = await Sheet(id, ct);
        var printer = await db.Printers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == r.PrinterId && p.Active, ct)
                      ?? throw new DomainException("Choose a printer that is switched on.");
        var tz = BusinessTimeZone.Find((await SettingsRegistry.Load(db, ct)).String("business.timeZone"));
        queue.Enqueue(printer, PrintJobKind.Receipt,
            StockSlips.CountSheet(location, BusinessClock.ToLocal(asAt, tz), items,
                new SlipStyle(printer.Columns, printer.CutAfterSlip, Currency: "KES")));
        await db.SaveChangesAsync(ct);
    }

    private async Task<(string location, DateTimeOffset asAt, IReadOnlyList<(string, IReadOnlyList<string>)>)> Sheet(Guid id, CancellationToken ct)
    {
        await access.RequireAny(session.RequireUser(), ct);
        var count = await db.StockCounts.AsNoTracking().Include(c => c.Lines).FirstOrDefaultAsync(c => c.Id == id, ct)
                    ?? throw new NotFoundException("Count not found.");
        var ids = count.Lines.Select(l => l.StockItemId).ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id))
            .OrderBy(i => i.Category).ThenBy(i => i.Name).ToListAsync(ct);
        var location = await db.StockLocations.AsNoTracking().Where(l => l.Id == count.LocationId).Select(l => l.Name).FirstAsync(ct);
        var tz = BusinessTimeZone.Find((await SettingsRegistry.Load(db, ct)).String("business.timeZone"));

        // Packs are listed largest first and the base unit comes last, giving one blank box per
        // unit.
        var rows = items.Select(i => (i.Name,
            (IReadOnlyList<string>)i.Packs.OrderByDescending(p => p.Factor).Select(p => p.Name)
                .Append(i.BaseUnitName).ToList())).ToList();
        // The count time is shown in the business's time zone, while AsAt itself is stored in UTC.
        return (location, BusinessClock.ToLocal(count.AsAt, tz), rows);
    }

    /// <summary>What the book says is at a place — the sum of every movement there, up to an instant.
    /// Listed because a count is at a moment, and a backdated count is supposed to compare against the
    /// balance THEN rather than the balance now.</summary>
    public Task<decimal> OnHandAt(Guid locationId, Guid itemId, DateTimeOffset at, CancellationToken ct) =>
        db.StockMovements.Where(m => m.LocationId == locationId && m.StockItemId == itemId && m.At <= at)
            .SumAsync(m => m.Quantity, ct);

    private async Task<Dictionary<Guid, decimal>> Costs(StockCount count, CancellationToken ct)
    {
        var ids = count.Lines.Select(l => l.StockItemId).ToList();
        return await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, i => i.AverageCost, ct);
    }

    /// <summary>Counting is the storekeeper's own job. Otherwise everyone who can reach this place could
    /// raise a draft, and an unused draft is the surest way for the approval side to have to wade through
    /// entries nobody was counting.</summary>
    private async Task RequireCounter(SessionUser user, CancellationToken ct)
    {
        // Only NotAllowed blocks counting. Any other permission value lets the user count.
        if (await access.Check(user, "stock.count", ct) == PermissionValue.NotAllowed)
            throw new PermissionDeniedException("stock.count");
    }

    private async Task<StockCount> Load(Guid id, CancellationToken ct) =>
        await db.StockCounts.Include(c => c.Lines).FirstOrDefaultAsync(c => c.Id == id, ct)
        ?? throw new NotFoundException("Count not found.");
}
