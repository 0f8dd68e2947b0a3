/*
 * Changes the add-on prices of options in one group. Each change is logged with its old and new
 * price, and one audit entry is written for the whole batch. Execute checks price permission,
 * loads the group with its options, checks the row version, and then walks the requested option id
 * and price pairs. Unchanged prices are skipped, and each changed one gets a PriceChangeLog row.
 * When nothing changed, it returns 0 without saving or auditing.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

public sealed class SetOptionPrices(IJalnovoDb db, MenuAccess access, IAuditLog audit, TimeProvider clock)
{
    /// <summary>The number of parts whose price moved; 0 when nothing did.</summary>
    public async Task<int> Execute(Guid groupId, OptionPricesRequest request, CancellationToken ct)
    {
        var grant = await access.RequirePrices(ct);
        var group = await db.ModifierGroups.Include(g => g.Options)
                        .FirstOrDefaultAsync(g => g.Id == groupId, ct)
                    ?? throw new NotFoundException("Option group not found.");
        MenuAccess.CheckVersion(group, request.RowVersion, (DbContext)db);

        // All log rows from one call share this single timestamp.
        var when = clock.GetUtcNow();
        var changes = new List<object>();
        foreach (var (optionId, price) in request.AddOns)
        {
            var option = group.Options.FirstOrDefault(o => o.Id == optionId)
                         ?? throw new DomainException("Unknown option.", "group_invalid");
            // The price is checked before the equality test, so an invalid price fails even when
            // it matches the stored one.
            SetItemPrices.CheckPrice(price, true);
            if (option.PriceAddOn == price) continue;
            db.PriceChangeLogs.Add(new PriceChangeLog
            {
                ModifierOptionId = option.Id, OldPrice = option.PriceAddOn, NewPrice = price,
                ChangedByUserId = access.User.UserId, ApprovedByUserId = grant.ApprovedByUserId,
                TerminalId = access.TerminalId, Source = "admin", At = when,
            });
            changes.Add(new { option.Name, From = option.PriceAddOn, To = price });
            option.PriceAddOn = price;
        }
        if (changes.Count == 0) return 0;

        // This makes the group's own row part of the save, even though only its options' prices
        // changed.
        db.Entry(group).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
        audit.Write(new AuditRecord("menu.prices_changed", "ModifierGroup", group.Id.ToString(),
            null, new { group.Name, Changes = changes }, grant.ApprovedByUserId));
        await MenuAccess.Save(db, ct);
        await access.Changed(ct);
        // The count covers each request entry whose price differed from the stored one.
        return changes.Count;
    }
}
