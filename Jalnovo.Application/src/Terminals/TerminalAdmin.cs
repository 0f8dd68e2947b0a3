using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Terminals;
using Jalnovo.Domain.Devices;
using DomainException = Jalnovo.Domain.Common.DomainException;

namespace Jalnovo.Application.Terminals;

/// <summary>
/// The terminals the settings screen lists and edits. Terminals are site
/// configuration, like printers — <c>devices.manage</c>; listing them is
/// gated the same as editing, because both reveal how the floor is wired.
/// </summary>
public sealed class TerminalAdmin(
    IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
    IApprovalTokenSource approval, TerminalPresence presence, TimeProvider clock)
{
    /// <summary>Require <c>devices.manage</c>, approved if the caller is junior.</summary>
    public Task<PermissionGrant> Require(CancellationToken ct) =>
        permissions.Require(session.RequireUser(), "devices.manage", approval.ApprovalToken, ct);

    /// <summary>
    /// The central printers a terminal registered automatically, from
    /// <c>Terminal.LocalPrintersJson</c> — read-only display, never parsed into a
    /// choice. A hostile or corrupt database value must not break the listing.
    /// </summary>
    public static IReadOnlyList<string> LocalPrinters(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>
    /// One row per terminal, or a single one when <paramref name="onlyId"/> is
    /// set. Status, whether someone is signed in there, who, and the last
    /// heartbeat are recomputed here on every read — they're presence, not data,
    /// and a figure stored in a column is one nobody can trust.
    /// </summary>
    public async Task<IReadOnlyList<TerminalRow>> Rows(Guid? onlyId, CancellationToken ct)
    {
        var terminals = await db.Terminals.AsNoTracking()
            .Include(t => t.DispensePrinter).Include(t => t.ReceiptPrinter)
            .Where(t => onlyId == null || t.Id == onlyId).OrderBy(t => t.Name)
            .ToListAsync(ct);
        // Price lists are loaded whether active or not, so a terminal still pointing at a
        // deactivated list keeps showing its name.
        var lists = await db.PriceLists.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        // Each row carries the location's name without a second lookup per row.
        var locations = await db.StockLocations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var posSettings = await PosSettings.Load(db, ct);
        var idle = posSettings.IdleLimit;
        var now = clock.GetUtcNow();

        var ids = terminals.Select(t => t.Id).ToList();
        // Only open sessions (EndedAt is null) on the terminals being listed are loaded. Staleness
        // is judged per row against the current time and the idle limit.
        var sessions = await db.UserSessions.AsNoTracking()
            .Where(s => ids.Contains(s.TerminalId) && s.EndedAt == null).ToListAsync(ct);
        // This loads every user, active or not, so an occupant's name resolves even when the
        // account has since changed.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        return terminals.Select(t =>
        {
            // A session that is still open in the database but past its idle limit at this moment
            // does not count as an occupant. When more than one session qualifies, the one seen
            // most recently wins.
            var occupant = sessions.Where(s => s.TerminalId == t.Id && s.EndReasonAt(now, idle) == null)
                .OrderByDescending(s => s.LastSeenAt).FirstOrDefault();
            // The checks run in order, so a revoked terminal reads "Revoked" even if it still
            // holds a live connection. A terminal that isn't paired never reaches the presence
            // check.
            var status = t.RevokedAt != null ? "Revoked" : !t.IsPaired ? "NotPaired"
                : presence.IsOnline(t.Id) ? "Online" : "Offline";
            // Takes the later of the stored heartbeat and the in-memory disconnect stamp. A null
            // entry sorts below any value, so Max is null only when both are null.
            var lastSeen = new[] { t.LastSeenAt, presence.LastDisconnect(t.Id) }.Max();
            return new TerminalRow(t.Id, t.Name, status, lastSeen,
                occupant is null ? null : users.GetValueOrDefault(occupant.UserId),
                t.AppVersion, t.PriceListId,
                t.PriceListId is { } listId ? lists.GetValueOrDefault(listId) : null,
                t.DispensePrinterId, t.DispensePrinter?.Name, t.DispenseHeader, t.EffectiveDispenseHeader,
                t.ReceiptPrinterId, t.ReceiptPrinter?.Name, t.Active, t.IsPaired,
                LocalPrinters(t.LocalPrintersJson),
                PrintRouting.Preview(t.Name, t.ReceiptPrinter?.Name, t.EffectiveDispenseHeader, t.DispensePrinter?.Name),
                t.RowVersion,
                t.SellsFromLocationId, t.SellsFromLocationId is { } loc ? locations.GetValueOrDefault(loc) : null);
        }).ToList();
    }
}

