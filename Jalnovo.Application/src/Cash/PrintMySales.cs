using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;

namespace Jalnovo.Application.Cash;

/// <summary>Prints the caller's own sales (<see cref="GetMySales"/>) on this terminal's receipt printer.</summary>
public sealed class PrintMySales(
    IJalnovoDb db, ICurrentSession session, IPermissionService permissions, GetMySales mySales, CashPrints prints)
{
    public async Task Execute(CancellationToken ct)
    {
        var me = session.RequireUser();
        var terminalId = me.TerminalId
            ?? throw new ForbiddenException("Your sales are printed on a terminal.", "terminal_required");
        // GetMySales.For leaves the check to its callers.
        await permissions.Require(me, "reports.own", null, ct);
        var sales = await mySales.For(me.UserId, me.Name, ct);
        await prints.Print(terminalId, (style, business, local) => CashSlips.Waiter(sales, business, local, style), ct);
        await db.SaveChangesAsync(ct);
    }
}
