/*
 * Request and response records for rejecting stock and reporting a last unit cost.
 */
namespace Jalnovo.Application.Stock;

public sealed record RejectStockRequest(string Note);

public sealed record LastCostDto(decimal? UnitCost);
