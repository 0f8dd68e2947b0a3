using Jalnovo.Domain.Common;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Stock;

/// <summary>
/// Taking stock out without moving it anywhere, such as waste or a complimentary pour,
/// which is why this takes a location where a transfer takes a from and a to.
/// </summary>
public sealed record RecordWasteRequest(
    Guid LocationId,
    Guid StockItemId,
    decimal Quantity,
    string Unit,
    string Reason,
    string Note);

/// <summary>One line of a stock transfer.</summary>
public sealed record TransferLineRequest(
    Guid StockItemId,
    decimal Quantity,
    string Unit);
