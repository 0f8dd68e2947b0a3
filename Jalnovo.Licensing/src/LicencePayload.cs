using System;
using System.Text.Json.Serialization;

namespace Jalnovo.Licensing;

/// <summary>
/// What a licence key says.
/// </summary>
public sealed record LicencePayload(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("business")] string Business,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("maxTerminals")] int MaxTerminals,
    [property: JsonPropertyName("issued")] DateTimeOffset Issued,
    [property: JsonPropertyName("expires")] DateTimeOffset? Expires,
    [property: JsonPropertyName("supportUntil")] DateTimeOffset? SupportUntil
);
