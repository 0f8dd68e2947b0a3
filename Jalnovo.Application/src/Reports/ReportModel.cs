namespace Jalnovo.Application.Reports;

/// <summary>
/// Tabular report core (Spec V6.4 §9.5, §22.5). Every report screen and
/// export is rendered from this single model, in the exact order and with
/// the exact totals the spec lays out (§9.5.1). Amounts are carried raw —
/// the view/export layer applies the VAT-inclusive display rule (§24.12,
/// <see cref="VatMode"/>).
/// </summary>
public sealed record ReportRow(
	IReadOnlyList<object?> Cells,
	Guid? TicketId = null,
	bool Muted = false)
{
	/// <summary>
	/// The params array becomes the row's cells in the order given, with no ticket link and not
	/// muted. A single array argument is taken as the whole cell list rather than as one cell.
	/// </summary>
	public static ReportRow Of(params object?[] cells) => new(cells);
}

/// <summary>A contiguous band of rows with an optional subtotal row.</summary>
public sealed record ReportGroup(
	string Title,
	IReadOnlyList<ReportRow> Rows,
	ReportRow? Subtotal = null,
	IReadOnlyList<string>? Footer = null,
	string? Subtitle = null,
	decimal? Total = null);

/// <summary>
/// One sheet/table: a flat or grouped grid plus optional grand totals and a
/// declaration line (Spec §9.5.1, §9.6, §9.7).
/// </summary>
public sealed record ReportTable(
	string? Title,
	IReadOnlyList<ReportColumn> Columns,
	IReadOnlyList<ReportGroup> Groups,
	ReportRow? Totals = null,
	IReadOnlyList<string>? Footer = null);

/// <summary>
/// A complete generated report: header parameters (Spec §9.8 — what was run,
/// filters used, date, page) plus one or more tables. Multi-table results
/// (the §9.6.1 six-section Z) each become their own sheet on export.
/// </summary>
public sealed record ReportResult(
	string Key,
	string Title,
	string Period,
	IReadOnlyList<string> FilterText,
	DateTimeOffset RunAt,
	IReadOnlyList<ReportTable> Tables,
	IReadOnlyList<string> Notes)
{
	/// <summary>
	/// True when no group in any table has rows, including when there are no tables or all tables
	/// have no groups. Subtotals, grand totals and footers are not counted, so a report with only
	/// totals still reads as empty.
	/// </summary>
	public bool IsEmpty =>
		Tables.All(t => t.Groups.All(g => g.Rows.Count == 0));
}

/// <summary>
/// Registry metadata for one report (Spec §22.5.1 — every report declares
/// its accepted filters; §9.8.1/.2 — its period basis and fiscal receipt
/// flag).
/// </summary>
public sealed record ReportDefinition(
	string Key,
	string Title,
	string Permission,
	IReadOnlyList<string> Filters,
	bool UsesPeriod = true,
	bool Receipt = false,
	IReadOnlyList<string>? Kinds = null);
