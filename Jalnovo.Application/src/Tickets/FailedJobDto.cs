namespace Jalnovo.Application.Tickets;

/// <summary>A print job that failed and needs recovery.</summary>
public sealed record FailedJobDto(Guid Id, string Kind, string? PrinterName, string? Error);
