namespace Jalnovo.Application.Menu;

/// <summary>One category for the menu editor; ItemCount counts its active items.</summary>
public sealed record AdminCategoryDto(
    Guid Id,
    string Name,
    int SortOrder,
    bool Active,
    int ItemCount,
    long RowVersion,
    int? ItemsPerPage);
