/*
 * Kinds of print job and the statuses a print job can hold.
 */
using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.Printing;

public enum PrintJobKind { Bill, Dispense, Void, Receipt, CashUp, Stock, Test, Report }
public enum PrintJobStatus { Queued, Sent, Failed, Discarded }
