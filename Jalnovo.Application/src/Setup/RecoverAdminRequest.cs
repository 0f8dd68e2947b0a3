namespace Jalnovo.Application.Setup;

/// <summary>A first-admin request plus the recovery token — see <see cref="SetupService.RecoverAdminAsync"/>.</summary>
public sealed record RecoverAdminRequest(string Token, string UserName, string Password);
