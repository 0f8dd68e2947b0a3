/*
 * Immutable record that System.Text.Json fills from a request body, with nested option records and
 * lists of linked category and item ids.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Any JSON property not named here makes deserialization throw; a missing RowVersion binds as 0.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record GroupRequest(
    string Name,
    int MinSelect,
    int MaxSelect,
    int SortOrder,
    bool Active,
    IReadOnlyList<OptionRequest> Options,
    IReadOnlyList<Guid> CategoryIds,
    IReadOnlyList<Guid> ItemIds,
    long RowVersion = 0);
