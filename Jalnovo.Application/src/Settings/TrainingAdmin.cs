/*
 * Manages training mode: it reports which unrevoked terminals have training switched on and how
 * many training tickets exist, turns a terminal's flag on or off, and wipes all training-flagged
 * data. Each public method first awaits the settings.manage permission check for the current user,
 * so an unauthorised caller is stopped before any query runs. Changes are written to the audit
 * log, saved, and then announced as POS events.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Audit;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Settings;

public sealed class TrainingAdmin
{
    private readonly IJalnovoDb _db;
    private readonly ICurrentSession _session;
    private readonly IPermissionService _permissions;
    private readonly IAuditLog _audit;
    private readonly IPosEvents _events;

    public TrainingAdmin(
        IJalnovoDb db,
        ICurrentSession session,
        IPermissionService permissions,
        IAuditLog audit,
        IPosEvents events)
    {
        _db = db;
        _session = session;
        _permissions = permissions;
        _audit = audit;
        _events = events;
    }

    /// <summary>Gated on the settings.manage permission.</summary>
    private Task Require(CancellationToken ct) =>
        _permissions.Require(_session.RequireUser(), "settings.manage", null, ct);

    public async Task<TrainingStatusDto> Status(CancellationToken ct)
    {
        await Require(ct);
        var terminals = await _db.Terminals.AsNoTracking()
            .Where(t => t.RevokedAt == null)
            .OrderBy(t => t.Name)
            .Select(t => new TrainingTerminalDto(t.Id, t.Name, t.TrainingMode, t.RowVersion))
            .ToListAsync(ct);
        // IgnoreQueryFilters bypasses any global query filters so training tickets are counted;
        // the query is not materialised, and each CountAsync runs its own round trip.
        var tickets = _db.Tickets.IgnoreQueryFilters().Where(t => t.IsTraining);
        var total = await tickets.CountAsync(ct);
        var open = await tickets.CountAsync(t => t.Status == TicketStatus.Open, ct);
        return new TrainingStatusDto(terminals, total, open);
    }

    public async Task<TrainingTerminalDto> SetTerminal(
        Guid terminalId, SetTrainingRequest request, CancellationToken ct)
    {
        await Require(ct);
        var terminal = await _db.Terminals.FirstOrDefaultAsync(
            t => t.Id == terminalId && t.RevokedAt == null, ct)
            ?? throw new NotFoundException("Terminal not found.");
        // Optimistic concurrency: the client must send back the RowVersion it last read, and any
        // mismatch is rejected with the "stale" conflict code before anything changes.
        if (terminal.RowVersion != request.RowVersion)
            throw new ConflictException("This terminal was changed by someone else. Reload and try again.", "stale");
        // When the requested value already matches, nothing is audited, saved or published, and
        // the current state is returned as is.
        if (terminal.TrainingMode != request.Training)
        {
            // The audit record is built before the assignment below, so it captures the old
            // TrainingMode alongside the requested one.
            _audit.Write(new AuditRecord("training.terminal_changed", "Terminal", terminal.Id.ToString(),
                new { terminal.TrainingMode }, new { request.Training }));
            terminal.TrainingMode = request.Training;
            await _db.SaveChangesAsync(ct);
            await _events.Publish("settings.changed", new { terminalId = terminal.Id }, ct);
            await _events.Publish("tables.changed", new { }, ct);
        }
        return new TrainingTerminalDto(terminal.Id, terminal.Name, terminal.TrainingMode, terminal.RowVersion);
    }

    public async Task<TrainingClearedDto> Clear(CancellationToken ct)
    {
        await Require(ct);
        var tickets = _db.Tickets.IgnoreQueryFilters().Where(t => t.IsTraining);
        // The count is taken before the transaction and before any deletion, so the returned
        // number is the tickets found at that moment, not what the delete removed.
        var removed = await tickets.CountAsync(ct);
        // The bulk ExecuteDelete and ExecuteUpdate calls run straight against the database,
        // bypassing the change tracker. The transaction keeps them and the audit save below
        // all-or-nothing.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // A print left behind would reference a ticket that's about to disappear.
        await _db.PrintJobs.Where(j => j.TicketId != null && tickets.Select(t => t.Id).Contains(j.TicketId!.Value))
            .ExecuteDeleteAsync(ct);
        // These training-flagged rows are deleted ahead of the tickets themselves, following the
        // same reasoning as the print jobs above.
        await _db.VoidLogs.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        await _db.GiftLogs.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        await _db.DiscountLogs.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        await _db.ApprovalRequests.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        await _db.Payments.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        await _db.OrderLines.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        // Unlink merged tickets first, then drop every row.
        await tickets.Where(t => t.MergedIntoTicketId != null)
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.MergedIntoTicketId, (Guid?)null), ct);
        // The tickets query is evaluated again here, after its merge links were cleared, so it
        // deletes every training ticket.
        await tickets.ExecuteDeleteAsync(ct);
        await _db.DrawerMovements.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        await _db.CashierShifts.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        await _db.WorkPeriods.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        await _db.AuditEntries.IgnoreQueryFilters().Where(x => x.IsTraining).ExecuteDeleteAsync(ct);
        _audit.Write(new AuditRecord("training.cleared", "Training", null, null, new { removed }));
        // This save persists the training.cleared audit record inside the same transaction as the
        // deletions.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Published only after the commit, so listeners that reload see the cleared state.
        await _events.Publish("tables.changed", new { }, ct);
        return new TrainingClearedDto(removed);
    }
}
