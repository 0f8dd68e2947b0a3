/*
 * Immutable JSON-bound record that maps ids to decimal amounts, any of which may be null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Unknown JSON properties make deserialization fail rather than being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ItemPricesRequest(
    IReadOnlyDictionary<Guid, decimal?> Prices,
    bool AllowZero,
    long RowVersion);
