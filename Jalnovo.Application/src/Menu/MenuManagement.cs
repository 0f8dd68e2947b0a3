/*
 * Declares immutable records for menu data: a price-change log row, an id paired with a row
 * version, and three JSON request bodies for category edits, reordering and deactivation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalnovo.Application.Menu
{
    public sealed record PriceLogEntryDto(
        DateTimeOffset At,
        string ItemName,
        string? OptionName,
        string PriceListName,
        decimal? OldPrice,
        decimal? NewPrice,
        string ChangedBy,
        string? ApprovedBy,
        string Where,
        string Source);

    public sealed record SavedRef(Guid Id, long RowVersion);

    /// <summary>
    /// With Disallow, a JSON body carrying a property this record lacks fails deserialization
    /// rather than being ignored; omitted Active, RowVersion and ItemsPerPage take their defaults.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record CategoryRequest(
        string Name,
        bool Active = true,
        long RowVersion = 0,
        int? ItemsPerPage = null);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record ReorderRequest(IReadOnlyList<Guid> Ids);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record DeactivateCategoryRequest(bool IncludeItems, long RowVersion);
}
