namespace Jalnovo.Application.Reports;

/// <summary>
/// One report column. Key is the stable identifier; Label is what the UI and
/// the exported Excel file show. Type decides how a column is formatted and
/// whether it is right aligned.
/// </summary>
public sealed record ReportColumn(
    string Key,
    string Label,
    ColumnType Type = ColumnType.Text)
{
    /// <summary>
    /// Numbers (Number, Currency, Money, Quantity, Integer, Percent) and DateTime columns align
    /// right. Text and any other type align left, both in the UI and in the Excel export.
    /// </summary>
    public bool RightAligned => Type is ColumnType.Number or ColumnType.Currency or ColumnType.Money
                                             or ColumnType.Quantity or ColumnType.Integer
                                             or ColumnType.DateTime or ColumnType.Percent;
}
