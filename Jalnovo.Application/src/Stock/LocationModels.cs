namespace Jalnovo.Application.Stock;

/// <summary>
/// Location catalog shapes: the save contract for creating or editing a location.
/// <c>RowVersion</c> is the optimistic stamp the client last saw.
/// </summary>
public sealed record SaveLocationRequest(string Name, bool Active, long? RowVersion);

/// <summary>A location row for the locations list; <c>InUse</c> marks a location that is in use.</summary>
public sealed record LocationRowDto(Guid Id, string Name, bool Active, int SortOrder, bool InUse, long RowVersion);
