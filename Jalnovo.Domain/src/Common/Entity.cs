namespace Jalnovo.Domain.Common;

/// <summary>UUIDv7 primary key (time-ordered, index-friendly).</summary>
public abstract class Entity
{
    /// <summary>
    /// Assigned at construction, so a new entity has its key before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
}

/// <summary>Serializable-concurrency discipline: rowversion → "recalculated by someone else" on mismatch.</summary>
public abstract class VersionedEntity : Entity
{
    /// <summary>
    /// Compared on save; a mismatch means another writer changed the row first.
    /// </summary>
    public long RowVersion { get; set; }
}
