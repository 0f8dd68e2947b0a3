/*
 * Immutable JSON-bound record that maps ids to non-nullable decimal amounts, plus a row version.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Extra JSON properties make deserialization fail, and RowVersion has no default.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record OptionPricesRequest(
    IReadOnlyDictionary<Guid, decimal> AddOns,
    long RowVersion);
