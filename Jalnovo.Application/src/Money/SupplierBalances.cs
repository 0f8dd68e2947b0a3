using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Money;

/// <summary>
/// What Jalnovo owes each supplier. Starts from every confirmed credit
/// delivery that has not been reversed, then applies confirmed money
/// documents that have not been reversed: bills subtract (Kind id 1),
/// opening balance lines add (Kind id 6). Balances are signed
/// (positive = you owe, negative = you're up).
/// </summary>
public static class SupplierBalances
{
    /// <summary>Jalnovo's balance per supplier, signed with owed positive.</summary>
    public static async Task<Dictionary<Guid, decimal>> Owed(IJalnovoDb db, CancellationToken ct)
    {
        // The explicit null test keeps deliveries that were never reversed, since a null compared
        // with != can drop rows in SQL. A reversal that is only drafted does not cancel the
        // delivery.
        var owed = await db.Deliveries.AsNoTracking()
            .Where(d =>
                d.Payment == DeliveryPayment.OnCredit
                && d.Status == StockDocumentStatus.Posted
                && (d.ReversalStatus == null || d.ReversalStatus != StockDocumentStatus.Posted))
            .GroupBy(d => d.SupplierId)
            .Select(g => new { g.Key, Total = g.Sum(d => d.Total) })
            .ToDictionaryAsync(x => x.Key, x => x.Total, ct);

        var docs = await db.MoneyDocuments.AsNoTracking()
            .Where(d =>
                (d.Kind == MoneyDocumentKind.SupplierPayment || d.Kind == MoneyDocumentKind.OpeningBalances)
                && d.Status == MoneyDocumentStatus.Posted
                && (d.ReversalStatus == null || d.ReversalStatus != MoneyDocumentStatus.Posted))
            .ToListAsync(ct);

        // Suppliers with no credit deliveries enter the dictionary here, so their balance can go
        // negative. For example, 500 in deliveries less a 700 bill gives -200. A bill without a
        // supplier is ignored.
        foreach (var d in docs)
        {
            // A bill reduces what is owed; opening balance lines add to it.
            if (d.Kind == MoneyDocumentKind.SupplierPayment && d.SupplierId is { } billSupplier)
                owed[billSupplier] = owed.GetValueOrDefault(billSupplier) - d.Amount;
            // Lines without a supplier are skipped. One document can move several suppliers'
            // balances.
            foreach (var line in d.OpeningLines.Where(l => l.SupplierId.HasValue))
                owed[line.SupplierId!.Value] = owed.GetValueOrDefault(line.SupplierId!.Value) + line.Amount;
        }

        // Suppliers whose totals net to zero still keep an entry.
        return owed;
    }
}
