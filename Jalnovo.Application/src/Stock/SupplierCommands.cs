/*
 * Lists and saves suppliers for the stock area, checking the signed-in user's permission before
 * touching data. List pairs each supplier with the amount still owed, taken from a balance
 * dictionary keyed by supplier id, and uses zero when a supplier has no entry. Save trims and
 * validates the input and rejects names already used by another supplier, ignoring case. For an
 * edit it checks the row version, then writes an audit record and saves. It returns the stored
 * values with a freshly computed owed balance.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

public sealed class SupplierCommands
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly StockAccess _access;
    private readonly IAuditLog _audit;

    public SupplierCommands(IJalnovoDb db, ICurrentSession session, StockAccess access, IAuditLog audit)
    {
        _db = db;
        _session = session;
        _access = access;
        _audit = audit;
    }

    public async Task<IReadOnlyList<SupplierDto>> List(CancellationToken ct)
    {
        // The user and access check come first, so an unauthorised caller gets no supplier data.
        await _access.RequireAny(_session.RequireUser(), ct);
        var owed = await Owed(_db, ct);
        var suppliers = await _db.Suppliers.AsNoTracking().OrderBy(s => s.Name).ToListAsync(ct);
        return suppliers
            .Select(s => new SupplierDto(s.Id, s.Name, s.Phone, s.KraPin, s.Notes, s.Active,
                owed.GetValueOrDefault(s.Id), s.RowVersion))
            .ToList();
    }

    /// <summary>How much each supplier is still owed.</summary>
    public static Task<Dictionary<Guid, decimal>> Owed(Abstractions.IJalnovoDb db, CancellationToken ct) =>
        Money.SupplierBalances.Owed(db, ct);

    public async Task<SupplierDto> Save(Guid? id, SaveSupplierRequest r, CancellationToken ct)
    {
        var user = _session.RequireUser();
        // Any permission level other than NotAllowed is enough to save.
        if (await _access.Check(user, "stock.receive", ct) == PermissionValue.NotAllowed)
            throw new PermissionDeniedException("stock.receive");

        var name = (r.Name ?? "").Trim();
        // The trimmed name must be 2 to 80 characters; for example, " A " trims to "A", which has
        // length 1 and is rejected.
        if (name.Length is < 2 or > 80)
            throw new DomainException("Give the supplier a name.", "name_invalid");

        // Excluding the supplier's own id lets an edit keep its current name; on create, id is
        // null, so every existing row is compared.
        if (await _db.Suppliers.AnyAsync(s => s.Id != id && s.Name.ToLower() == name.ToLower(), ct))
            throw new DomainException("There is already a supplier called " + name + ".", "name_taken");

        Supplier supplier;
        if (id is Guid existing)
        {
            supplier = await _db.Suppliers.FirstOrDefaultAsync(s => s.Id == existing, ct)
                ?? throw new NotFoundException("Supplier not found.");
            // A request with no RowVersion skips this check; a different value means the row
            // changed after the client loaded it.
            if (r.RowVersion is long version && version != supplier.RowVersion)
                throw new ConflictException("Someone else changed this supplier. Reload and try again.", null);
        }
        else
        {
            supplier = new Supplier();
            _db.Suppliers.Add(supplier);
        }

        supplier.Name = name;
        supplier.Phone = (r.Phone ?? "").Trim();
        // The PIN is stored trimmed and upper-case, so " a12b " becomes "A12B".
        supplier.KraPin = (r.KraPin ?? "").Trim().ToUpperInvariant();
        supplier.Notes = (r.Notes ?? "").Trim();
        supplier.Active = r.Active;

        // The audit snapshot records the normalised values just assigned, not the raw request.
        _audit.Write(new AuditRecord("stock.supplier_changed", "Supplier", supplier.Id.ToString(), null,
            new { supplier.Name, supplier.Phone, supplier.KraPin, supplier.Active },
            null, null, null, null));

        await _db.SaveChangesAsync(ct);

        // Balances are read after the save, so the returned DTO shows the current owed amount, or
        // zero if the supplier has none.
        var owed = await Owed(_db, ct);
        return new SupplierDto(supplier.Id, supplier.Name, supplier.Phone, supplier.KraPin, supplier.Notes,
            supplier.Active, owed.GetValueOrDefault(supplier.Id), supplier.RowVersion);
    }
}
