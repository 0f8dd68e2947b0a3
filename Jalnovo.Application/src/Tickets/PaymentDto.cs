/*
 * Holds one payment as a flat record of its amounts, references, people and status.
 */
using Jalnovo.Domain.Service;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// Tendered, Change, MpesaCode and CardReference are nullable; only the bringer has an id beside a
/// name.
/// </summary>
public sealed record PaymentDto(
    Guid Id, string Type, decimal Amount,
    decimal? Tendered, decimal? Change,
    string? MpesaCode, string? CardReference,
    Guid BroughtById, string BroughtBy, string TakenBy, string Status, DateTimeOffset TakenAt);
