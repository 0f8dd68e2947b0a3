/*
 * Immutable record bundling categories, items, price lists and groups with two edit flags, a VAT
 * rate and currency.
 */
namespace Jalnovo.Application.Menu;

public sealed record AdminMenuDto(
    IReadOnlyList<AdminCategoryDto> Categories,
    IReadOnlyList<AdminItemDto> Items,
    IReadOnlyList<AdminPriceListDto> PriceLists,
    IReadOnlyList<AdminGroupDto> Groups,
    bool CanEdit,
    bool CanEditPrices,
    decimal BusinessVatRate,
    string Currency);
