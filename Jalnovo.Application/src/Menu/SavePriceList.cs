/*
 * Creates a price list or updates one, changing only its name and active flag. It checks edit
 * rights, validates the name and enforces case-insensitive name uniqueness. On update it checks
 * the row version, then writes an audit record, saves and signals that the menu changed.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

public sealed class SavePriceList(IJalnovoDb db, MenuAccess access, IAuditLog audit)
{
    public async Task<AdminPriceListDto> Execute(Guid? id, PriceListRequest request, CancellationToken ct)
    {
        var grant = await access.RequireEdit(ct);
        var name = MenuAccess.ValidName(request.Name, 2, 40, "price list");

        var upper = name.ToUpperInvariant();
        // Matches names case-insensitively and excludes the list being edited. When id is null
        // every existing list counts, so "Happy Hour" clashes with an existing "HAPPY HOUR".
        if (await db.PriceLists.AnyAsync(l => l.Name.ToUpper() == upper && l.Id != id, ct))
            throw new DomainException($"There is already a price list called {name}.", "name_taken");

        object? old = null;
        PriceList list;
        if (id is { } existing)
        {
            list = await db.PriceLists.FirstOrDefaultAsync(l => l.Id == existing, ct)
                ?? throw new NotFoundException("Price list not found.");
            // Compares the caller's row version with the stored one, so an edit based on a stale
            // read is rejected before anything changes.
            MenuAccess.CheckVersion(list, request.RowVersion, (DbContext)db);
            if (list.IsDefault && !request.Active)
                throw new DomainException(
                    "The default price list can't be deactivated. Make another list the default first.");
            // Takes this snapshot before the fields are overwritten, so the audit record keeps the
            // prior values. On create it stays null.
            old = new { list.Name, list.Active };
        }
        else
        {
            list = new PriceList();
            db.PriceLists.Add(list);
        }

        list.Name = name;
        list.Active = request.Active;
        audit.Write(new AuditRecord("menu.price_list_changed", nameof(PriceList), list.Id.ToString(),
            old, new { list.Name, list.Active }, grant.ApprovedByUserId));
        await MenuAccess.Save(db, ct);
        // Runs only after the save succeeds, so a failed save does not announce a change.
        await access.Changed(ct);
        return new AdminPriceListDto(list.Id, list.Name, list.Active, list.IsDefault, list.RowVersion);
    }
}
