/*
 * Builds a purchases report from posted deliveries in the period, filtered by supplier and
 * location and grouped per supplier. Each supplier group gets a footer that reconciles the
 * supplier-payables account: owed at the start, plus deliveries and opening balances, minus
 * payments, equals owed at the end. PayablesMoves reads the payables journal lines up to the
 * period end and groups them by source document and business date. It turns each group into signed
 * moves tied to a supplier through its delivery or money document. Run loads those moves once and
 * computes every balance in memory from that list.
 */
using Microsoft.EntityFrameworkCore;

using Jalnovo.Application.Money;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Reports;

/// <summary>
/// Purchases – deliveries over a period with subtotals by supplier, running into what each supplier
/// is owed.
/// </summary>
public sealed class PurchasesReport : ReportBase
{
    public override ReportDefinition Definition { get; } = new(
        Key: "purchases",
        Title: "Purchases",
        Permission: "reports.all",
        Filters: ["supplier", "location"]);

    /// <summary>One signed movement on the supplier-payables account.</summary>
    public sealed record PayablesMove(
        Guid Supplier,
        DateOnly Date,
        string Kind,
        decimal Amount,
        string Detail = "",
        bool Reversal = false,
        DateTimeOffset At = default);

    public override async Task<ReportResult> Run(ReportContext c, CancellationToken ct)
    {
        var f = c.Filters;
        var (from, to) = (c.Period.From, c.Period.To);

        // Only posted deliveries are listed. A delivery whose reversal is posted still appears
        // here and is left out of totals later.
        var deliveries = await c.Db.Deliveries.AsNoTracking()
            .Where(d => d.Date >= from && d.Date <= to && d.Status == StockDocumentStatus.Posted)
            .Where(d => f.SupplierId == null || d.SupplierId == f.SupplierId)
            .Where(d => f.LocationId == null || d.LocationId == f.LocationId)
            .OrderBy(d => d.Date).ThenBy(d => d.CreatedAt)
            .ToListAsync(ct);

        // Name lookups for rows and group titles. An id missing from either dictionary is shown as
        // "?".
        var suppliers = await c.Db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        var locations = await c.Db.StockLocations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        // Moves are loaded for every supplier up to the period end. The supplier filter is applied
        // later, to the supplier list.
        var moves = await PayablesMoves(c, to, ct);

        // Running balance for one supplier, summing every move dated on or before the given day.
        decimal OwedAt(Guid supplier, DateOnly date) =>
            moves.Where(m => m.Supplier == supplier && m.Date <= date).Sum(m => m.Amount);
        decimal MovesIn(Guid supplier, string kind) =>
            moves.Where(m => m.Supplier == supplier && m.Kind == kind && m.Date >= from && m.Date <= to)
                .Sum(m => m.Amount);

        // Suppliers shown are those with a delivery in the period, plus those whose payables at
        // the end are non-zero or who had a move in the period. This keeps a supplier with
        // payments but no deliveries visible. The list is sorted by display name.
        var supplierIds = deliveries.Select(d => d.SupplierId)
            .Concat(moves.Where(m => m.Date <= to).GroupBy(m => m.Supplier)
                .Where(g => g.Sum(m => m.Amount) != 0 || g.Any(m => m.Date >= from)).Select(g => g.Key))
            .Distinct()
            .Where(s => f.SupplierId == null || s == f.SupplierId)
            .OrderBy(s => suppliers.GetValueOrDefault(s, "?")).ToList();

        decimal endTotal = 0;
        var groups = supplierIds.Select(s =>
        {
            // The day before the period start, so moves dated on the first day count inside the
            // period, not in the opening figure.
            var owedAtStart = OwedAt(s, from.AddDays(-1));
            var delivered = MovesIn(s, "delivery");
            var opening = MovesIn(s, "opening");
            // Payment moves carry debits as negative sums, so negating shows the amount paid as
            // positive. For example, a 3000 debit gives a move of −3000 and paid = 3000.
            var paid = -MovesIn(s, "payment");
            var owedAtEnd = OwedAt(s, to);
            // Accumulated inside the Select. ToList below runs it once per supplier before the
            // table footer reads the total.
            endTotal += owedAtEnd;
            var path = new List<string>
            {
                "Owed at the start KSh " + ReportFormat.Money(owedAtStart)
                + " + deliveries on credit KSh " + ReportFormat.Money(delivered)
                + (opening != 0 ? " + opening balance KSh " + ReportFormat.Money(opening) : "")
                + " − payments KSh " + ReportFormat.Money(paid)
                + " = owed at the end KSh " + ReportFormat.Money(owedAtEnd),
            };
            // Reversed deliveries still appear as rows marked "Reversed", but the group Total
            // below excludes them.
            var lines = deliveries.Where(d => d.SupplierId == s).ToList();
            return new ReportGroup(suppliers.GetValueOrDefault(s, "?"),
                lines.Select(d => ReportRow.Of(
                    d.Date,
                    d.InvoiceNumber,
                    locations.GetValueOrDefault(d.LocationId, "?"),
                    d.Total,
                    Payment(d.Payment),
                    d.ReversalStatus == StockDocumentStatus.Posted ? "Reversed" : null)).ToList(),
                Footer: path,
                Total: lines.Where(d => d.ReversalStatus != StockDocumentStatus.Posted).Sum(d => d.Total));
        }).ToList();

        // The grand Total excludes deliveries with a posted reversal, just as each group total
        // does.
        var table = new ReportTable(
            Title: null,
            Columns:
            [
                new("date", "Date", ColumnType.Date),
                new("invoice", "Invoice", ColumnType.Text),
                new("location", "Location", ColumnType.Text),
                new("total", "Total", ColumnType.Money),
                new("payment", "Payment", ColumnType.Text),
                new("reversed", "Reversed", ColumnType.Text),
            ],
            Groups: groups,
            Totals: ReportRow.Of("Total", null, null, deliveries
                .Where(d => d.ReversalStatus != StockDocumentStatus.Posted).Sum(d => d.Total), null, null),
            Footer: ["Owed to suppliers at the end: KSh " + ReportFormat.Money(endTotal)]);

        return await Result(c, [table], ct);
    }

