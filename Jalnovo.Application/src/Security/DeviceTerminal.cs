namespace Jalnovo.Application.Security;

/// <summary>
/// A terminal's identity on a request: its id, its display name and whether it runs in
/// training mode.
/// </summary>
public sealed record DeviceTerminal(Guid TerminalId, string Name, bool Training = false);
