namespace Jalnovo.Application.Terminals;

/// <summary>Request to pair a terminal with a one-time Code. TerminalId is set when the device
/// already carries a terminal ID; ConfirmReplace confirms replacing an existing pairing.</summary>
public sealed record PairTerminalRequest(
    string Code,
    Guid? TerminalId,
    string NewTerminalName,
    bool ConfirmReplace = false);

/// <summary>Result of a completed pairing: the paired terminal's ID and name.</summary>
public sealed record PairingCompleted(Guid TerminalId, string TerminalName);
