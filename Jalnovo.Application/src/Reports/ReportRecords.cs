
/*
 * Two immutable records hold report data: the option lists for each category, and a produced
 * file's bytes, content type and name.
 */
namespace Jalnovo.Application.Reports;
public sealed record ReportOptions(
    IReadOnlyList<WorkPeriodOption> Periods,
    IReadOnlyList<ReportOption> Users,
    IReadOnlyList<ReportOption> Terminals,
    IReadOnlyList<ReportOption> Locations,
    IReadOnlyList<ReportOption> Categories,
    IReadOnlyList<ReportOption> Suppliers,
    IReadOnlyList<ReportOption> Tables,
    IReadOnlyList<ReportOption> Roles,
    IReadOnlyList<ReportOption> Counts,
    IReadOnlyList<ReportOption> StockItems,
    IReadOnlyList<ReportOption> Printers);

/// <summary>
/// Record equality compares the Content array by reference, so two ReportFile values with identical
/// bytes but separate arrays are not equal.
/// </summary>
public sealed record ReportFile(byte[] Content, string ContentType, string FileName);