/// <summary>Every terminal, with its status, who is signed in, and its last
/// heartbeat. <c>devices.manage</c>, approved when the caller is junior.</summary>
public sealed class ListTerminals(TerminalAdmin admin)
{
    public async Task<IReadOnlyList<TerminalRow>> Execute(CancellationToken ct)
    {
        await admin.Require(ct);
        return await admin.Rows(null, ct);
    }
}

/// <summary>Rename a terminal, or change what it sees. <c>devices.manage</c>,
/// approved when the caller is junior. Writes a named audit though nothing is
/// moved — a supervisor reads "name", not a diff.</summary>
public sealed class UpdateTerminal(
    IJalnovoDb db, TerminalAdmin admin, IAuditLog audit, IPosEvents events)
{
    public async Task<TerminalRow> Execute(Guid id, TerminalRequest request, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new NotFoundException("Terminal not found.");

        // Two admins editing different columns of the same row shouldn't lose one's
        // change silently. The client echoes the version it loaded; the screen
        // reloads if it answers "stale".
        if (terminal.RowVersion != request.RowVersion)
            throw new ConflictException(
                "This terminal was changed by someone else. Reload and try again.",
                "stale");
        // The pinned row carries the version the screen loaded, so SaveChanges
        // writes `WHERE RowVersion = loaded` and raises if the row moved on.
        db.Entry(terminal).Property(t => t.RowVersion).OriginalValue = request.RowVersion;

        // A null name becomes empty and is then rejected by the length check. Surrounding spaces
        // don't count toward the 2 to 40 character limit.
        var name = (request.Name ?? "").Trim();
        if (name.Length is < 2 or > 40)
            throw new DomainException("The terminal name must be 2 to 40 characters.");
        // Names are compared case-insensitively, so "Till 1" and "TILL 1" clash. The row being
        // edited is excluded, which lets a terminal keep its own name with only a case change.
        var upper = name.ToUpperInvariant(); // terminals have no normalised column
        if (await db.Terminals.AnyAsync(t => t.Id != id && t.Name.ToUpper() == upper, ct))
            throw new DomainException($"There is already a terminal called {name}.");

        // A blank header is stored as null, which lets the terminal fall back to its effective
        // default header.
        var header = string.IsNullOrWhiteSpace(request.DispenseHeader) ? null : request.DispenseHeader.Trim();
        if (header?.Length > 40)
            throw new DomainException("The dispense header can be at most 40 characters.");

        if (request.PriceListId is { } list && !await db.PriceLists.AnyAsync(l => l.Id == list && l.Active, ct))
            throw new DomainException("Choose an active price list.");
        // Only the local stock a terminal uses is synced to it; an inactive
        // location would publish a menu it can't sell from.
        if (request.SellsFromLocationId is { } location && !await db.StockLocations.AnyAsync(l => l.Id == location && l.Active, ct))
            throw new DomainException("Choose an active stock location.");
        // Each printer that is set must exist and be active. An unset printer is skipped, and the
        // same printer may serve both roles.
        foreach (var printerId in new[] { request.DispensePrinterId, request.ReceiptPrinterId }.OfType<Guid>())
            if (!await db.Printers.AnyAsync(p => p.Id == printerId && p.Active, ct))
                throw new DomainException("Choose an active printer.");

        var before = new { terminal.Name, terminal.PriceListId, terminal.DispensePrinterId, terminal.DispenseHeader, terminal.ReceiptPrinterId, terminal.Active, terminal.SellsFromLocationId };
        // This is captured before the fields are overwritten. After the assignment the comparison
        // would always be equal.
        var priceListChanged = terminal.PriceListId != request.PriceListId;

        terminal.Name = name;
        terminal.PriceListId = request.PriceListId;
        terminal.DispensePrinterId = request.DispensePrinterId;
        terminal.DispenseHeader = header;
        terminal.ReceiptPrinterId = request.ReceiptPrinterId;
        terminal.Active = request.Active;
        // A null location leaves the current one in place, so this call never clears it. The audit
        // "after" snapshot below reflects that.
        if (request.SellsFromLocationId is { } sells) terminal.SellsFromLocationId = sells;

        audit.Write(new AuditRecord("terminal.changed", "Terminal", id.ToString(),
            before, new { terminal.Name, terminal.PriceListId, terminal.DispensePrinterId, terminal.DispenseHeader, terminal.ReceiptPrinterId, terminal.Active, terminal.SellsFromLocationId },
            grant.ApprovedByUserId));
        // A concurrent write that lands after the version check above surfaces here. It gets the
        // same "stale" answer, so the screen handles both cases alike.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { throw new ConflictException("This terminal was changed by someone else. Reload and try again.", "stale"); }

        // Every screen showing the terminal refreshes; a changed price list must
        // also reach the menu without the terminal reopening it.
        await events.Publish("terminal.status", new { id }, ct);
        if (priceListChanged) await events.Publish("menu.changed", new { }, ct);

        // The row is rebuilt from the database rather than from the tracked entity. The caller
        // then sees recomputed status and printer names exactly as the listing shows them.
        return (await admin.Rows(id, ct))[0];
    }
}

