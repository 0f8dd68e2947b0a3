using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Audit;

namespace Jalnovo.Application.Auditing;

/// <summary>Stages one audit row on the caller's unit of work.
/// <para>No <c>SaveChanges</c> of its own: the row belongs to the command that caused
/// it, and stages with the rest of that command's changes — one transaction.</para>
/// <para>Who and where come from the record when the caller gives them, otherwise from
/// the current session. The timestamp comes from the injected clock, not the database
/// default.</para></summary>
public sealed class AuditLog(IJalnovoDb db, ICurrentSession session, TimeProvider clock) : IAuditLog
{
    /// <summary>
    /// This stages the row only. If the caller never saves, the entry is never written.
    /// </summary>
    public void Write(AuditRecord record)
    {
        // The clock is read at staging time, not commit time, so this is when the command ran.
        db.AuditEntries.Add(new AuditEntry
        {
            At = clock.GetUtcNow(),
            // The acting person and till: the record's own, else the signed-in user's,
            // else the paired terminal's.
            UserId = record.UserId ?? session.User?.UserId,
            TerminalId = record.TerminalId ?? session.User?.TerminalId ?? session.Terminal?.TerminalId,
            Action = record.Action,
            EntityType = record.EntityType,
            EntityId = record.EntityId,
            OldValueJson = record.OldValue is null ? null : Json.Serialize(record.OldValue),
            NewValueJson = record.NewValue is null ? null : Json.Serialize(record.NewValue),
            ApprovedByUserId = record.ApprovedByUserId,
            Actor = record.Actor,
        });
    }
}
