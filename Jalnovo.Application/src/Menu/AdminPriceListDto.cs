/*
 * Immutable record for one price list, flagging whether it is active or the default.
 */
namespace Jalnovo.Application.Menu;

public sealed record AdminPriceListDto(
    Guid Id,
    string Name,
    bool Active,
    bool IsDefault,
    long RowVersion);
