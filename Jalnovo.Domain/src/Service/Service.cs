/*
 * Ticket and payment vocabulary: their statuses, the payment types, and discounts given as a
 * percent or an amount.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Service;

public enum TicketStatus { Open, Settled, Merged, Cancelled }
public enum PaymentType { Cash, Mpesa, Card }
public enum PaymentStatus { Pending, Final, Removed }


public enum DiscountKind { Percent, Amount }
