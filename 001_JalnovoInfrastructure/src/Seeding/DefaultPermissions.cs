using Jalnovo.Domain.People;

namespace Jalnovo.Infrastructure.Seeding;

/// <summary>
/// The default grid each job title starts with. Screens ask "may I do X?" for an exact key,
/// so these rows must keep covering every key the screens ask about.
/// </summary>
public static class DefaultPermissions
{
    /// <summary>The four roles this codebase checks for by name.</summary>
    public const string Waiter = "Waiter", Cashier = "Cashier",
        Supervisor = "Supervisor", Admin = "Admin";

    /// <summary>The value <paramref name="role"/> starts with on <paramref name="key"/> — or
    /// <see cref="PermissionValue.No"/> if the table has no row for that pair.</summary>
    public static PermissionValue For(string role, string key)
    {
        // The first row listing the key wins, so a key repeated in a later row is silently
        // ignored.
        foreach (var (keys, waiter, cashier, supervisor, admin) in Rows)
        {
            if (!keys.Contains(key)) continue;
            // Role names match case-sensitively; "waiter" or any unknown title falls through to
            // No.
            return role switch
            {
                Waiter => waiter,
                Cashier => cashier,
                Supervisor => supervisor,
                Admin => admin,
                _ => PermissionValue.No,
            };
        }
        // An unlisted key is denied for every role, so a new screen key stays closed until a row
        // is added here.
        return PermissionValue.No;
    }

    /// <summary>Every key mentioned below, flattened. Duplicates are allowed; callers that
    /// need each key once must <c>Distinct()</c> the result.</summary>
    public static IEnumerable<string> CoveredKeys => Rows.SelectMany(r => r.Keys);

    /// <summary>The default job titles, in display order.</summary>
    public static readonly IReadOnlyList<(string, string, bool)> Roles =
    [
        ("Waiter", "waiter", false),
        ("Cashier", "cashier", false),
        ("Supervisor", "supervisor", true),
        ("Admin", "admin", true),
    ];

    /// <summary>(keys covered · Waiter · Cashier · Supervisor · Admin) — keep in order.</summary>
    private static readonly (string[] Keys, PermissionValue Waiter,
        PermissionValue Cashier, PermissionValue Supervisor, PermissionValue Admin)[] Rows =
    [
        (["order.add", "order.cancel_unprinted", "ticket.print", "ticket.move", "ticket.merge",
            "reports.own"],
            PermissionValue.All, PermissionValue.All, PermissionValue.All, PermissionValue.All),
        (["order.void"],
            PermissionValue.Detail, PermissionValue.Detail, PermissionValue.All, PermissionValue.All),
        (["order.gift", "order.discount"],
            PermissionValue.No, PermissionValue.Detail, PermissionValue.All, PermissionValue.All),
        (["ticket.reprint"],
            PermissionValue.Detail, PermissionValue.All, PermissionValue.All, PermissionValue.All),
        (["order.change_price", "stock.adjust"],
            PermissionValue.No, PermissionValue.No, PermissionValue.Detail, PermissionValue.All),
        (["ticket.settle", "ticket.others"],
            PermissionValue.No, PermissionValue.All, PermissionValue.All, PermissionValue.All),
        (["cash.expense"],
            PermissionValue.No, PermissionValue.Detail, PermissionValue.All, PermissionValue.All),
        (["stock.receive", "stock.waste", "stock.count", "reports.all", "day.open_close",
            "staff.manage"],
            PermissionValue.No, PermissionValue.No, PermissionValue.All, PermissionValue.All),
        (["cash.book"],
            PermissionValue.No, PermissionValue.No, PermissionValue.Detail, PermissionValue.All),
        (["menu.edit", "menu.edit_prices", "permissions.manage", "devices.manage",
            "settings.manage", "erp.manage"],
            PermissionValue.No, PermissionValue.No, PermissionValue.No, PermissionValue.All),
    ];
}

/// <summary>A seeded user: its display name, its job title and its pin.</summary>
public sealed record SeededUser(string Name, string Role, string Pin);
