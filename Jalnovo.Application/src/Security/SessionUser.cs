namespace Jalnovo.Application.Security;

/// <summary>Who a call is acting as: the user, their role and the terminal they are on.</summary>
public sealed record SessionUser(Guid UserId, string Name, Guid RoleId, string RoleName, Guid? TerminalId, string TerminalName, Guid? SessionId = null);
