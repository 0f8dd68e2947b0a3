/*
 * Immutable records form one diagnostics snapshot: a summary stamped with its collection time
 * bundles terminals, printers, failed print jobs, backup health and backup records into a single
 * value.
 */
using Jalnovo.Application.Backups;

namespace Jalnovo.Application.Support;

public sealed record DiagnosticTerminal(
    string Name,
    bool Active,
    bool Paired,
    string AppVersion,
    DateTimeOffset? LastSeenAt);

public sealed record DiagnosticPrinter(
    string Name,
    string Connection,
    int PaperWidthMm,
    string Status,
    string LastError);

public sealed record DiagnosticPrintJob(
    DateTimeOffset CreatedAt,
    string Printer,
    string Kind,
    int Attempts,
    string LastError);

/// <summary>
/// Record equality compares each member, but the list members compare by reference, so two
/// summaries with identical list contents are still unequal.
/// </summary>
public sealed record DiagnosticsSummary(
    DateTimeOffset CollectedAt,
    string Business,
    IReadOnlyList<DiagnosticTerminal> Terminals,
    IReadOnlyList<DiagnosticPrinter> Printers,
    IReadOnlyList<DiagnosticPrintJob> FailedPrintJobs,
    BackupHealth Backup,
    IReadOnlyList<BackupRecord> Backups,
    int OpenTickets,
    DateTimeOffset? DayOpenedAt);
