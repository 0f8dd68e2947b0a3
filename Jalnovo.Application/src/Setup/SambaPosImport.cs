/*
 * Copies a SambaPOS menu, prices, order tags, tables and staff into Jalnovo without writing to the
 * SambaPOS database. Test, Preview and Apply each check permissions first. Plan then reads the
 * source once and compares it with untracked copies of what is already stored. Apply plans again,
 * then writes inside one transaction in a fixed order: price lists and categories first, because
 * items look them up by upper-cased name; then items, with each new item's id written back onto
 * its plan so tag assignments can reach it; then groups, assignments, tables and the audit entry;
 * and last the people.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Staff;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Setup;

/// <summary>
/// Connection details for a SambaPOS-For-Windows database.
/// </summary>
public sealed record SambaPosConnection(
    string Server,
    string Database,
    bool WindowsLogin,
    string User,
    string Password);

// === Preview ================================================================

/// <summary>A SambaPOS menu item.</summary>
public sealed record SambaMenuItem(int Id, string Name, string GroupCode);

/// <summary>One portion size (SambaPOS calls it <c>MenuItemPortion</c>).</summary>
public sealed record SambaPortion(int Id, int MenuItemId, string Name);

/// <summary>Reads a SambaPOS database; it never writes to it.</summary>
public interface ISambaPosSource
{
    /// <summary>
    /// SambaPosImport.Test hands back this result unchanged once the caller holds menu.edit.
    /// </summary>
    Task<string> Test(SambaPosConnection connection, CancellationToken ct = default);
    /// <summary>
    /// Plan takes everything it uses from this one result: items, portions, prices, screen items,
    /// tag groups, tags, tag maps, tables, users and the reader's own problem list.
    /// </summary>
    Task<SambaPosData> Read(SambaPosConnection connection, CancellationToken ct = default);
}

/// <summary>
/// Brings a SambaPOS menu, its prices, order tags, tables and staff into Jalnovo. Preview and Apply
/// plan from the same read; Apply plans again and writes in one transaction. What is already here
/// (matched by its SambaPOS id, else by name) is left as it is, so a second import adds nothing.
/// Each portion of a multi-portion item becomes its own item; an untagged price goes on the default
/// price list and each price tag on a list of that name.
/// </summary>
public sealed class SambaPosImport(IJalnovoDb db, ISambaPosSource source, SetupPeople people,
    ICurrentSession session, IPermissionService permissions, IAuditLog audit, IPosEvents events, TimeProvider clock)
{
    /// <summary>
    /// Prefix for ExternalRef values, which are how a later import recognises what an earlier one
    /// made. Items use "sambapos:12", or "sambapos:12:34" for portion 34; price lists use the
    /// prefix plus the list name.
    /// </summary>
    private const string Ref = "sambapos:";
    /// <summary>
    /// Only these lower-case roles can be created; at 358 each must also exist as a role SystemKey,
    /// because the dictionary lookup at 359 throws on a missing key.
    /// </summary>
    private static readonly string[] StaffRoles = ["waiter", "cashier", "supervisor"];

    public async Task<string> Test(SambaPosConnection connection, CancellationToken ct)
    {
        // Test and Preview pass no options, so they need only menu.edit.
        await Require(null, ct);
        return await source.Test(connection, ct);
    }

    public async Task<SambaPreview> Preview(SambaImportRequest request, CancellationToken ct)
    {
        await Require(null, ct);
        return (await Plan(request, ct)).Preview;
    }

    public async Task<SambaImportResult> Apply(SambaImportRequest request, CancellationToken ct)
    {
        // Passing the options (defaults when null) adds the price and staff permission checks. The
        // grant's approver is stamped on every price log and on the audit entry.
        var grant = await Require(request.Options ?? new(), ct);
        // Planning again here means Apply works from a fresh read, not from whatever the preview
        // showed.
        var plan = await Plan(request, ct);
        var user = session.RequireUser();
        var now = clock.GetUtcNow();
        // The transaction covers both SaveChanges calls and the creation of people. If a throw
        // happens before CommitAsync, disposal discards everything.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // Each new list is also stored in plan.Lists under its upper-cased name, so the price
        // lookup at 307 finds it.
        foreach (var name in plan.NewLists)
            db.PriceLists.Add(plan.Lists[name.ToUpperInvariant()] = new PriceList { Name = name, ExternalRef = Ref + name });
        // Categories go after the current highest sort order, 10 apart: with a maximum of 30, two
        // new categories get 40 and 50.
        var sort = await db.Categories.MaxAsync(c => (int?)c.SortOrder, ct) ?? 0;
        foreach (var name in plan.NewCategories)
            db.Categories.Add(plan.Categories[name.ToUpperInvariant()] = new Category { Name = name, SortOrder = sort += 10 });

        var itemSort = new Dictionary<Guid, int>();
        // Only new items are written; matched items, their prices and their categories are left as
        // they are.
        foreach (var i in plan.Items.Where(i => i.Existing is null))
        {
            // This lookup cannot miss, because Plan put each new item's category either in the
            // existing dictionary or in NewCategories, which were added at 294.
            var category = plan.Categories[i.Category.ToUpperInvariant()];
            // New items go after the last item of their category, 10 apart.
            if (!itemSort.ContainsKey(category.Id))
                itemSort[category.Id] = await db.MenuItems.Where(m => m.CategoryId == category.Id).MaxAsync(m => (int?)m.SortOrder, ct) ?? 0;
            // Example: if a category's last item sorts at 70, its next two new items get 80 and
            // 90. A category created in this run has no rows yet, so its items start at 10.
            var item = new MenuItem { Name = i.Name, ShortName = MenuItem.DefaultShortName(i.Name), CategoryId = category.Id,
                SortOrder = itemSort[category.Id] += 10, ExternalRef = i.Ref };
            foreach (var (list, price) in i.Prices)
            {
                var listId = plan.Lists[list.ToUpperInvariant()].Id;
                item.Prices.Add(new MenuItemPrice { MenuItemId = item.Id, PriceListId = listId, Price = price });
                // Logged like every other menu price, as the spreadsheet import does.
                db.PriceChangeLogs.Add(new PriceChangeLog { MenuItemId = item.Id, PriceListId = listId, NewPrice = price,
                    ChangedByUserId = user.UserId, ApprovedByUserId = grant.ApprovedByUserId, TerminalId = user.TerminalId,
                    Source = PriceChangeSources.Import, At = now });
            }
            db.MenuItems.Add(item);
            // Writing the new id back lets the tag assignments at 333 target items created in this
            // run.
            i.Existing = item.Id;
        }

        var groupSort = await db.ModifierGroups.MaxAsync(g => (int?)g.SortOrder, ct) ?? 0;
        // Starts from the groups matched during planning. Maps to groups that were skipped are
        // dropped by the filter at 331.
        var groups = new Dictionary<int, Guid>(plan.ExistingGroups);
        foreach (var (g, tags, min, max) in plan.NewGroups)
        {
            var group = new ModifierGroup { Name = g.Name.Trim(), MinSelect = min, MaxSelect = max, SortOrder = groupSort += 10, ExternalRef = Ref + g.Id };
            // Options sort 10, 20, 30 in SambaPOS tag order. Blank-named tags were already removed
            // in Plan.
            foreach (var (tag, n) in tags.Select((t, n) => (t, n)))
                group.Options.Add(new ModifierOption { GroupId = group.Id, Name = tag.Name.Trim(), PriceAddOn = tag.Price, SortOrder = (n + 1) * 10 });
            db.ModifierGroups.Add(group);
            groups[g.Id] = group.Id;
        }
        // A tag group goes on the item it names, or on the category its group code names.
        var assigned = (await db.ModifierGroupAssignments.AsNoTracking().ToListAsync(ct))
            .Select(a => (a.GroupId, a.CategoryId, a.MenuItemId)).ToHashSet();
        foreach (var map in plan.Maps.Where(m => groups.ContainsKey(m.GroupId)))
        {
            // A map naming an item targets every planned portion of that item, new or existing.
            // Items skipped in Plan are absent and get nothing. Otherwise the trimmed group code
            // is looked up among categories, including those just added; a code with no matching
            // category yields no target.
            List<(Guid? CategoryId, Guid? ItemId)> targets = map.MenuItemId is { } sambaItem
                ? plan.Items.Where(i => i.SambaItemId == sambaItem).Select(i => ((Guid?)null, i.Existing)).ToList()
                : plan.Categories.TryGetValue((map.GroupCode ?? "").Trim().ToUpperInvariant(), out var c) ? [(c.Id, null)] : [];
            // The set holds stored triples and this run's triples, so an assignment is never added
            // twice.
            foreach (var (categoryId, itemId) in targets)
                if (assigned.Add((groups[map.GroupId], categoryId, itemId)))
                    db.ModifierGroupAssignments.Add(new ModifierGroupAssignment { GroupId = groups[map.GroupId], CategoryId = categoryId, MenuItemId = itemId });
        }

        if (plan.NewTables.Count > 0)
        {
            // Tables go in the first area by sort order; a "Main" area is created only when none
            // exists.
            var area = await db.Areas.OrderBy(a => a.SortOrder).FirstOrDefaultAsync(ct);
            if (area is null) db.Areas.Add(area = new Area { Name = "Main", SortOrder = 10 });
            // Unlike the other imports, tables are numbered 1 apart after the area's highest sort
            // order; a new area starts from 0.
            var tableSort = await db.Tables.Where(t => t.AreaId == area.Id).MaxAsync(t => (int?)t.SortOrder, ct) ?? 0;
            foreach (var t in plan.NewTables)
                db.Tables.Add(new DiningTable { Name = t.Name.Trim(), AreaId = area.Id, SortOrder = ++tableSort, ExternalRef = Ref + t.Id });
        }

        // The new-item count comes from the preview, which counts planned items with no match.
        var newItems = plan.Preview.NewItems;
        var summary = $"SambaPOS import: {newItems} items, {plan.NewCategories.Count} categories, {plan.NewLists.Count} price lists, " +
            $"{plan.NewGroups.Count} modifier groups, {plan.NewTables.Count} tables, {plan.NewUsers.Count} people";
        audit.Write(new AuditRecord("menu.sambapos_imported", NewValue: new { Summary = summary, plan.NewCategories, plan.NewLists },
            ApprovedByUserId: grant.ApprovedByUserId));
        // This first save writes the menu, groups, tables and audit entry before any people are
        // created.
        await db.SaveChangesAsync(ct);

        // Saved person by person, each with a fresh PIN, inside the same transaction.
        var roles = await db.Roles.Where(r => r.SystemKey != null).ToDictionaryAsync(r => r.SystemKey!, ct);
        // SetupPeople receives each new person's name, the role entity for their chosen role, and
        // their ExternalRef. What it returns feeds the PIN sheet.
        var created = await people.Create(plan.NewUsers.Select(u => (u.Name, roles[u.Role], (string?)u.Ref)).ToList(), ct);
        await transaction.CommitAsync(ct);

        // Events go out only after the commit and only when something was added.
        if (newItems + plan.NewGroups.Count + plan.NewLists.Count > 0) await events.Publish("menu.changed", new { }, ct);
        if (plan.NewTables.Count > 0) await events.Publish("tables.changed", new { }, ct);
        var business = (await SettingsRegistry.Load(db, ct)).String("business.name");
        // The PIN sheet is returned as Base64 and only when someone was created; otherwise it is
        // null.
        return new SambaImportResult(summary, created,
            created.Count > 0 ? Convert.ToBase64String(PinSheet.Build(business, created)) : null);
    }

    private async Task<PermissionGrant> Require(SambaImportOptions? applying, CancellationToken ct)
    {
        var user = session.RequireUser();
        var grant = await permissions.Require(user, "menu.edit", null, ct);
        // The price permission is needed only when menu and prices are both being applied.
        if (applying is { Menu: true, Prices: true }) await permissions.Require(user, "menu.edit_prices", null, ct);
        if (applying is { Users: true }) await permissions.Require(user, "staff.manage", null, ct);
        return grant;
    }

    private sealed class PlannedItem
    {
        /// <summary>
        /// Ref is the ExternalRef this item gets. Category is the trimmed name, or "Other".
        /// </summary>
        public required string Name, Category, Ref;
        public required int SambaItemId;
        /// <summary>
        /// Keyed by price list name as written. TryAdd keeps the first price found for each list.
        /// </summary>
        public Dictionary<string, decimal> Prices = [];
        /// <summary>
        /// Set in Plan when a stored item matches, and set in Apply for items it creates.
        /// </summary>
        public Guid? Existing;
    }

    /// <summary>
    /// Lists and Categories are the same dictionaries Apply adds new entities into. ExistingGroups
    /// maps a SambaPOS group id to the matched Jalnovo group id.
    /// </summary>
    private sealed record Planned(
        SambaPreview Preview, List<PlannedItem> Items, List<string> NewCategories, List<string> NewLists,
        Dictionary<string, Category> Categories, Dictionary<string, PriceList> Lists,
        List<(SambaTagGroup Group, List<SambaTag> Tags, int Min, int Max)> NewGroups, Dictionary<int, Guid> ExistingGroups,
        List<SambaTagMap> Maps, List<SambaTable> NewTables, List<(string Name, string Role, string Ref)> NewUsers);

    private async Task<Planned> Plan(SambaImportRequest request, CancellationToken ct)
    {
        var o = request.Options ?? new();
        var data = await source.Read(request.Connection, ct);
        var problems = data.Problems.ToList();

        // Keyed by upper-cased name, which makes every name lookup in this class case-insensitive.
        var lists = (await db.PriceLists.AsNoTracking().ToListAsync(ct)).ToDictionary(l => l.Name.ToUpperInvariant());
        // Planning requires a price list marked default; First throws when there is none.
        var defaultList = lists.Values.First(l => l.IsDefault).Name;
        var categories = (await db.Categories.AsNoTracking().ToListAsync(ct)).ToDictionary(c => c.Name.ToUpperInvariant());
        var existing = await db.MenuItems.AsNoTracking().Select(i => new { i.Id, i.Name, i.ExternalRef }).ToListAsync(ct);
        // When an item appears on several screen menus, its first entry supplies the category.
        var screen = data.ScreenItems.GroupBy(s => s.MenuItemId).ToDictionary(g => g.Key, g => g.First().Category);

        // One entry per portion; a single portion keeps the item's own name.
        var items = new List<PlannedItem>();
        var previewItems = new List<SambaPreviewItem>();
        var newCategories = new List<string>();
        var newLists = new List<string>();
        var seen = new HashSet<string>();
        // With the menu option off, no items are planned, so no categories or lists are proposed.
        foreach (var item in o.Menu ? data.Items : [])
        {
            var portions = data.Portions.Where(p => p.MenuItemId == item.Id).ToList();
            // The screen-menu category wins when that option is on and the item has one. A value
            // that is null, or outside 2 to 60 characters once trimmed (for example "A"), becomes
            // "Other".
            var category = (o.CategoriesFromScreenMenu && screen.TryGetValue(item.Id, out var onScreen) ? onScreen : item.GroupCode)?.Trim();
            if (category is not { Length: >= 2 and <= 60 }) category = "Other";
            // An item without portions is planned once with no portion. It then gets no prices, so
            // while prices are imported a new one is skipped at 432.
            foreach (var portion in portions.Count == 0 ? [null] : portions.Cast<SambaPortion?>())
            {
                // Example: "Coffee" with portions "Small" and "Large" becomes "Coffee Small" and
                // "Coffee Large".
                var name = (portions.Count > 1 ? $"{item.Name} {portion!.Name}" : item.Name).Trim();
                var p = new PlannedItem { Name = name, Category = category, SambaItemId = item.Id,
                    Ref = Ref + item.Id + (portions.Count > 1 ? ":" + portion!.Id : "") };
                foreach (var price in o.Prices && portion is not null ? data.Prices.Where(x => x.PortionId == portion.Id) : [])
                {
                    // An untagged price goes to the default list's name; a tag is trimmed and used
                    // as a list name.
                    var list = string.IsNullOrWhiteSpace(price.PriceTag) ? defaultList : price.PriceTag.Trim();
                    // A zero price isn't brought over, as in the spreadsheet import.
                    if (price.Price <= 0 || (o.FirstPriceOnly && list != defaultList)) continue;
                    // Rounded half away from zero: 2.345 becomes 2.35.
                    p.Prices.TryAdd(list, decimal.Round(price.Price, 2, MidpointRounding.AwayFromZero));
                }
                // A match by ExternalRef is tried first, then a case-insensitive name match, so
                // items renamed after an earlier import are still found.
                p.Existing = existing.FirstOrDefault(e => e.ExternalRef == p.Ref)?.Id
                             ?? existing.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))?.Id;

                string? skip = null;
                // Checks run in order and the first failure wins. The missing-default-price check
                // applies only to new items while prices are imported.
                if (name.Length is < MenuItem.MinNameLength or > MenuItem.MaxNameLength) skip = $"{name}: the name must be 2 to 60 characters; skipped.";
                else if (!seen.Add(name.ToUpperInvariant())) skip = $"{name}: the name is there twice; the second is skipped.";
                else if (p.Existing is null && o.Prices && !p.Prices.ContainsKey(defaultList)) skip = $"{name}: no {defaultList} price; skipped.";
                if (skip is not null) { problems.Add(skip); continue; }

                // Prices are shown with up to two decimals: 4.50 prints as "4.5".
                previewItems.Add(new SambaPreviewItem(name, category, p.Existing is null ? "New" : "Existing",
                    p.Prices.Select(x => $"{x.Key}: {x.Value:0.##}").ToList()));
                items.Add(p);
                // Matched items propose no new categories or price lists.
                if (p.Existing is not null) continue;
                // A category or list counts as new only if it is in neither the stored names nor
                // earlier proposals, ignoring case.
                if (!categories.ContainsKey(category.ToUpperInvariant()) && !newCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
                    newCategories.Add(category);
                foreach (var list in p.Prices.Keys)
                    if (!lists.ContainsKey(list.ToUpperInvariant()) && !newLists.Contains(list, StringComparer.OrdinalIgnoreCase))
                        newLists.Add(list);
            }
        }

        // Order tag groups: the limits are made into a workable group, or the group is left out.
        var newGroups = new List<(SambaTagGroup, List<SambaTag>, int, int)>();
        var existingGroups = new Dictionary<int, Guid>();
        var groupNames = new List<string>();
        if (o.Modifiers)
        {
            var known = await db.ModifierGroups.AsNoTracking().Select(g => new { g.Id, g.Name, g.ExternalRef }).ToListAsync(ct);
            foreach (var g in data.TagGroups)
            {
                // Blank-named tags are dropped before the count that sets the limits.
                var tags = data.Tags.Where(t => t.GroupId == g.Id && !string.IsNullOrWhiteSpace(t.Name)).ToList();
                // Matching is by ExternalRef, then by trimmed name ignoring case, just as for
                // items.
                var here = known.FirstOrDefault(k => k.ExternalRef == Ref + g.Id)
                           ?? known.FirstOrDefault(k => string.Equals(k.Name, g.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (here is not null) { existingGroups[g.Id] = here.Id; groupNames.Add(here.Name); continue; }
                // SambaPOS counts a maximum of 0 as no limit.
                var max = g.Max < 1 ? Math.Max(1, tags.Count) : g.Max;
                // Example: a maximum of 0 with 3 tags becomes 3. A minimum of 5 is then clamped to
                // 3, and -1 to 0.
                var min = Math.Clamp(g.Min, 0, max);
                // When ModifierGroup.Problem returns text, the group is left out and the text is
                // reported.
                if (ModifierGroup.Problem(min, max, tags.Count) is { } problem) { problems.Add($"{g.Name}: {problem} Skipped."); continue; }
                newGroups.Add((g, tags, min, max));
                // The preview lists both matched and new group names.
                groupNames.Add(g.Name.Trim());
            }
        }

        var tables = new List<SambaTable>();
        var tableNames = new List<string>();
        if (o.Tables)
        {
            var known = await db.Tables.AsNoTracking().Select(t => new { t.Name, t.ExternalRef }).ToListAsync(ct);
            foreach (var t in data.Tables)
            {
                var name = t.Name.Trim();
                // A trimmed name that is empty or longer than DiningTable.MaxNameLength is
                // skipped.
                if (name.Length is < 1 or > DiningTable.MaxNameLength) { problems.Add($"Table {name}: the name is too long; skipped."); continue; }
                tableNames.Add(name);
                // A table matching a stored one by ref or name, or repeating an earlier table in
                // this import, is listed but not added.
                if (known.Any(k => k.ExternalRef == Ref + t.Id || string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase))
                    || tables.Any(n => string.Equals(n.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))) continue;
                tables.Add(t);
            }
        }

        // Each person gets the role chosen for them, else one guessed from their SambaPOS role;
        // anything but waiter, cashier or supervisor leaves them out.
        var users = new List<(string, string, string)>();
        var previewUsers = new List<SambaPreviewUser>();
        if (o.Users)
        {
            var known = await db.Users.AsNoTracking().Select(u => new { u.NormalizedName, u.ExternalRef }).ToListAsync(ct);
            foreach (var u in data.Users)
            {
                var name = u.Name.Trim();
                // Chosen roles are keyed by the SambaPOS user id as a string. Both a chosen and a
                // guessed role are lower-cased before the check against StaffRoles.
                var role = (o.UserRoles?.GetValueOrDefault(u.Id.ToString()) ?? Guess(u.Role)).ToLowerInvariant();
                // "Existing" wins over "Skipped". A person is skipped for a role outside
                // StaffRoles, a name length outside the staff limits, or a normalized name already
                // planned in this run.
                var status = known.Any(k => k.ExternalRef == Ref + u.Id || k.NormalizedName == User.Normalize(name)) ? "Existing"
                    : !StaffRoles.Contains(role) || name.Length is < StaffAccess.MinNameLength or > StaffAccess.MaxNameLength
                      || users.Any(n => User.Normalize(n.Item1) == User.Normalize(name)) ? "Skipped" : "New";
                if (status == "New") users.Add((name, role, Ref + u.Id));
                // The preview shows the SambaPOS role beside the role Jalnovo would use, even for
                // skipped people.
                previewUsers.Add(new SambaPreviewUser(u.Id.ToString(), name, u.Role ?? "", role, status));
            }
        }

        // New and existing counts are taken over planned items only, after skipped ones are
        // dropped.
        var preview = new SambaPreview(previewItems,
            items.Select(i => i.Category).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            items.SelectMany(i => i.Prices.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            groupNames, tableNames, previewUsers,
            items.Count(i => i.Existing is null), items.Count(i => i.Existing is not null), tables.Count, users.Count, problems);
        // Tag maps are kept only when modifiers are imported, so Apply adds no assignments
        // otherwise.
        return new Planned(preview, items, newCategories, newLists, categories, lists, newGroups, existingGroups,
            o.Modifiers ? [.. data.TagMaps] : [], tables, users);
    }

    /// <summary>A role for someone nobody chose one for, from the name of their SambaPOS role.</summary>
    private static string Guess(string? sambaRole) => (sambaRole ?? "").ToLowerInvariant() switch
    {
        var r when r.Contains("admin") || r.Contains("manager") || r.Contains("supervisor") => "supervisor",
        var r when r.Contains("cashier") => "cashier",
        _ => "waiter",
    };
}
