using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.People;

/// <summary>One permission key within a <see cref="Role"/>, with its value.</summary>
public class RolePermission : VersionedEntity
{
    public Guid RoleId { get; set; }
    public Role Role { get; set; } = null!;
    /// <summary>
    /// This is expected to be one of PermissionKeys.All. IsKnown is the check for seeded rows.
    /// </summary>
    public string PermissionKey { get; set; } = "";
    public PermissionValue Value { get; set; }
}
