/*
 * Immutable records for reporting terminals' training flags and ticket counts, and for requests to
 * set training mode.
 */
namespace Jalnovo.Application.Settings;

/// <summary>
/// Training mode response and request shapes.
/// </summary>
public sealed record TrainingTerminalDto(Guid Id, string Name, bool Training, long RowVersion);

public sealed record TrainingStatusDto(
    IReadOnlyList<TrainingTerminalDto> Terminals,
    int Tickets,
    int OpenTickets);

/// <summary>
/// Sends the wanted flag together with a RowVersion, the same field each TrainingTerminalDto
/// reports.
/// </summary>
public sealed record SetTrainingRequest(bool Training, long RowVersion);

public sealed record TrainingClearedDto(int Tickets);
