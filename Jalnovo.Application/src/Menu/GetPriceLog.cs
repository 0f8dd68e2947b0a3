using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Menu;

/// <summary>The price change log, newest first, with its ids resolved to names.</summary>
/// <remarks>
/// Only <c>Kind == Menu</c> rows; other kinds of log entries are left out of this trail.
/// </remarks>
public sealed class GetPriceLog
{
    /// <summary>
    /// Both lookups and the log rows use no tracking, as nothing here is written back.
    /// </summary>
    private readonly IJalnovoDb _db;
    private readonly MenuAccess _access;

    public GetPriceLog(IJalnovoDb db, MenuAccess access)
    {
        _db = db;
        _access = access;
    }

    public async Task<IReadOnlyList<PriceLogEntryDto>> Execute(Guid? itemId, int take, CancellationToken ct)
    {
        // The edit flags are discarded; only the view check matters for reading the log.
        await _access.RequireView(ct);

        // take is clamped to 1..500, so 0 or a negative yields one row and 10000 yields 500.
        var rows = await _db.PriceChangeLogs.AsNoTracking()
            .Where(l => l.Kind == PriceChangeKind.Menu)
            .Where(l => itemId == null || l.MenuItemId == itemId)
            .OrderByDescending(l => l.At)
            .Take(Math.Clamp(take, 1, 500))
            .ToListAsync(ct);

        // Resolved in bulk rather than a join per row: the small tables once, then plain
        // lookups while building the DTOs below.
        var items = await _db.MenuItems.AsNoTracking().ToDictionaryAsync(i => i.Id, i => i.Name, ct);
        // Whole tables are loaded into memory regardless of how few log rows came back.
        var options = await _db.ModifierOptions.AsNoTracking().ToDictionaryAsync(o => o.Id, o => o.Name, ct);
        var lists = await _db.PriceLists.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        // ChangedBy falls back to "?" for an unknown user; ApprovedBy stays null when no approver
        // is recorded.
        var users = await _db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        var terminals = await _db.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        // A null TerminalId is shown as "Admin site"; a terminal id with no matching row shows
        // "?".
        return rows.Select(l => new PriceLogEntryDto(
            At: l.At,
            ItemName: l.MenuItemId is { } m ? items.GetValueOrDefault(m) : null,
            OptionName: l.ModifierOptionId is { } o ? options.GetValueOrDefault(o) : null,
            PriceListName: l.PriceListId is { } p ? lists.GetValueOrDefault(p) : null,
            OldPrice: l.OldPrice,
            NewPrice: l.NewPrice,
            ChangedBy: users.GetValueOrDefault(l.ChangedByUserId, "?"),
            ApprovedBy: l.ApprovedByUserId is { } a ? users.GetValueOrDefault(a) : null,
            Where: l.TerminalId is { } t ? terminals.GetValueOrDefault(t, "?") : "Admin site",
            Source: l.Source)).ToList();
    }
}
