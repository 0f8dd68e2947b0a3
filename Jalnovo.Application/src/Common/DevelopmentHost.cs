namespace Jalnovo.Application.Common;

/// <summary>
/// True when the host runs in the Development environment. Exposed to the UI so a
/// development build can mark itself: the account on a development database is not
/// real, and that fact should never be something someone has to remember.
/// </summary>
public sealed record DevelopmentHost(bool IsDevelopment);
