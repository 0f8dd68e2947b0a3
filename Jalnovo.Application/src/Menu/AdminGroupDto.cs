/*
 * Immutable record for one option group, nesting its options and linking categories and items by
 * id.
 */
namespace Jalnovo.Application.Menu;

public sealed record AdminGroupDto(
    Guid Id,
    string Name,
    int MinSelect,
    int MaxSelect,
    int SortOrder,
    bool Active,
    IReadOnlyList<AdminOptionDto> Options,
    IReadOnlyList<Guid> CategoryIds,
    IReadOnlyList<Guid> ItemIds,
    long RowVersion);
