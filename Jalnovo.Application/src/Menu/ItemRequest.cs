/*
 * Immutable record that System.Text.Json fills from a request body, holding item fields and a list
 * of linked group ids.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Missing SortOrder, RowVersion and VatExempt bind as null, 0 and false; unknown properties make
/// deserialization throw.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ItemRequest(
    string Name,
    string ShortName,
    Guid CategoryId,
    decimal? VatRate,
    bool Active,
    string ErpItemCode,
    IReadOnlyList<Guid> GroupIds,
    int? SortOrder = null,
    long RowVersion = 0,
    bool VatExempt = false);
