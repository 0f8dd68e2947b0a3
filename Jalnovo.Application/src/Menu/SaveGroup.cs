/*
 * Creates or updates an option group from a request, along with its options and its links to
 * categories and menu items, then writes an audit entry and saves. Execute checks edit permission
 * and validates the group name, the option names and the selection limits before it loads or
 * creates the group. For an existing group it passes the request's row version to
 * MenuAccess.CheckVersion. Options are matched to the request by id, new ones are added, and
 * existing ones missing from the request are switched off. SetAssignments then brings the
 * assignment rows in line with the requested category and item ids, and MenuAccess.Save commits
 * everything after the audit record is written.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

public sealed class SaveGroup(IJalnovoDb db, MenuAccess access, IAuditLog audit)
{
    public async Task<SavedRef> Execute(Guid? id, GroupRequest request, CancellationToken ct)
    {
        var grant = await access.RequireEdit(ct);
        var name = MenuAccess.ValidName(request.Name, 2, 60, "option group");
        var upper = name.ToUpperInvariant();

        // Names are compared in upper case on both sides, so "Sauces" and "SAUCES" clash. On
        // create, id is null, so g.Id != id holds for every row and any match counts. On update,
        // the group's own row is excluded.
        if (await db.ModifierGroups.AnyAsync(g => g.Name.ToUpper() == upper && g.Id != id, ct))
            throw new DomainException($"There is already an option group called {name}.", "name_taken");

        var options = request.Options ?? Array.Empty<OptionRequest>();
        var optionNames = options.Select(o => MenuAccess.ValidName(o.Name, 1, 60, "option")).ToList();
        // Duplicates are found without regard to case: "Mayo" and "mayo" give 1 distinct name out
        // of 2, and the request is rejected.
        if (optionNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != optionNames.Count)
            throw new DomainException("Each option needs a different name.", "group_invalid");
        // Only active options count toward the shape check, along with the min and max. A non-null
        // result is the message returned to the user.
        var shape = ModifierGroup.Problem(
            request.MinSelect, request.MaxSelect, options.Count(o => o.Active));
        if (shape is not null) throw new DomainException(shape, "group_invalid");

        object? before = null;
        ModifierGroup group;
        if (id is { } existing)
        {
            // Options are loaded with the group so the id lookup in the loop below and the
            // switch-off pass can see the existing options.
            group = await db.ModifierGroups.Include(g => g.Options).FirstOrDefaultAsync(g => g.Id == existing, ct)
                    ?? throw new NotFoundException("Option group not found.");
            MenuAccess.CheckVersion(group, request.RowVersion, (DbContext)db);
            // The before snapshot is taken before any field is overwritten, so the audit record
            // can hold both the old and the new values.
            before = View(group);
        }
        else
        {
            group = new ModifierGroup();
            db.ModifierGroups.Add(group);
        }
        group.Name = name;
        group.MinSelect = request.MinSelect;
        group.MaxSelect = request.MaxSelect;
        group.SortOrder = request.SortOrder;
        group.Active = request.Active;

        for (var index = 0; index < options.Count; index++)
        {
            var optionRequest = options[index];
            // An id that is not among this group's options is rejected rather than created. A
            // request entry without an id becomes a new option.
            var option = optionRequest.Id is { } oid
                ? group.Options.FirstOrDefault(x => x.Id == oid)
                  ?? throw new DomainException("Unknown option.", "group_invalid")
                : null;
            if (option is null)
            {
                option = new ModifierOption { GroupId = group.Id };
                group.Options.Add(option);
                db.ModifierOptions.Add(option);
            }
            // optionNames was built from options in the same order, so index points to this
            // option's validated name.
            option.Name = optionNames[index];
            option.SortOrder = optionRequest.SortOrder;
            option.Active = optionRequest.Active;
        }
        // Options left off the list are switched off rather than deleted.
        foreach (var gone in group.Options.Where(x => options.All(o => o.Id != x.Id)).ToList())
            if (db.Entry(gone).State != Microsoft.EntityFrameworkCore.EntityState.Added)
                gone.Active = false;

        // Null id lists count as empty, so leaving out CategoryIds removes every category
        // assignment of the group.
        await SetAssignments(group.Id, request.CategoryIds ?? Array.Empty<Guid>(),
            request.ItemIds ?? Array.Empty<Guid>(), ct);

        // The after snapshot reflects the changes just made, but it is taken before saving.
        audit.Write(new AuditRecord("menu.group_changed", "ModifierGroup", group.Id.ToString(),
            before, View(group), grant.ApprovedByUserId));
        await MenuAccess.Save(db, ct);
        await access.Changed(ct);
        // The row version is read after saving and returned to the caller for its next edit.
        return new SavedRef(group.Id, group.RowVersion);
    }

    private async Task SetAssignments(Guid groupId, IReadOnlyList<Guid> categoryIds,
        IReadOnlyList<Guid> itemIds, CancellationToken ct)
    {
        // Duplicates are removed first so the counts below line up: [A, A] becomes [A], and 1 row
        // found equals 1. Any id without a row leaves the count short and rejects the request.
        // Empty lists pass with 0 == 0.
        var cats = categoryIds.Distinct().ToList();
        var items = itemIds.Distinct().ToList();
        if (await db.Categories.CountAsync(c => cats.Contains(c.Id), ct) != cats.Count
            || await db.MenuItems.CountAsync(i => items.Contains(i.Id), ct) != items.Count)
            throw new DomainException("Unknown category or item.", "group_invalid");

        // A row with a CategoryId is kept only while that category is requested, and likewise for
        // a MenuItemId. New rows are added only for ids that no current row holds.
        var current = await db.ModifierGroupAssignments.Where(a => a.GroupId == groupId).ToListAsync(ct);
        db.ModifierGroupAssignments.RemoveRange(current.Where(a =>
            (a.CategoryId is { } c && !cats.Contains(c)) ||
            (a.MenuItemId is { } i && !items.Contains(i))));
        foreach (var category in cats.Where(c => current.All(a => a.CategoryId != c)))
            db.ModifierGroupAssignments.Add(new ModifierGroupAssignment { GroupId = groupId, CategoryId = category });
        foreach (var item in items.Where(i => current.All(a => a.MenuItemId != i)))
            db.ModifierGroupAssignments.Add(new ModifierGroupAssignment { GroupId = groupId, MenuItemId = item });
    }

    /// <summary>
    /// The audit snapshot lists options by SortOrder and carries only their names and active flags.
    /// </summary>
    private static object View(ModifierGroup g) => new
    {
        g.Name, g.MinSelect, g.MaxSelect, g.Active,
        Options = g.Options.OrderBy(o => o.SortOrder).Select(o => new { o.Name, o.Active }),
    };
}
