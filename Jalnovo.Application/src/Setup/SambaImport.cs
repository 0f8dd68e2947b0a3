/*
 * Immutable records carrying a preview (named lists, user rows, counts and a list of problems) and
 * a result holding a summary, new staff PINs and an optional PIN sheet.
 */
using System.IO.Compression;

namespace Jalnovo.Application.Setup;

public sealed record SambaPreviewUser(string Id, string Name, string SambaRole, string Role, string Status);

/// <summary>
/// The counts are separate values, not computed from the lists in this record.
/// </summary>
public sealed record SambaPreview(
  IReadOnlyList<SambaPreviewItem> Items,
  IReadOnlyList<string> Categories,
  IReadOnlyList<string> PriceLists,
  IReadOnlyList<string> ModifierGroups,
  IReadOnlyList<string> Tables,
  IReadOnlyList<SambaPreviewUser> Users,
  int NewItems,
  int ExistingItems,
  int NewTables,
  int NewUsers,
  IReadOnlyList<string> Problems);

/// <summary>
/// PinSheetPdf is nullable, so callers must handle a result without a sheet.
/// </summary>
public sealed record SambaImportResult(string Summary, IReadOnlyList<NewStaffPin> People, string? PinSheetPdf);
