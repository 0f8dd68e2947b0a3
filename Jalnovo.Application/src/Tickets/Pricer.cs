using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Menu;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Prices a menu item for a tendering terminal. SERVER-SIDE and AUTHORITATIVE, like a till's —
/// a client may send an option id and nothing else about pricing; it can't set its own price,
/// and it can't name a modifier that the item's assignments don't reach.
/// </summary>
public sealed class Pricer(IJalnovoDb db, Guid listId, Guid defaultListId,
                           decimal businessVat, IReadOnlyDictionary<Guid, ModifierGroup> groups,
                           IReadOnlyCollection<ModifierGroupAssignment> assignments)
{
    /// <summary>
    /// Every pricing input comes from the server; the client supplies only the item id and option
    /// ids.
    /// </summary>
    public async Task<PricedItem> Price(Guid menuItemId, IReadOnlyCollection<Guid> optionIds, CancellationToken ct)
    {
        var item = await db.MenuItems.AsNoTracking().Include(i => i.Prices)
            .FirstOrDefaultAsync(i => i.Id == menuItemId, ct)
            ?? throw new DomainException("That item is no longer on the menu.");
        // An inactive item is refused with the same message as a missing one.
        if (!item.Active) throw new DomainException("That item is no longer on the menu.");

        var price = MenuRules.PriceOn(item, listId)
            ?? MenuRules.PriceOn(item, defaultListId)  // this terminal's list, then the default
            ?? throw new DomainException($"{item.Name} has no price on this terminal's price list.");

        var (direct, groupIds) = MenuRules.GroupsOf(item, assignments);
        // Assigned groups absent from the groups dictionary are dropped, so their options can't be
        // chosen and their min/max rules aren't checked.
        var reachable = groupIds.Concat(direct).Distinct()
            .Where(groups.ContainsKey).Select(g => groups[g]).OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToList();
        // Duplicate ids collapse, so sending the same option twice counts and charges once.
        var chosenIds = (optionIds ?? []).Distinct().ToList();

        // Each chosen id must exist under a group this item actually reaches, and be active —
        // a client cannot quietly add an "Extra cheese" to a drink it was never offered on.
        var chosen = new List<(ModifierGroup Group, ModifierOption Option)>();
        foreach (var id in chosenIds)
        {
            // If an option sits under two reachable groups, the first in sort order takes it, and
            // only that group's count includes it.
            var hit = reachable.SelectMany(g => g.Options.Where(o => o.Active && o.Id == id).Select(o => (Group: g, Option: o))).FirstOrDefault();
            if (hit.Option is null)
                throw new DomainException("That choice isn't available for " + item.Name + ".");
            chosen.Add(hit);
        }

        // Every group answers to its rule — too few or too many choices is refused.
        foreach (var group in reachable)
        {
            // A group with MinSelect above zero fails when nothing in it is chosen, even if the
            // client sent no options.
            var n = chosen.Count(p => p.Group.Id == group.Id);
            if (n < group.MinSelect || n > group.MaxSelect)
                throw new DomainException($"{item.Name}: {group.Name} · {ModifierGroup.ChoiceText(group.MinSelect, group.MaxSelect)}.");
        }

        // Sorting makes the modifier text independent of the order the client sent ids in.
        var picked = chosen.OrderBy(p => p.Group.SortOrder).ThenBy(p => p.Group.Name)
            .ThenBy(p => p.Option.SortOrder).ThenBy(p => p.Option.Name).ToList();
        var modifiers = picked.Count == 0 ? null : string.Join(", ", picked.Select(p => p.Option.Name));
        // Sorted ids give the same string for the same set of choices.
        var modifierIds = string.Join(",", chosenIds.Order());

        return new PricedItem(item.Id, item.Name, item.ShortName,
            price + picked.Sum(p => p.Option.PriceAddOn),
            item.EffectiveVatRate(businessVat), modifiers, modifierIds, item.VatExempt);
    }
}
