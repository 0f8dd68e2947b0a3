using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Menu;

/// <summary>Admin-side view of one item, including full group-resolution info.</summary>
public sealed record AdminItemDto(
    Guid Id,
    string Name,
    string ShortName,
    Guid CategoryId,
    int SortOrder,
    decimal? VatRate,
    bool Active,
    string? ErpItemCode,
    IReadOnlyDictionary<Guid, decimal> Prices,        // group -> price
    IReadOnlyList<Guid> OwnGroupIds,                  // groups set ON THIS ITEM
    IReadOnlyList<Guid> InheritedGroupIds,       // groups inherited from category (info)
    long RowVersion,
    bool VatExempt,
    Guid? ImageFileId = null);
