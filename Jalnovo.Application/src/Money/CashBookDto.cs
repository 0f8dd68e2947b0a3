/*
 * Immutable record bundling one date's cash book: tiles, rows, summary, and whether recording is
 * allowed.
 */
using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Money
{
    public sealed record CashBookDto(
        DateOnly Date,
        CashBookTiles Tiles,
        IReadOnlyList<CashBookRow> Rows,
        DailySummaryDto Summary,
        bool CanRecord);
}
