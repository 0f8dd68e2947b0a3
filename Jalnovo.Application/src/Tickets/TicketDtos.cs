
/*
 * Read-side shapes for the table map: a TableMapDto holds areas and tables, each TableTileDto
 * lists its tickets as TicketSummaryDto tiles, and Hidden blanks one tile for viewers who may not
 * see its details.
 */
namespace Jalnovo.Application.Tickets;

/// <summary>Board/map tile for one ticket.
/// <see cref="Hidden"/> returns a copy with the details blanked and marked private.</summary>
public sealed record TicketSummaryDto(
    Guid Id,
    long Number,
    Guid? TableId,
    string? CustomerName,
    Guid OpenedById,
    string OpenedBy,
    decimal Total,
    DateTimeOffset OpenedAt,
    DateTimeOffset LastActivityAt,
    bool Mine,
    LockDto? Lock = null,
    int NewLines = 0,
    decimal Paid = 0m,
    decimal? Left = null,
    bool Private = false)
{
    /// <summary>
    /// Id, Number, TableId, OpenedById, both timestamps and Mine are kept, so a blanked tile can
    /// still be placed and ordered; OpenedBy becomes an empty string rather than null because its
    /// type does not allow null.
    /// </summary>
    public TicketSummaryDto Hidden() => this with
    {
        CustomerName = null,
        OpenedBy = "",
        Total = 0m,
        Lock = null,
        NewLines = 0,
        Paid = 0m,
        Left = null,
        Private = true,
    };
}

public sealed record AreaDto(Guid Id, string Name, int SortOrder);

public sealed record TableTileDto(
    Guid Id,
    string Name,
    Guid AreaId,
    int SortOrder,
    IReadOnlyList<TicketSummaryDto> Tickets,
    int? IdleMinutes);

public sealed record TableMapDto(
    long Version,
    DateTimeOffset ServerTime,
    bool DayOpen,
    int TableIdleMinutes,
    IReadOnlyList<AreaDto> Areas,
    IReadOnlyList<TableTileDto> Tables);
