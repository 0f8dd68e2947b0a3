using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Money;

/// <summary>
/// The categories money is spent under. They keep their own order, and a
/// category can be switched off instead of deleted.
///
/// Switching a category off is the ordinary way to retire one. Deleting is only
/// allowed while nothing on any money document, any drawer movement or any ledger
/// line names it, so taking a category out never changes what has been recorded.
/// </summary>
public sealed class ExpenseCategories(
    IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IAuditLog audit)
{
    /// <summary>Every category, in its order and then by name.</summary>
    public async Task<IReadOnlyList<ExpenseCategoryDto>> List(CancellationToken ct)
    {
        // Any signed-in user may list categories; only changes require cash.book edit rights.
        session.RequireUser();

        // Loaded once per call so each row's in-use flag comes from a single set, not one query
        // per category.
        var used = await InUse(ct);

        // The list is ordered in the database and mapped in memory, because the in-use lookup is a
        // local set.
        return (await db.ExpenseCategories.AsNoTracking()
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync(ct))
            .Select(c => new ExpenseCategoryDto(c.Id, c.Name, c.Active, used.Contains(c.Id), c.RowVersion))
            .ToList();
    }

    /// <summary>Add a category, or change the name or the switch on one.</summary>
    public async Task<IReadOnlyList<ExpenseCategoryDto>> Save(Guid? id, SaveCategoryRequest r, CancellationToken ct)
    {
        await Require(ct);

        // A missing name becomes empty, so it fails the length check below rather than throwing on
        // null.
        var name = (r.Name ?? "").Trim();
        // Length is checked after trimming, so "  a  " counts as one character and is rejected.
        if (name is { Length: < 2 or > ExpenseCategory.MaxNameLength })
            throw new DomainException("Give the category a name.", "name_invalid");

        // The comparison ignores case, so "Gas" and "gas" clash. On a new category id is null, so
        // every row is compared.
        var clash = await db.ExpenseCategories.AnyAsync(
            c => c.Id != id && c.Name.ToLower() == name.ToLower(), ct);
        if (clash)
            throw new DomainException($"There is already a category called {name}.", "name_taken");

        ExpenseCategory category;
        if (id is { } existing)
        {
            category = await db.ExpenseCategories.FirstOrDefaultAsync(c => c.Id == existing, ct)
                ?? throw new NotFoundException("Category not found.");
            // The version check only runs when the caller sends one. Without it, the last save
            // wins.
            if (r.RowVersion is { } version && version != category.RowVersion)
                throw new ConflictException("Someone else changed this category. Reload and try again.", null);
        }
        else
        {
            // New categories go to the end, ten past the current highest. For example, 10, 20 and
            // 30 give 40, and an empty table gives 10.
            category = new ExpenseCategory { SortOrder = (await db.ExpenseCategories.MaxAsync(c => (int?)c.SortOrder, ct) ?? 0) + 10 };
            db.ExpenseCategories.Add(category);
        }

        category.Name = name;
        category.Active = r.Active;

        // Before is left null here, so the audit entry records only the new values.
        audit.Write(new AuditRecord("money.category_changed", nameof(ExpenseCategory), category.Id.ToString(),
            OldValue: null, NewValue: new { name, r.Active }));

        // The audit entry is written before saving, so it is part of the same save as the change.
        await db.SaveChangesAsync(ct);
        return await List(ct);
    }

    /// <summary>Delete a category, unless something still points at it.</summary>
    public async Task<IReadOnlyList<ExpenseCategoryDto>> Delete(Guid id, CancellationToken ct)
    {
        await Require(ct);

        var category = await db.ExpenseCategories.FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new NotFoundException("Category not found.");

        // Any single reference blocks the delete, whether from a money document, a drawer movement
        // or a ledger line.
        if ((await InUse(ct)).Contains(id))
            throw new ConflictException($"{category.Name} is in use. Switch it off instead.",
                "category_in_use");

        db.ExpenseCategories.Remove(category);
        audit.Write(new AuditRecord("money.category_changed", nameof(ExpenseCategory), id.ToString(),
            OldValue: new { category.Name }, NewValue: null));

        await db.SaveChangesAsync(ct);
        return await List(ct);
    }

    private async Task Require(CancellationToken ct)
    {
        var user = session.RequireUser();
        // Only Allowed passes. A read-only grant is refused the same as no grant.
        if (await permissions.Check(user, "cash.book", ct) != PermissionValue.Allowed)
            throw new PermissionDeniedException("cash.book");
    }

    /// <summary>The categories something still points at, so they cannot be removed.</summary>
    private async Task<HashSet<Guid>> InUse(CancellationToken ct)
        => (await db.MoneyDocuments.Where(d => d.CategoryId != null).Select(d => d.CategoryId!.Value)
            .Union(db.DrawerMovements.Where(m => m.CategoryId != null).Select(m => m.CategoryId!.Value))
            .Union(db.JournalLines.Where(l => l.ExpenseCategoryId != null).Select(l => l.ExpenseCategoryId!.Value))
            .ToListAsync(ct)).ToHashSet();
}
