/*
 * Carries one optional price list id for a terminal request.
 */
namespace Jalnovo.Application.Terminals;

public sealed record TerminalPriceListRequest(Guid? PriceListId);
