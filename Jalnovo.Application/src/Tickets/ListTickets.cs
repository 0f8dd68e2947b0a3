using Jalnovo.Domain.Money;

namespace Jalnovo.Application.Tickets;

/// <summary>
/// One ticket as read for the board. Order lines and pending payments arrive as plain
/// decimal lists; <see cref="ToDto"/> sums them, applies cash rounding and decides whether
/// the lock is still worth showing.
/// </summary>
internal sealed record TicketRow(
    Guid Id, long Number, Guid? TableId, string? CustomerName,
    Guid OpenedById, string? OpenedBy, List<decimal> LineAmounts,
    DateTimeOffset OpenedAt, DateTimeOffset LastActivityAt, bool Mine,
    Guid? LockTerminalId, Guid? LockUserId, DateTimeOffset? LockExpiresAt, bool LockSessionLive,
    string? LockTerminal, string? LockUser, int NewLines, List<decimal> PendingPayments)
{
    /// <summary>
    /// Pass the same instant for every row on one board so each lock expiry is judged against one
    /// clock.
    /// </summary>
    public TicketSummaryDto ToDto(DateTimeOffset now, RoundingRule rule)
    {
        // A lock only counts while it has not expired and its session is still live.
        var lockDto = LockTerminalId is Guid terminalId
            && LockUserId is Guid userId
            && LockExpiresAt > now
            && LockSessionLive
            ? new LockDto(terminalId, LockTerminal ?? "another terminal", userId, LockUser ?? "someone")
            : null;

        var total = LineAmounts.Sum();
        var pending = PendingPayments.Sum();
        // Rounding applies to the total, not to what is left, so the rounding step is never
        // applied to a remainder. With no pending payment the balance stays null rather than
        // repeating the total.
        decimal? remaining = pending > 0
            ? CashRounding.Apply(total, rule).Rounded - pending
            : null;

        return new TicketSummaryDto(
            Id, Number, TableId, CustomerName, OpenedById, OpenedBy ?? "?",
            total, OpenedAt, LastActivityAt, Mine, lockDto, NewLines, pending, remaining, false);
    }
}

/// <summary>
/// Natural order for table labels — so "1, 2, .. 9, 10, 11, .." where an ordinal sort
/// gives "1, 10, 11, .. 2, 21, 3". Digit runs compare by value with leading zeros
/// stripped; all other characters compare case-insensitively.
/// </summary>
public sealed class NaturalOrder : IComparer<string?>
{
    public static readonly NaturalOrder Instance = new();

    public int Compare(string? x, string? y)
    {
        // Null sorts before any string, and two nulls are equal.
        if (x is null || y is null)
        {
            return string.Compare(x, y, StringComparison.Ordinal);
        }

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                // Run of digits on both sides — compare as numbers. Exact for any
                // run length.
                int i0 = i, j0 = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // Leading zeros are dropped so "007" and "7" tie here; an all-zero run becomes
                // empty and still sorts below any nonzero run.
                string ai = x[i0..i].TrimStart('0');
                string aj = y[j0..j].TrimStart('0');
                // With zeros stripped, the longer run is the larger number, so "100" beats "99"
                // without parsing and without overflow on long runs.
                var c = ai.Length == aj.Length
                    ? string.CompareOrdinal(ai, aj)
                    : ai.Length.CompareTo(aj.Length);
                if (c != 0) return c;
            }
            else
            {
                var c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (c != 0) return c;
                i++;
                j++;
            }
        }
        // When one label is a prefix of the other, the shorter sorts first. Two labels that differ
        // only in case or leading zeros return zero.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
