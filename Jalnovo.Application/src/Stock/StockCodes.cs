/*
 * Result strings the stock writes return. Each is a fixed snake_case value, so callers must
 * compare against these exact values.
 */
namespace Jalnovo.Application.Stock;

/// <summary>Result codes the stock writes hand back.</summary>
public static class StockCodes
{
    public const string OwnDocument   = "own_document";
    public const string NotPending    = "not_pending";
    public const string InvoiceUsed   = "invoice_used";
    public const string AlreadySold   = "already_sold";
    public const string Uncounted     = "uncounted";
    public const string BaseUnitLocked = "base_unit_locked";
}
