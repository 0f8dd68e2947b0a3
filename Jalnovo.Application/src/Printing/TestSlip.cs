namespace Jalnovo.Application.Printing;

/// <summary>The diagnostic slip printed before any real work, and by the operator from Application settings.</summary>
public sealed record TestSlip(
    string Business,
    string PrinterName,
    string Connection,
    int PaperWidthMm,
    decimal VatRate,
    DateTimeOffset At);
