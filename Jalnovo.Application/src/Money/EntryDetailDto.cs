/*
 * Immutable records describing one entry with its debit/credit lines and an optional attached
 * document.
 */
using System;
using System.Collections.Generic;

namespace Jalnovo.Application.Money
{
    public sealed record EntryLineDto(
        string Account,
        string Code,
        decimal Debit,
        decimal Credit,
        string? Memo,
        string? Category);

    /// <summary>
    /// BusinessDate may be null while At is always set; the two nullable entry-ID links are
    /// independent, so an entry can both reverse one entry and be reversed by another.
    /// </summary>
    public sealed record EntryDetailDto(
        Guid Id,
        DateOnly? BusinessDate,
        DateTimeOffset At,
        string Memo,
        string By,
        bool Late,
        Guid? ReversesEntryId,
        Guid? ReversedByEntryId,
        IReadOnlyList<EntryLineDto> Lines,
        MoneyDocumentDto? Document);
}
