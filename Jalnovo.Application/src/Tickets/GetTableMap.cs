using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Day;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Service;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Get the room at a glance: every active table grouped by area with its live tickets, who opened/locked
/// each, the figures per ticket, and whether a work period is open. Never cached: the map carries the current
/// table-map version so callers can tell whether anything changed.
/// </summary>
public sealed class GetTableMap
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly TableMapVersion _version;
    private readonly TicketAccess _access;
    private readonly TimeProvider _clock;

    public GetTableMap(IJalnovoDb db, ICurrentSession session, TableMapVersion version, TicketAccess access, TimeProvider clock)
    {
        _db = db;
        _session = session;
        _version = version;
        _access = access;
        _clock = clock;
    }

    // onlyTableIds: when set and non-empty, only tiles for these tables are returned.
    public async Task<TableMapDto> Execute(IReadOnlyCollection<Guid>? onlyTableIds, CancellationToken ct)
    {
        // Resolve the caller once, then one query walks the active tables + their open tickets + every
        // name/lock/money figure the tiles need.
        SessionUser me = _session.RequireUser();
        // The version is read before the query, so a change that lands during the query leaves the
        // map tagged with the older version, and the next comparison still sees a difference.
        long version = _version.Current;
        // A single timestamp is taken so that every ticket figure, every idle time and the map's
        // own time are measured against the same instant.
        var now = _clock.GetUtcNow();
        var settings = await PosSettings.Load(_db, ct);
        var rule = await MoneySettings.Rounding(_db, ct);
        var period = await WorkPeriods.Current(_db, ct);
        var tables = _db.Tables.AsNoTracking().Where(t => t.Active && t.Area.Active);
        // A null or empty filter means every active table. Tables whose area is inactive stay
        // excluded even when their id is asked for.
        if (onlyTableIds != null && onlyTableIds.Count > 0)
            tables = tables.Where(t => onlyTableIds.Contains(t.Id));
        var anchors = await tables
            .Select(t => new
            {
                t.Id, t.Name, t.AreaId, t.SortOrder, AreaName = t.Area.Name, AreaSort = t.Area.SortOrder,
                Tickets = _db.Tickets
                    .Where(k => k.TableId == t.Id && k.Status == TicketStatus.Open)
                    .Select(k => new TicketRow(k.Id, k.Number, k.TableId, k.CustomerName, k.OpenedByUserId,
                        _db.Users.Where(u => u.Id == k.OpenedByUserId).Select(u => u.Name).FirstOrDefault(),
                        k.Lines.Where(l => l.VoidedAt == null && l.Status != OrderLineStatus.Voided && l.Status != OrderLineStatus.Cancelled)
                            .Select(l => l.Gross - l.Discount).ToList(),
                        k.OpenedAt, k.LastActivityAt,
                        k.OpenedByUserId == me.UserId || k.Lines.Any(l => l.AddedByUserId == me.UserId),
                        k.LockTerminalId, k.LockUserId, k.LockExpiresAt,
                        _db.UserSessions.Any(s => s.Id == k.LockSessionId && s.EndedAt == null),
                        _db.Terminals.Where(x => x.Id == k.LockTerminalId).Select(x => x.Name).FirstOrDefault(),
                        _db.Users.Where(u => u.Id == k.LockUserId).Select(u => u.Name).FirstOrDefault(),
                        k.Lines.Count(l => l.Status == OrderLineStatus.New),
                        k.Payments.Where(p => p.Status == PaymentStatus.Pending).Select(p => p.Amount).ToList()))
                    .ToList(),
            })
            .ToListAsync(ct);
        // Materialize + sort in memory (NaturalOrder rules out a DB-side OrderBy).
        var ordered = anchors.OrderBy(r => r.AreaSort).ThenBy(r => r.AreaName).ThenBy(r => r.SortOrder).ThenBy(r => r.Name, NaturalOrder.Instance).ToList();
        // Areas are taken from the already sorted rows, so DistinctBy keeps the first row per area
        // and the area list follows the same area order as the tiles. An area with no listed
        // active table never appears.
        var areas = ordered.Select(r => new AreaDto(r.AreaId, r.AreaName, r.AreaSort)).DistinctBy(a => a.Id).ToList();
        // One flag read for the whole map — when set, other staff's tickets collapse to summary-only (Hidden()).
        var hidden = await _access.OthersHidden(me, ct);
        // Empty tiles get no idle time.
        var tiles = ordered.Select(r =>
        {
            // Tickets on a tile are ordered by open time, with the ticket number breaking ties
            // between tickets opened at the same instant. The hidden check compares the opener
            // only, so a ticket the caller merely added lines to is still collapsed.
            var summaries = r.Tickets
                .OrderBy(k => k.OpenedAt)
                .ThenBy(k => k.Number)
                .Select(k => k.ToDto(now, rule))
                .Select(k => hidden && k.OpenedById != me.UserId ? k.Hidden() : k)
                .ToList();
            // Idle time is computed from the last activity of every open ticket at the table,
            // together with the configured idle limit.
            int? idle = summaries.Count == 0 ? null : TableIdle.Minutes(summaries.Select(t => t.LastActivityAt), now, settings.TableIdleLimit);
            return new TableTileDto(r.Id, r.Name, r.AreaId, r.SortOrder, summaries, idle);
        }).ToList();
        // A work period counts as open whenever one is returned, whether or not the table list is
        // empty.
        return new TableMapDto(version, now, period != null, settings.TableIdleMinutes, areas, tiles);
    }
}
