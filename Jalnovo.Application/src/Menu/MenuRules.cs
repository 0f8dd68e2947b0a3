using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Shared pricing / modifier resolution shared by every consumer app.
///
/// Kept deliberately tiny and free of I/O: pure functions over already-loaded data,
/// trivially unit-testable both ways.
/// </summary>
public static class MenuRules
{
    /// <summary>The group ids attached to one item, split into item-wide groups and
    /// category-wide groups, with an item-wide assignment winning a tie.</summary>
    public static (List<Guid> Item, List<Guid> Category) GroupsOf(
        MenuItem item, IReadOnlyCollection<ModifierGroupAssignment> assignments)
    {
        // Item-wide assignments WIN: a group assigned to both the item and its category is
        // listed once, as the item's own.
        var own = assignments.Where(a => a.MenuItemId == item.Id).Select(a => a.GroupId).ToList();
        // A category-wide row matches through its CategoryId; a group already in the item-wide
        // list is dropped here, so an id appears in at most one of the two lists.
        var inherited = assignments.Where(a => a.CategoryId == item.CategoryId)
            .Select(a => a.GroupId).Where(g => !own.Contains(g)).ToList();
        // Both lists keep the order of the assignments collection, and duplicate item-wide rows
        // for one group are not collapsed.
        return (own, inherited);
    }

    /// <summary>What the given price list charges for an item; <c>null</c> when that list
    /// carries no row for it, which lets the caller decide between a default and "not sold".</summary>
    public static decimal? PriceOn(MenuItem item, Guid listId) =>
        item.Prices.FirstOrDefault(p => p.PriceListId == listId)?.Price;
}
