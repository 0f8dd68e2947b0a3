using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Day;
using Jalnovo.Application.Security;
using Jalnovo.Application.Tickets;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Approvals;

/// <summary>
/// The approvals list: what the caller gets to act on and what they've sent.
/// Someone with a permission can approve those requests, so everything under one of
/// the kinds they're allowed to decide is in their queue — plus whatever they requested themselves.
/// </summary>
public sealed class ListApprovals(
    IJalnovoDb db, ICurrentSession session, IPermissionService permissions, ExpireApprovals expire)
{
    public async Task<List<ApprovalRequestDto>> Execute(string? status, CancellationToken ct)
    {
        var me = session.RequireUser();
        // Expire first so requests past their time are no longer listed as pending.
        await expire.Run(ct);
        // Null or empty status means pending; anything other than pending or decided is rejected.
        var decided = string.Equals(status, "decided", StringComparison.OrdinalIgnoreCase);
        if (!decided && !string.IsNullOrEmpty(status)
            && !string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase))
            throw new DomainException("status must be pending or decided.");

        // Kinds the caller may decide; with none, only their own requests come back.
        var kinds = new List<ApprovalKind>();
        foreach (var kind in Enum.GetValues<ApprovalKind>())
            if (await permissions.Check(me, ApprovalKinds.Permission(kind), ct) == PermissionValue.Allowed)
                kinds.Add(kind);

        // Mine always shows, even when the caller can't decide that kind.
        var query = db.ApprovalRequests.AsNoTracking()
            .Where(r => kinds.Contains(r.Kind) || r.RequestedByUserId == me.UserId);
        if (decided)
        {
            // Decided rows are limited to the current work period; with no open period the list is
            // empty rather than unbounded.
            var day = await WorkPeriods.Current(db, ct);
            if (day is null) return new();
            query = query.Where(r => r.Status != ApprovalStatus.Pending && r.WorkPeriodId == day.Id);
        }
        else query = query.Where(r => r.Status == ApprovalStatus.Pending);

        var rows = await query.ToListAsync(ct);
        var dtos = await ApprovalList.ToDtos(db, rows, me, permissions, ct);

        // Sorting happens after the DTOs are built, in memory; the decided list keeps the 100 most
        // recently decided.
        if (decided)
            return dtos.OrderByDescending(r => r.DecidedAt).Take(100).ToList();
        // Addressed to you first, then others' requests before your own, oldest first.
        return dtos.OrderByDescending(r => r.SentToMe).ThenBy(r => r.Mine)
            .ThenBy(r => r.RequestedAt).ToList();
    }
}
