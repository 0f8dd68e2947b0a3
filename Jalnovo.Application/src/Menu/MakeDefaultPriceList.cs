using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Promote a price list to the tenant's default, consistently.
/// </summary>
public sealed class MakeDefaultPriceList
{
    private readonly IJalnovoDb _db;
    private readonly MenuAccess _access;
    private readonly IAuditLog _audit;

    public MakeDefaultPriceList(IJalnovoDb db, MenuAccess access, IAuditLog audit)
    {
        _db = db;
        _access = access;
        _audit = audit;
    }

    public async Task Execute(Guid id, CancellationToken ct)
    {
        var grant = await _access.RequireEdit(ct);

        var list = await _db.PriceLists.FirstOrDefaultAsync(l => l.Id == id, ct)
                   ?? throw new NotFoundException("Price list not found.");

        // Returning here writes no audit record and sends no notification.
        if (list.IsDefault) return; // idempotent: already the default

        if (!list.Active)
            throw new DomainException("Activate the list before making it the default.");

        // Every live item must be priced on it. A cashier on this list must find everything;
        // a list that is missing items silently drops them off the bill.
        var gaps = await _db.MenuItems.CountAsync(
            i => i.Active && !i.Prices.Any(p => p.PriceListId == id), ct);
        // The count covers active items only; inactive items may lack a price on the default list.
        if (gaps > 0)
            throw new DomainException(
                $"{gaps} active items have no price on {list.Name}. Every item needs a price "
                + "on the default list.", "default_price_required");

        // If no list is the default yet, this is null and the audit record carries a null old
        // name.
        var old = await _db.PriceLists.FirstOrDefaultAsync(l => l.IsDefault, ct);

        // Clearing the old default and setting the new one share one transaction, so a failure
        // between the two saves rolls back rather than leaving the tenant with no default list.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        if (old is not null)
        {
            // The old default is saved before the new one is flagged, so at most one list is ever
            // marked default at any save point.
            old.IsDefault = false;
            await MenuAccess.Save(_db, ct);
        }
        list.IsDefault = true;
        _audit.Write(new AuditRecord(
            "menu.price_list_changed", "PriceList", list.Id.ToString(),
            new { Name = old?.Name }, new { Name = list.Name },
            grant.ApprovedByUserId));
        await MenuAccess.Save(_db, ct);
        await tx.CommitAsync(ct);

        // Every open till may be re-skinning itself against the old default.
        await _access.Changed(ct);
    }
}
