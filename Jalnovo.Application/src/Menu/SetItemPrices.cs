/*
 * Replaces an item's prices on any number of price lists in one request, where a null price
 * removes the item from that list. Execute validates every entry with CheckPrice and checks that
 * the default list still ends with a price before touching any row, so one bad entry changes
 * nothing. It then adds, updates or removes MenuItemPrice rows, writing a PriceChangeLog and an
 * audit change entry for each list whose price actually differs, and saves once.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Set each item's price on each list. Every item must keep a price on the
/// default list, so that's a rule here, not a default.
/// </summary>
public sealed class SetItemPrices(IJalnovoDb db, MenuAccess access, IAuditLog audit, TimeProvider clock)
{
    public async Task<int> Execute(Guid itemId, ItemPricesRequest request, CancellationToken ct)
    {
        var grant = await access.RequirePrices(ct);
        var item = await db.MenuItems.Include(i => i.Prices)
            .FirstOrDefaultAsync(i => i.Id == itemId, ct)
            ?? throw new NotFoundException("Item not found.");
        MenuAccess.CheckVersion(item, request.RowVersion, (DbContext)db);

        var lists = await db.PriceLists.ToDictionaryAsync(l => l.Id, ct);
        var defaultList = lists.Values.FirstOrDefault(l => l.IsDefault)
            ?? throw new ConflictException("There is no default price list.");

        foreach (var (listId, price) in request.Prices)
        {
            if (!lists.ContainsKey(listId)) throw new DomainException("Unknown price list.");
            CheckPrice(price, request.AllowZero);
            // An explicit null on the default list is rejected here, while a request that leaves
            // the default list out is handled below.
            if (price is null && listId == defaultList.Id)
                throw new DomainException($"Every item needs a price on {defaultList.Name}.", "default_price_required");
        }

        // With no default entry in the request the stored default price counts, so a request
        // naming only other lists for an item lacking a default price is still rejected.
        var effective = request.Prices.TryGetValue(defaultList.Id, out var newDefault)
            ? newDefault
            : MenuRules.PriceOn(item, defaultList.Id);
        if (effective is null)
            throw new DomainException($"Every item needs a price on {defaultList.Name}.", "default_price_required");

        var at = clock.GetUtcNow();
        var changes = new List<object>();
        foreach (var (listId, price) in request.Prices)
        {
            var existing = item.Prices.FirstOrDefault(p => p.PriceListId == listId);
            var oldPrice = existing?.Price;
            // Unchanged prices are skipped without a log entry. Null to null also lands here, so
            // existing is non-null whenever price is null below.
            if (oldPrice == price) continue;
            if (price is null) db.MenuItemPrices.Remove(existing!);
            else if (existing is null) db.MenuItemPrices.Add(new MenuItemPrice
                { MenuItemId = item.Id, PriceListId = listId, Price = price.Value });
            else existing.Price = price.Value;

            db.PriceChangeLogs.Add(new PriceChangeLog
            {
                MenuItemId = item.Id, PriceListId = listId, OldPrice = oldPrice, NewPrice = price,
                ChangedByUserId = access.User.UserId, ApprovedByUserId = grant.ApprovedByUserId,
                TerminalId = access.TerminalId, Source = "admin", At = at
            });
            changes.Add(new { list = lists[listId].Name, from = oldPrice, to = price });
        }
        // Nothing differed, so there is no audit, no save and no change notification.
        if (changes.Count == 0) return 0;

        db.Entry(item).State = EntityState.Modified;           // bump the item's row version
        audit.Write(new AuditRecord("menu.prices_changed", "MenuItem", item.Id.ToString(),
            null, new { item = item.Name, changes }, grant.ApprovedByUserId));
        await MenuAccess.Save(db, ct);
        await access.Changed(ct);
        return changes.Count;
    }

    /// <summary>Prices are non-negative, whole cents, and zero only on request.</summary>
    public static void CheckPrice(decimal? price, bool allowZero)
    {
        // Null compares false against numbers, so a null price passes all three checks. 4.505
        // differs from its two-place rounding and is rejected, while 4.50 passes.
        if (price < 0) throw new DomainException("A price can't be negative.", "price_negative");
        if (price == 0 && !allowZero)
            throw new DomainException("A price of 0 makes the item free. Confirm to save it.", "price_zero");
        if (price is { } p && decimal.Round(p, 2) != p) throw new DomainException("Prices are in whole cents.", "price_cents");
    }
}
