namespace Jalnovo.Application.Reports;

/// <summary>A report the screen can ask for.</summary>
public sealed record ReportListItem(ReportDefinition Definition);

/// <summary>
/// Open is kept alongside ClosedAt as a separate field.
/// </summary>
public sealed record WorkPeriodOption(Guid Id, DateOnly Date, DateTimeOffset OpenedAt, DateTimeOffset? ClosedAt, bool Open);

/// <summary>
/// Detail is optional and defaults to null.
/// </summary>
public sealed record ReportOption(string Id, string Name, string? Detail = null);
