using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Puts a failed print job back in the queue so the worker tries the printer
/// again.
///
/// It only ever moves a failed job to "queued". Printed stays printed,
/// cancelled stays cancelled, and a job that is already queued or being sent
/// is not this command's business.
/// </summary>
public sealed class RetryTicketPrint
{
	private IJalnovoDb db;
	private ICurrentSession session;
	private IPermissionService permissions;
	private IApprovalTokenSource approval;
	private IAuditLog audit;
	private TicketEvents events;
	private TimeProvider clock;

	public RetryTicketPrint(
		IJalnovoDb db,
		ICurrentSession session,
		IPermissionService permissions,
		IApprovalTokenSource approval,
		IAuditLog audit,
		TicketEvents events,
		TimeProvider clock)
	{
		this.db = db;
		this.session = session;
		this.permissions = permissions;
		this.approval = approval;
		this.audit = audit;
		this.events = events;
		this.clock = clock;
	}

	public async Task Execute(Guid ticketId, Guid jobId, CancellationToken ct)
	{
		// Permission is checked before the job is even looked up, so without it nothing about the
		// job is revealed.
		var user = session.RequireUser();
		var grant = await permissions.Require(user, "ticket.print", approval.ApprovalToken, ct);

		// The job has to belong to this ticket. A job id taken from another
		// ticket's list is not something this will act on.
		PrintJob job = await db.PrintJobs.FirstOrDefaultAsync(j => j.Id == jobId && j.TicketId == ticketId, ct)
			?? throw new NotFoundException("That print job is not on this ticket.");

		// Any status other than failed is left alone and the call returns quietly, so pressing
		// retry twice requeues once and audits once.
		if (job.Status != PrintJobStatus.Failed) return;

		job.Requeue(clock.GetUtcNow());

		audit.Write(new AuditRecord(
			"print.job_retried", "PrintJob", job.Id.ToString(),
			null,
			new { Kind = job.Kind, TicketId = ticketId },
			grant.ApprovedByUserId));

		// The audit record is written before the save so the two go out together.
		await db.SaveChangesAsync(ct);

		// Anyone showing this ticket hears that its print status changed.
		Ticket ticket = await db.Tickets.AsNoTracking().FirstAsync(k => k.Id == ticketId, ct);
		await events.Changed(ticket, ticket.TableId, ct);
	}
}
