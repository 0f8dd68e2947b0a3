namespace Jalnovo.Application.Stock;

/// <summary>A stock count: a running count or a location's opening balance.</summary>
public sealed record CountDto(
    Guid Id, Guid LocationId, string Location,
    string Kind, bool IsOpening, string Status,
    DateTimeOffset AsAt, string CountedBy,
    DateTimeOffset? SubmittedAt, string? ApprovedBy, DateTimeOffset? ApprovedAt, string? RejectNote,
    bool DayOpen, bool Blind,
    int Uncounted, int ItemsShort, decimal? VarianceValue,
    bool CanApprove,
    IReadOnlyList<CountLineDto> Lines,
    long RowVersion);

/// <summary>
/// One count as a row in a count list. It carries no lines and no RowVersion, so a full count must
/// be loaded before anything is changed. VarianceValue stays nullable, as in the full count.
/// </summary>
public sealed record CountListItem(
    Guid Id, DateTimeOffset AsAt, string Location,
    string Kind, bool IsOpening,
    string CountedBy, string? ApprovedBy, string Status, decimal? VarianceValue);

/// <summary>Prints the count sheet on the chosen printer.</summary>
public sealed record PrintCountSheetRequest(Guid PrinterId);
