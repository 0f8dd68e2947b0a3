using Jalnovo.Domain.Service;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Reports;

/// <summary>
/// Filter set shared by all reports. A filter left unset means "no restriction".
/// Each report picks up only the filters that apply to it, so a shared filter set
/// can drive every report without each one needing a bespoke shape.
///
/// Sales reports filter on:  Work period, date range, user, terminal, location, category.
/// The purchases report also filters on:  payment type and supplier.
/// Live reports filter on:  table and status.
/// Supplier-credit and purchase-payments reports additionally filter on:
/// credit-to, the open-period toggle and payment type.
/// The stock report uses:  category, below-reorder toggle, requester, approver,
/// stock count and an as-at cut-off date.
/// </summary>
public sealed record ReportFilters
{
    /// <summary>
    /// WorkPeriodId, like every nullable filter here, means no restriction when null. Each report
    /// reads only the fields it uses and ignores the rest.
    /// </summary>
    public Guid? WorkPeriodId { get; init; }
    /// <summary>
    /// From and To are DateOnly, so they hold whole days and no time of day. Either end may be left
    /// null to leave that side open.
    /// </summary>
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    /// <summary>
    /// Quick is a separate field from From and To, so a request can carry both a quick range and
    /// explicit dates.
    /// </summary>
    public QuickRange? Quick { get; init; }
    // Cashier filter.
    public Guid? UserId { get; init; }
    /// <summary>
    /// TerminalId, LocationId and CategoryId are separate optional keys, and each one narrows only
    /// the reports that read it.
    /// </summary>
    public Guid? TerminalId { get; init; }
    public Guid? LocationId { get; init; }
    /// <summary>
    /// CategoryId is a Guid, while the stock report's StockCategory below is an enum, so the two
    /// are set independently.
    /// </summary>
    public Guid? CategoryId { get; init; }
    // Purchases report: restrict by payment type.
    public PaymentType? PaymentType { get; init; }
    // Purchases report: restrict to one supplier's purchases.
    public Guid? SupplierId { get; init; }
    // Supplier-credit report: the account that is owed money.
    public CreditTo CreditTo { get; init; }
    // Supplier-credit / purchase-payments report: include the currently open period's data.
    public bool? IncludeOpen { get; init; }
    // Supplier-credit report: restrict to one cashier.
    public Guid? CashierId { get; init; }
    // Supplier-credit report: restrict to one waiter.
    public Guid? WaiterId { get; init; }
    // Stock report: restrict to one kind of stock entry.
    public string? Kind { get; init; }
    // Stock report: filter entries by the staff member who requested the item.
    public Guid? RequesterId { get; init; }
    // Stock report: filter entries by the person who confirmed the count.
    public Guid? ApproverId { get; init; }
    // Stock on-hand report: cut-off date for the point-in-time view.
    public DateOnly? AsAt { get; init; }
    // Stock report: restrict to items whose on-hand balance is below their
    // reorder level. False means no restriction.
    public bool OnlyBelowReorder { get; init; }
    // Stock report: StockCategory filter.
    public StockCategory? StockCategory { get; init; }
    // Stock report: filter by stock count.
    public Guid? CountId { get; init; }
    // Stock report: filter to a single stock item.
    public Guid? StockItemId { get; init; }
    // Live-status reports: filter by ticket status.
    public TicketStatus? Status { get; init; }
    // Live-status reports: filter by floor table.
    public Guid? TableId { get; init; }
    // Amount report: lower and upper bounds on a bill's total. Either, both or
    // neither may be set.
    public decimal? MinAmount { get; init; }
    /// <summary>
    /// Both bounds are optional and independent, so MinAmount alone gives an open upper end.
    /// Setting MinAmount above MaxAmount is not rejected here.
    /// </summary>
    public decimal? MaxAmount { get; init; }
    // Exception filter: a bill with one or more voids.
    public bool HasVoids { get; init; }
    // Exception filter: a receipt that has been reprinted.
    public bool HasReprints { get; init; }
    // Exception filter: a bill with a discount applied.
    public bool HasDiscount { get; init; }
    // Access report: filter by role.
    public Guid? RoleId { get; init; }
    // Audit log: filter by action.
    public string? Action { get; init; }
    // Audit log: filter by entity type.
    public string? Entity { get; init; }
    // Free-text search.
    public string? Search { get; init; }
}
