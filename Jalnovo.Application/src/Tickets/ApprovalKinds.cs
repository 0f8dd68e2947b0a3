using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>The permission that is checked for each kind of action.</summary>
public static class ApprovalKinds
{
    /// <summary>
    /// Every kind must have a case here; a kind added to ApprovalKind without one throws at run
    /// time rather than falling through to a default permission.
    /// </summary>
    public static string Permission(ApprovalKind kind) => kind switch
    {
        ApprovalKind.Void => "order.void",
        ApprovalKind.Gift => "order.gift",
        ApprovalKind.Discount => "order.discount",
        ApprovalKind.PriceChange => "order.change_price",
        ApprovalKind.Reprint => "ticket.reprint",
        ApprovalKind.Move => "ticket.move",
        ApprovalKind.Merge => "ticket.merge",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>The lower-case noun the UI uses for the thing being approved: "a void", "a gift", "a merge"...</summary>
    public static string Noun(ApprovalKind kind) => kind switch
    {
        ApprovalKind.PriceChange => "price change",
        _ => kind.ToString().ToLowerInvariant(),
    };
}
