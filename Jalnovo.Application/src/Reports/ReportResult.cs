namespace Jalnovo.Application.Reports;

/// <summary>
/// A generic, tabular report result.
/// </summary>
public sealed record ReportResult(
    string Title,
    string PeriodCaption,
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<string>? TotalRow // null means no TOTAL row
);
