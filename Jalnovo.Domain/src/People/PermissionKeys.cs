namespace Jalnovo.Domain.People;

/// <summary>
/// Permission keys — stable strings shared by the seed data and the API. Centralised so checks and
/// seeds agree, and so adding a permission means adding it here + to <see cref="All"/>.
/// </summary>
public static class PermissionKeys
{
    /// <summary>
    /// These strings are stored in seed rows and RolePermission.PermissionKey. Changing a value
    /// leaves existing rows with a key this class no longer declares.
    /// </summary>
    public const string OrderAdd = "order.add";
    public const string OrderCancelUnprinted = "order.cancel_unprinted";
    public const string OrderVoid = "order.void";
    public const string OrderGift = "order.gift";
    public const string OrderDiscount = "order.discount";
    public const string OrderChangePrice = "order.change_price";
    public const string TicketPrint = "ticket.print";
    public const string TicketReprint = "ticket.reprint";
    public const string TicketMove = "ticket.move";
    public const string TicketMerge = "ticket.merge";
    public const string TicketSettle = "ticket.settle";
    public const string TicketOthers = "ticket.others"; // work on someone else's ticket (client rule: either this or creator)
    public const string MenuEdit = "menu.edit";
    public const string MenuEditPrices = "menu.edit_prices";
    public const string StockReceive = "stock.receive";
    public const string StockWaste = "stock.waste";
    public const string StockCount = "stock.count";
    public const string StockAdjust = "stock.adjust";
    public const string CashExpense = "cash.expense";
    public const string CashBook = "cash.book";
    public const string ReportsOwn = "reports.own";
    public const string ReportsAll = "reports.all";
    public const string DayOpenClose = "day.open_close";
    public const string StaffManage = "staff.manage";
    public const string PermissionsManage = "permissions.manage";
    public const string DevicesManage = "devices.manage";
    public const string SettingsManage = "settings.manage";
    public const string ErpManage = "erp.manage";

    /// <summary>Every known permission key (used to validate seeded rows).</summary>
    public static readonly IReadOnlyList<string> All =
    [
        OrderAdd, OrderCancelUnprinted, OrderVoid, OrderGift, OrderDiscount, OrderChangePrice,
        TicketPrint, TicketReprint, TicketMove, TicketMerge, TicketSettle, TicketOthers,
        MenuEdit, MenuEditPrices,
        StockReceive, StockWaste, StockCount, StockAdjust,
        CashExpense, CashBook,
        ReportsOwn, ReportsAll,
        DayOpenClose, StaffManage, PermissionsManage, DevicesManage,
        SettingsManage, ErpManage,
    ];

    /// <summary>
    /// Contains uses ordinal, case-sensitive comparison, so "Order.Add" is unknown. A constant
    /// declared above but left out of All also reports as unknown.
    /// </summary>
    public static bool IsKnown(string key) => All.Contains(key);
}
