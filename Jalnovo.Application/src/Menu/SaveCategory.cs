/*
 * Runs three admin commands on menu categories: saving one (create or edit), reordering all of
 * them, and deactivating one. Each command first requires edit rights. It then changes the tracked
 * entities and writes an audit record. Only after that does it save through MenuAccess.Save and
 * call access.Changed. Edits to an existing category compare the request's row version before
 * anything changes, and sort orders are kept in steps of ten.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

/// <summary>Create or change a category.</summary>
public sealed class SaveCategory(IJalnovoDb db, MenuAccess access, IAuditLog audit)
{
    public async Task<AdminCategoryDto> Execute(Guid? id, CategoryRequest request, CancellationToken ct)
    {
        var grant = await access.RequireEdit(ct);
        var name = MenuAccess.ValidName(request.Name, 2, 60, "category");
        var upper = name.ToUpperInvariant();

        // The name check ignores case by comparing uppercase forms. On an edit, the category's own
        // row is excluded, so renaming a category only in case is allowed.
        if (await db.Categories.AnyAsync(c => c.Name.ToUpper() == upper && c.Id != id, ct))
            throw new DomainException($"There is already a category called {name}.", "name_taken");

        object? before = null;
        Category category;

        if (id is { } existing)
        {
            category = await db.Categories.FirstOrDefaultAsync(c => c.Id == existing, ct)
                ?? throw new NotFoundException("Category not found.");
            MenuAccess.CheckVersion(category, request.RowVersion, (DbContext)db);
            before = new { category.Name, category.Active, category.ItemsPerPage };
        }
        else
        {
            // A new category goes after the last one. If the highest sort order is 30, it gets 40.
            // The nullable cast makes MaxAsync return null on an empty table, giving 0 + 10 = 10.
            var sort = await db.Categories.MaxAsync(c => (int?)c.SortOrder, ct) ?? 0;
            category = new Category { SortOrder = sort + 10 };
            db.Categories.Add(category);
        }

        // A null ItemsPerPage passes, meaning one scrolling page. The range check runs before any
        // value is copied onto the category or saved.
        if (request.ItemsPerPage is { } pages and not (>= Category.MinItemsPerPage and <= Category.MaxItemsPerPage))
            throw new DomainException("Items per page must be from 4 to 60, or empty for one scrolling page.",
                "items_per_page");

        category.Name = name;
        category.Active = request.Active;
        category.ItemsPerPage = request.ItemsPerPage;

        audit.Write(new AuditRecord("menu.category_changed", nameof(Category), category.Id.ToString(),
            before, new { category.Name, category.Active, category.ItemsPerPage }, grant.ApprovedByUserId));
        await MenuAccess.Save(db, ct);
        await access.Changed(ct);

        // The item count includes only active items in this category.
        return new AdminCategoryDto(category.Id, category.Name, category.SortOrder, category.Active,
            await db.MenuItems.CountAsync(i => i.CategoryId == category.Id && i.Active, ct), category.RowVersion,
            category.ItemsPerPage);
    }
}

/// <summary>Put the categories in order. Every id is required, so a race cannot silently drop one.</summary>
public sealed class ReorderCategories(IJalnovoDb db, MenuAccess access, IAuditLog audit)
{
    public async Task Execute(ReorderRequest request, CancellationToken ct)
    {
        var grant = await access.RequireEdit(ct);
        var categories = await db.Categories.ToListAsync(ct);
        // Duplicate ids are collapsed first, so a request of [A, A, B] against three categories
        // fails the count check (2 != 3).
        var order = request.Ids.Distinct().ToList();

        if (order.Count != categories.Count || order.Any(id => categories.All(c => c.Id != id)))
            throw new DomainException("Send every category once, in the new order.");

        // Every position is rewritten as 10, 20, 30 and so on, whatever the old values were.
        for (var i = 0; i < order.Count; i++)
            categories.Single(c => c.Id == order[i]).SortOrder = (i + 1) * 10;

        audit.Write(new AuditRecord("menu.category_changed", nameof(Category), null, null,
            new { Order = order.Select(id => categories.Single(c => c.Id == id).Name) }, grant.ApprovedByUserId));
        await MenuAccess.Save(db, ct);
        await access.Changed(ct);
    }
}

/// <summary>Hide a category from the public menu, optionally taking its items with it.</summary>
public sealed class DeactivateCategory(IJalnovoDb db, MenuAccess access, IAuditLog audit)
{
    public async Task<int> Execute(Guid id, DeactivateCategoryRequest request, CancellationToken ct)
    {
        var grant = await access.RequireEdit(ct);
        var category = await db.Categories.FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new NotFoundException("Category not found.");
        MenuAccess.CheckVersion(category, request.RowVersion, (DbContext)db);

        category.Active = false;

        // If IncludeItems is false the list is empty, so the audit names no items and the result
        // is 0.
        var items = request.IncludeItems
            ? await db.MenuItems.Where(i => i.CategoryId == id && i.Active).ToListAsync(ct)
            : [];
        foreach (var item in items) item.Active = false;

        audit.Write(new AuditRecord("menu.category_changed", nameof(Category), id.ToString(), new { Active = true },
            new { Active = false, Items = items.Select(i => i.Name) }, grant.ApprovedByUserId));
        await MenuAccess.Save(db, ct);
        await access.Changed(ct);

        // Returns how many items were switched off along with the category.
        return items.Count;
    }
}
