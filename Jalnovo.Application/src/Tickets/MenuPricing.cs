using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// What stands now for a terminal's menu — the price list it sells from, the business's VAT rate and
/// the modifier sets — handed over as a <see cref="Pricer"/>.
/// </summary>
public sealed class MenuPricing(IJalnovoDb db)
{
    public async Task<Pricer> For(Guid terminalId, CancellationToken ct)
    {
        // FirstAsync throws when the terminal does not exist.
        var terminal = await db.Terminals.AsNoTracking().FirstAsync(t => t.Id == terminalId, ct);

        // The default, and the list the terminal sells from — its own, when one is set and active.
        // Otherwise the terminal sells from the default.
        var lists = await db.PriceLists.AsNoTracking().ToListAsync(ct);
        // The default list is needed even when the terminal has its own, as the pricer is also
        // given its id.
        var defaultList = lists.FirstOrDefault(l => l.IsDefault) ?? throw new ConflictException("There is no default price list.");
        // A list that is set but inactive falls back to the default, so an inactive list is never
        // sold from.
        var list = lists.FirstOrDefault(l => l.Id == terminal.PriceListId && l.Active) ?? defaultList;

        // The business's one VAT rate, 16% when none is set.
        var settings = await db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        // Only a missing row gives 16; a set rate, including 0, is used as it is.
        var vat = settings?.VatRate ?? 16m;

        // The active modifier sets with their options, and where they are assigned.
        var groups = await db.ModifierGroups.AsNoTracking().Include(g => g.Options)
            .Where(g => g.Active).ToDictionaryAsync(g => g.Id, ct);
        var assignments = await db.ModifierGroupAssignments.AsNoTracking().ToListAsync(ct);

        // The groups and assignments are read once here and held by the pricer.
        return new Pricer(db, list.Id, defaultList.Id, vat, groups, assignments);
    }
}
