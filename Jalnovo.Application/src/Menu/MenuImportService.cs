using ClosedXML.Excel;

namespace Jalnovo.Application.Menu;


using Microsoft.EntityFrameworkCore;


/// <summary>
/// One row's outcome, for the preview.
/// </summary>
/// <param name="Line">1-based row number in the sheet.</param>
/// <param name="Status">New, Updated, Unchanged, or Error.</param>
/// <param name="Name">The item name.</param>
/// <param name="Category">The category name.</param>
/// <param name="Changes">The per-column differences, when updating.</param>
/// <param name="Error">Why a row cannot be imported.</param>
public sealed record ImportRow(
    int Line,
    string Status,
    string Name,
    string Category,
    IReadOnlyList<ImportChange> Changes,
    string? Error = null);

/// <summary>
/// One column's difference between the sheet and the menu.
/// </summary>
/// <param name="Field">The column.</param>
/// <param name="Old">What the menu has now.</param>
/// <param name="New">What the sheet says.</param>
/// <param name="IsPrice">True when the column is the price.</param>
public sealed record ImportChange(string Field, string? Old, string New, bool IsPrice = false);

/// <summary>
/// The preview: what the sheet says, what that means, before anything
/// is written.
/// </summary>
/// <param name="Headers">The sheet's own column titles, as found.</param>
/// <param name="Mapping">Which of our fields each column is — empty
/// when the titles could not be read.</param>
/// <param name="Fields">The fields the restaurant can map onto.</param>
/// <param name="NeedsMapping">True when the titles were not the
/// export's own — mapping is then required and the preview waits.</param>
/// <param name="MappingProblem">What is wrong with the mapping, when
/// one is given.</param>
/// <param name="Rows">Every row, with what would happen to it.</param>
/// <param name="NewCategories">Categories the sheet introduces.</param>
/// <param name="ToDeactivate">Existing items the sheet no longer
/// lists.</param>
public sealed record ImportPreview(
    IReadOnlyList<string> Headers,
    IReadOnlyList<string> Mapping,
    IReadOnlyList<ImportFieldChoice> Fields,
    bool NeedsMapping,
    string? MappingProblem,
    IReadOnlyList<ImportRow> Rows,
    IReadOnlyList<string> NewCategories,
    IReadOnlyList<string> ToDeactivate,
    int New,
    int Updated,
    int Unchanged,
    int Errors,
    int PriceChanges,
    int Existing = 0);

/// <summary>
/// What the import did, for the screen to report when it is done.
/// </summary>
public sealed record ImportResult(
    int New,
    int Updated,
    int Deactivated,
    int PriceChanges,
    int Skipped,
    int Existing = 0);
