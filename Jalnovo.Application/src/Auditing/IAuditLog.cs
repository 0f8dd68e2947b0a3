namespace Jalnovo.Application.Auditing;

/// <summary>Stages an audit row with the caller's changes; the caller saves.</summary>
public interface IAuditLog
{
    void Write(AuditRecord record);
}
