/*
 * Assigns or clears a terminal's price list for a user holding the "devices.manage" permission,
 * which may be met with an approval token. It records the old and new list in the audit log,
 * saves, and then publishes "menu.changed".
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Terminals;

public sealed class SetTerminalPriceList
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IApprovalTokenSource _approval;
    private readonly IAuditLog _audit;
    private readonly IPosEvents _events;

    public SetTerminalPriceList(IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
        IApprovalTokenSource approval, IAuditLog audit, IPosEvents events)
    {
        _db = db;
        _session = session;
        _permissions = permissions;
        _approval = approval;
        _audit = audit;
        _events = events;
    }

    public async Task Execute(Guid terminalId, TerminalPriceListRequest request, CancellationToken ct)
    {
        // The grant's ApprovedByUserId is copied into the audit record below.
        var grant = await _permissions.Require(_session.RequireUser(), "devices.manage", _approval.ApprovalToken, ct);

        var terminal = await _db.Terminals.FirstOrDefaultAsync(t => t.Id == terminalId, ct)
            ?? throw new NotFoundException("Terminal not found.");

        // A null PriceListId skips this check and clears the terminal's list. A given id must
        // match an active price list, or the call throws before the terminal is changed.
        if (request.PriceListId is { } plId &&
            !await _db.PriceLists.AnyAsync(l => l.Id == plId && l.Active, ct))
        {
            throw new DomainException("Choose an active price list.");
        }

        // Read before the overwrite so the audit record can show the previous value.
        var before = terminal.PriceListId;
        terminal.PriceListId = request.PriceListId;

        _audit.Write(new AuditRecord("terminal.price_list", "Terminal", terminal.Id.ToString(),
            new { priceListId = before }, new { priceListId = request.PriceListId },
            ApprovedByUserId: grant.ApprovedByUserId));

        await _db.SaveChangesAsync(ct);
        // Runs only after SaveChangesAsync returns, so a failed save publishes no event.
        await _events.Publish("menu.changed", new { }, ct);
    }
}
