/*
 * Immutable record for one option: price add-on, sort order and active flag.
 */
namespace Jalnovo.Application.Menu;

public sealed record AdminOptionDto(
    Guid Id,
    string Name,
    decimal PriceAddOn,
    int SortOrder,
    bool Active);
