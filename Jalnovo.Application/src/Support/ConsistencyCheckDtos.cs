namespace Jalnovo.Application.Support;

/// <summary>
/// One thing the consistency check found that isn't sound: where it was
/// found, and what is wrong.
/// </summary>
public sealed record ConsistencyProblem(string Area, string Detail);

/// <summary>The result of the check, and whether anything was found.</summary>
public sealed record ConsistencyReport(
    DateTimeOffset CheckedAt,
    int SettledTickets,
    int JournalEntries,
    decimal TotalDebit,
    decimal TotalCredit,
    IReadOnlyList<ConsistencyProblem> Problems)
{
    /// <summary>
    /// True only when the check found no problems at all; the debit and credit totals are not
    /// compared here.
    /// </summary>
    public bool Ok => Problems.Count == 0;
}
