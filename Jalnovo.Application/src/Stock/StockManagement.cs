namespace Jalnovo.Application.Stock;

/// <summary>A supplier card with its outstanding balance.</summary>
public sealed record SupplierDto(
    Guid Id,
    string Name,
    string Phone,
    string KraPin,
    string Notes,
    bool Active,
    decimal Owed,
    long RowVersion);

/// <summary>Supplier save payload.</summary>
public sealed record SaveSupplierRequest(string Name, string Phone, string KraPin, string Notes, bool Active, long? RowVersion);

/// <summary>One delivered line.</summary>
public sealed record DeliveryLineRequest(Guid StockItemId, string Unit, decimal Quantity, decimal UnitCost);
