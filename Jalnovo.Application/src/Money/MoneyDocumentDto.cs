/*
 * Carries one money document's amounts, parties, approval and reversal state, linked journal
 * entries and opening lines as a single immutable positional record.
 */
using System;
using System.Collections.Generic;
using Jalnovo.Domain.Money;

namespace Jalnovo.Application.Money;

/// <summary>
/// Record equality compares OpeningLines by list reference, not by its contents, so two instances
/// holding equal but separate lists are unequal.
/// </summary>
public sealed record MoneyDocumentDto(
    Guid Id,
    string Kind,
    string Title,
    string Status,
    DateOnly BusinessDate,
    decimal Amount,
    decimal Fee,
    string From,
    string To,
    string Category,
    Guid? SupplierId,
    string Supplier,
    string Payee,
    string Reference,
    string Note,
    bool HasAttachment,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    string ApprovedBy,
    string RejectNote,
    string ReversalStatus,
    string ReversalReason,
    Guid? JournalEntryId,
    Guid? ReversalEntryId,
    string Warning,
    IReadOnlyList<OpeningLine> OpeningLines);