    /// <summary>
    /// Kinds without an explicit label fall back to the enum member name.
    /// </summary>
    private static string Payment(DeliveryPayment payment) => payment switch
    {
        DeliveryPayment.OnCredit => "On credit",
        DeliveryPayment.Mpesa => "M-Pesa",
        _ => payment.ToString(),
    };

    /// <summary>
    /// What moved in the Supplier-payables account up to the end of the period, signed (positive =
    /// what we owe more): one row per delivery, per supplier payment, per opening balance.
    /// </summary>
    public static async Task<List<PayablesMove>> PayablesMoves(ReportContext c, DateOnly to, CancellationToken ct)
    {
        var payables = await c.Db.LedgerAccounts.AsNoTracking()
            .Where(a => a.Code == "SUPPLIER_PAYABLES").Select(a => a.Id).FirstOrDefaultAsync(ct);
        // Only lines on the payables account whose entry business date is on or before the period
        // end.
        var lines = await c.Db.JournalLines.AsNoTracking()
            .Join(c.Db.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id,
                (l, e) => new { l, e })
            .Where(x => x.l.AccountId == payables && x.e.BusinessDate <= to)
            .Select(x => new { x.e.SourceType, x.e.SourceId, x.e.BusinessDate, x.e.CreatedAt,
                x.l.Credit, x.l.Debit }).ToListAsync(ct);

        var deliveries = await c.Db.Deliveries.AsNoTracking()
            .ToDictionaryAsync(d => d.Id, d => new { d.SupplierId, d.InvoiceNumber }, ct);
        var payments = await c.Db.MoneyDocuments.AsNoTracking()
            .Where(d => d.Kind == MoneyDocumentKind.SupplierPayment
                || d.Kind == MoneyDocumentKind.OpeningBalances)
            .ToDictionaryAsync(d => d.Id, ct);

        var moves = new List<PayablesMove>();
        // Grouping by source and business date merges all of one document's lines on one day into
        // a single move.
        foreach (var group in lines.GroupBy(l => new { l.SourceType, l.SourceId, l.BusinessDate }))
        {
            // Lines without a business date cannot be placed in time and are skipped.
            if (group.Key.BusinessDate is not { } day) { continue; }
            // The document id is the part of SourceId before the first ':'. Ids that do not parse
            // are skipped.
            if (group.Key.SourceId is not { } text
                || !Guid.TryParse(text.Split(':')[0], out var documentId)) { continue; }
            // Credit minus debit makes credits raise what is owed. For example, a 5000 credit with
            // no debit gives +5000.
            var sum = group.Sum(l => l.Credit - l.Debit);
            var reversal = text.EndsWith(":reversal", StringComparison.Ordinal);
            // The earliest line timestamp stands for when the move was recorded.
            var at = group.Min(l => l.CreatedAt);

            // Delivery lines whose delivery cannot be found are dropped.
            if (group.Key.SourceType == "Delivery" && deliveries.TryGetValue(documentId, out var delivery))
            {
                moves.Add(new(delivery.SupplierId, day, "delivery", sum,
                    string.IsNullOrWhiteSpace(delivery.InvoiceNumber) ? "" : "Invoice " + delivery.InvoiceNumber,
                    reversal, at));
            }
            else if (group.Key.SourceType == "Money" && payments.TryGetValue(documentId, out var paymentDoc))
            {
                // A supplier payment counts only when the document names a supplier. Its detail is
                // the source account name, plus the reference when one is set.
                if (paymentDoc.Kind == MoneyDocumentKind.SupplierPayment
                    && paymentDoc.SupplierId is { } supplier)
                {
                    var account = paymentDoc.From is { } storedAccount
                        ? MoneyActions.AccountName(storedAccount)
                        : "";
                    var detail = string.IsNullOrWhiteSpace(paymentDoc.Reference)
                        ? account : account + " · ref " + paymentDoc.Reference;
                    moves.Add(new(supplier, day, "payment", sum,
                        detail, reversal, at));
                }
                else
                {
                    // Every other matched money document is split into one move per opening line
                    // that has a supplier. These moves use the line's own amount rather than the
                    // journal sum, negated when the entry is a reversal.
                    var sign = reversal ? -1 : 1;
                    moves.AddRange(paymentDoc.OpeningLines
                        .Where(o => o.SupplierId != null)
                        .Select(o => new PayablesMove(o.SupplierId!.Value, day, "opening",
                            sign * o.Amount, "", reversal, at)));
                }
            }
        }
        return moves;
    }
}
