namespace Jalnovo.Application.Reports;

/// <summary>One report of the catalogue: what it is (its registry entry) and how it runs.</summary>
public interface IReport
{
    ReportDefinition Definition { get; }

    Task<ReportResult> Run(ReportContext context, CancellationToken ct);
}

/// <summary>How a column's cells are formatted, and (see <see cref="ReportColumn.RightAligned"/>) aligned.</summary>
public enum ColumnType { Text, Number, Currency, Money, Percent, Quantity, Integer, Ticket, Date, Time, DateTime }

/// <summary>The filter keys a report declares in <see cref="ReportDefinition.Filters"/>: the names the
/// form and the filter line go by.</summary>
public static class ReportFilterKeys
{
    public const string User = "user";
    public const string Cashier = "cashier";
    public const string Waiter = "waiter";
    public const string Requester = "requester";
    public const string Approver = "approver";
    public const string Terminal = "terminal";
    public const string Location = "location";
    public const string Category = "category";
    public const string Supplier = "supplier";
    public const string Table = "table";
    public const string Role = "role";
    public const string PaymentType = "paymentType";
    public const string Kind = "kind";
    public const string Status = "status";
    public const string Amount = "amount";
    public const string Attention = "flags";
    public const string StockCategory = "stockCategory";
    public const string Action = "action";
    public const string Entity = "entity";
    public const string Search = "search";
    public const string Reorder = "onlyBelowReorder";
}

/// <summary>The named date ranges a report can be run for instead of explicit dates.</summary>
public enum QuickRange { Today, Yesterday, ThisWeek, LastWeek, ThisMonth, LastMonth }

/// <summary>Who a sale is credited to: the user who added the line (the default) or the one who
/// opened its ticket.</summary>
public enum CreditTo { AddedBy, OpenedBy }
