/*
 * Holds the result of one consistency run: tickets and entries checked, debit and credit totals,
 * and problems found.
 */
namespace Jalnovo.Application.Support;

public sealed record ConsistencyReport(
    DateTimeOffset RunAt,
    int TicketsChecked,
    int EntriesChecked,
    decimal Debit,
    decimal Credit,
    IReadOnlyList<ConsistencyProblem> Problems)
{
    /// <summary>
    /// True only when Problems is empty; Debit and Credit are not compared here.
    /// </summary>
    public bool Consistent => Problems.Count == 0;
}
