using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

/// <summary>
/// Merged and Cancelled are end states, and only Settled marks a ticket as paid.
/// </summary>
public enum TicketStatus { Open, Settled, Merged, Cancelled }
public enum OrderLineStatus { New, Printed, Cancelled, Voided }
public enum PaymentType { Cash, Mpesa, Card }
/// <summary>
/// Removed keeps the row instead of deleting it.
/// </summary>
public enum PaymentStatus { Pending, Final, Removed }

public enum ApprovalKind { Void, Gift, Discount, PriceChange, Reprint, Move, Merge }
/// <summary>
/// Expired covers a request that lapsed without a decision.
/// </summary>
public enum ApprovalStatus { Pending, Approved, Rejected, Cancelled, Expired }

public enum DiscountKind { Percent, Amount }
