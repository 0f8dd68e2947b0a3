/*
 * Immutable records carrying setup data: portion and tag prices, bounded tag groups, tags, group
 * mappings, tables, users and screen-item categories.
 */
namespace Jalnovo.Application.Setup;

/// <summary>
/// Records compare by value, so two prices are equal only when portion, tag and amount all match.
/// </summary>
public sealed record SambaPrice(int PortionId, string PriceTag, decimal Price);

public sealed record SambaTagGroup(int Id, string Name, int Min, int Max);

public sealed record SambaTag(int Id, int GroupId, string Name, decimal Price);

public sealed record SambaTagMap(int GroupId, int? MenuItemId, string GroupCode);

public sealed record SambaTable(int Id, string Name);

public sealed record SambaUser(int Id, string Name, string Role);

public sealed record SambaScreenItem(int MenuItemId, string Category);
