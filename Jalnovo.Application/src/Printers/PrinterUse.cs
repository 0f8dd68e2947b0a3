namespace Jalnovo.Application.Printers;

/// <summary>What a terminal uses a printer for.</summary>
public sealed record PrinterUse(string? Terminal, IReadOnlyList<string> Roles);
