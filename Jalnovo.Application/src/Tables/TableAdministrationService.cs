namespace Jalnovo.Application.Tables;

/// <summary>A table as shown to an administrator, with its area, order, open tickets and history flag.</summary>
public sealed record AdminTableDto(
    Guid Id,
    string Name,
    Guid AreaId,
    string AreaName,
    int SortOrder,
    bool Active,
    IReadOnlyList<long> OpenTickets,
    bool HasHistory,
    long RowVersion);

/// <summary>An area as shown to an administrator, with the number of tables it holds.</summary>
public sealed record AdminAreaDto(Guid Id, string Name, int SortOrder, bool Active, int Tables, long RowVersion);

/// <summary>Everything the table-administration screens need, in one round trip.</summary>
public sealed record TablesAdminDto(
    IReadOnlyList<AdminAreaDto> Areas,
    IReadOnlyList<AdminTableDto> Tables);

/// <summary>An area, as created or edited.</summary>
public sealed record AreaRequest(string Name, int SortOrder, bool Active, long RowVersion = 0);

/// <summary>A table, as created or edited.</summary>
public sealed record TableRequest(string Name, Guid AreaId, int SortOrder, bool Active, long RowVersion = 0);

/// <summary>
/// A run of numbered tables to add at once: From–To, under one area, with a shared name prefix.
/// </summary>
public sealed record QuickAddRequest(int From, int To, Guid AreaId, string Prefix);