/// <summary>
/// Take a terminal out of service. The device still holds a token, so revoking
/// is where that dies, and every session there ends. <c>devices.manage</c>,
/// approved when the caller is junior. Nothing is deleted, because past sales
/// still carry the terminal.
/// </summary>
public sealed class RevokeTerminal(
    IJalnovoDb db, TerminalAdmin admin, SessionKeeper sessions, IAuditLog audit, IPosEvents events, TimeProvider clock)
{
    public async Task Execute(Guid id, CancellationToken ct)
    {
        var grant = await admin.Require(ct);
        var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Id == id, ct)
            ?? throw new NotFoundException("Terminal not found.");

        // Revoke only changes tracked state, and the single SaveChanges below commits it together
        // with the audit record. Calling it twice moves RevokedAt to the later time.
        await Revoke(db, sessions, terminal, clock.GetUtcNow(), ct);
        audit.Write(new AuditRecord("terminal.revoked", "Terminal", id.ToString(),
            new { Active = true }, new { Active = false }, grant.ApprovedByUserId));
        await db.SaveChangesAsync(ct);

        // The sessions end first, so the terminal's display of them clears in the
        // same moment it learns it is disconnected.
        await events.Publish("terminal.revoked", new { id }, ct);
        await events.Publish("terminal.status", new { id }, ct);
    }

    /// <summary>Drop the paired token and end every session there. The caller owns
    /// both the transaction and the audit record.</summary>
    public static async Task Revoke(IJalnovoDb db, SessionKeeper sessions, Terminal terminal, DateTimeOffset now, CancellationToken ct)
    {
        // With the token hash cleared, the device's existing token no longer matches anything.
        terminal.DeviceTokenHash = null;
        terminal.RevokedAt = now;
        await sessions.EndAllForTerminal(terminal.Id, "revoked", ct);
    }
}
