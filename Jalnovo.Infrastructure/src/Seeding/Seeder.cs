using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.People;
using Microsoft.EntityFrameworkCore;

namespace Jalnovo.Infrastructure.Seeding;

/// <summary>
/// First-boot data, created if missing and never changed once there: the default roles (found by their system
/// key) with a row for every permission key, the standard ledger accounts (by code), the default expense
/// categories (by name) and, on a database with no price list yet, the two standard price lists.
/// </summary>
public sealed class Seeder(IJalnovoDb db)
{
    public async Task Run(CancellationToken ct)
    {
        var roles = await db.Roles.Include(r => r.Permissions).ToListAsync(ct);
        foreach (var (name, systemKey, adminSite) in DefaultPermissions.Roles)
        {
            var role = roles.FirstOrDefault(r => r.SystemKey == systemKey);
            if (role is null)
                db.Roles.Add(role = new Role { Name = name, SystemKey = systemKey, CanUseAdminSite = adminSite });
            foreach (var key in PermissionKeys.All.Where(k => role.Permissions.All(p => p.PermissionKey != k)))
                role.Permissions.Add(new RolePermission { PermissionKey = key, Value = DefaultPermissions.For(name, key) });
        }

        var codes = await db.LedgerAccounts.Select(a => a.Code).ToListAsync(ct);
        foreach (var (code, name, type) in LedgerAccountCodes.Defaults.Where(d => !codes.Contains(d.Code)))
            db.LedgerAccounts.Add(new LedgerAccount { Code = code, Name = name, Type = type });

        var categories = await db.ExpenseCategories.Select(c => new { c.Name, c.SortOrder }).ToListAsync(ct);
        var sort = categories.Select(c => c.SortOrder).DefaultIfEmpty(0).Max();
        foreach (var name in ExpenseCategory.Defaults.Where(n => !categories.Any(c => c.Name == n)))
            db.ExpenseCategories.Add(new ExpenseCategory { Name = name, SortOrder = sort += 10 });

        if (!await db.PriceLists.AnyAsync(ct))
        {
            db.PriceLists.Add(new PriceList { Name = PriceList.StandardName, IsDefault = true });
            db.PriceLists.Add(new PriceList { Name = PriceList.Price2Name });
        }

        await db.SaveChangesAsync(ct);
    }
}
