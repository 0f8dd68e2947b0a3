namespace Jalnovo.Application.Stock;

/// <summary>
/// Which document a ledger entry came from.
/// </summary>
public static class StockReferences
{
    /// <summary>
    /// Stored on ledger entries, so changing a value leaves older entries under the old one.
    /// </summary>
    public const string Delivery = "Delivery";
    public const string Waste    = "Waste";
    public const string Transfer = "Transfer";
    public const string Count    = "Count";
}
