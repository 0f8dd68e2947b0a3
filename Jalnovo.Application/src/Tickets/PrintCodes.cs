namespace Jalnovo.Application.Tickets;

/// <summary>Result codes the print requests hand back.</summary>
public static class PrintCodes
{
    /// <summary>
    /// Print results are returned as these values; clients match on them.
    /// </summary>
    public const string NothingNew      = "nothing_new";
    public const string NoPrinter       = "no_printer";
    public const string SendAndBillMode = "send_and_bill_mode";
    public const string NewItemsFirst   = "new_items_first";
}
