/*
 * Immutable record deserialized from JSON, nested inside GroupRequest.Options.
 */
using System;
using System.Text.Json.Serialization;

namespace Jalnovo.Application.Menu;

/// <summary>
/// A missing Id binds as null and a missing Active as true.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record OptionRequest(
    Guid? Id,
    string Name,
    int SortOrder,
    bool Active = true);
