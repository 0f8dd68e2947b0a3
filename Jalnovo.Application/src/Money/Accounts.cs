/*
 * Reports ledger balances as at a day and one account's statement over a date range. Balances
 * loads every ledger account and the per-code balances from CashBook.Balances, places each account
 * in one display group with its sign set by CreditGroups, and attaches a trial balance. Trial
 * totals all journal debits and credits up to the day. Ledger loads one account's lines up to the
 * end date, then splits them in memory into a carried-in opening balance and a running balance.
 * Both instance methods call Require before reading anything.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Money;

// Every account, with where its balance stands on a given day.
public sealed class Accounts
{
    // The group a balance belongs to, and which way round its sign should
    // point. Revenue, owed and an owner's stake sit on the credit side of the
    // sheet, so they read naturally with the sign flipped.
    private static readonly (string Group, string[] Codes)[] Groups =
    [
        ("Money", ["CASH", "SAFE", "BANK", "MPESA", "CARD_CLEARING"]),
        ("Stock", ["STOCK"]),
        ("Owed", ["SUPPLIER_PAYABLES", "VAT_PAYABLE"]),
        ("Sales and income", ["SALES", "OTHER_INCOME", "ROUNDING"]),
        ("Costs and expenses",
            ["COST_OF_SALES", "STOCK_LOSS", "EXPENSES", "BANK_CHARGES",
             "CASH_OVER_SHORT"]),
        ("Owner", ["OWNERS_CAPITAL", "OWNERS_DRAWINGS", "OPENING_BALANCES"])
    ];

    /// <summary>
    /// Group names here must match the names in Groups exactly, or that group keeps a positive sign
    /// in both Balances and Ledger.
    /// </summary>
    private static readonly HashSet<string> CreditGroups =
        ["Owed", "Sales and income", "Owner"];

    private readonly IJalnovoDb db;
    private readonly ICurrentSession session;
    private readonly IPermissionService permissions;

    public Accounts(IJalnovoDb db, ICurrentSession session,
        IPermissionService permissions)
    {
        this.db = db;
        this.session = session;
        this.permissions = permissions;
    }

    public async Task<AccountsDto> Balances(DateOnly asAt, CancellationToken ct)
    {
        await Require(ct);
        var accounts = await db.LedgerAccounts.AsNoTracking().ToListAsync(ct);
        var balances = await CashBook.Balances(db, asAt, ct);

        var groups = new List<AccountGroupDto>();
        var known = new HashSet<string>();
        // The appended Other group takes every loaded account code that no entry in Groups lists,
        // so each account is placed in some group.
        foreach (var group in Groups.Append(
            (Group: "Other", Codes: accounts.Select(a => a.Code)
                .Where(c => Groups.All(g => !g.Codes.Contains(c))).ToArray())))
        {
            var sign = CreditGroups.Contains(group.Group) ? -1 : 1;
            // Codes listed in Groups that have no account become null and are dropped by OfType.
            // The known.Add call returns false for a code already placed, so a repeated code shows
            // only in its first group.
            var rows = group.Codes
                .Select(code => accounts.FirstOrDefault(a => a.Code == code))
                .OfType<LedgerAccount>()
                .Where(a => known.Add(a.Code))
                .Select(a => new AccountBalanceDto(
                    a.Code, a.Name, group.Group,
                    sign * balances.GetValueOrDefault(a.Code)))
                .ToList();
            // Groups with no matching accounts are left out rather than shown empty.
            if (rows.Count > 0)
                groups.Add(new AccountGroupDto(group.Group, rows, rows.Sum(r => r.Balance)));
        }

        return new AccountsDto(asAt, await Trial(db, asAt, ct), groups);
    }

    public static async Task<TrialBalanceDto> Trial(IJalnovoDb db, DateOnly asAt,
        CancellationToken ct)
    {
        // Grouping by the constant 1 folds every matching line into one group, so both totals come
        // from a single query.
        var sums = await (from l in db.JournalLines.AsNoTracking()
                          join e in db.JournalEntries
                              on l.JournalEntryId equals e.Id
                          where e.BusinessDate <= asAt
                          group new { l, e } by 1 into g
                          select new
                          {
                              Debits = g.Sum(x => x.l.Debit),
                              Credits = g.Sum(x => x.l.Credit)
                          }).FirstOrDefaultAsync(ct);
        // With no journal lines up to the day, the query returns no row, so both totals fall back
        // to zero.
        var debits = sums?.Debits ?? 0m;
        var credits = sums?.Credits ?? 0m;
        // For debits of 1200 and credits of 1150, the difference is 50; it is zero when the books
        // balance.
        return new TrialBalanceDto(debits, credits, debits - credits);
    }

    // One account's statement: each line, and the account's balance running
    // across them. `from` is the day the statement starts, and the balance
    // carried in is everything before that.
    public async Task<AccountLedgerDto> Ledger(string code, DateOnly from,
        DateOnly to, CancellationToken ct)
    {
        await Require(ct);
        var account = await db.LedgerAccounts.AsNoTracking()
                          .FirstOrDefaultAsync(a => a.Code == code, ct)
                      ?? throw new NotFoundException("Account not found.");

        // The group, and so the direction that counts as a debit.
        var group = Groups.FirstOrDefault(g => g.Codes.Contains(code)).Item1 ?? "Other";
        // When the code is not in Groups, FirstOrDefault yields a default tuple with a null name,
        // so the account is treated as Other and keeps a positive sign.
        var sign = CreditGroups.Contains(group) ? -1 : 1;

        // Lines before `from` are fetched too, because the opening balance is built from them.
        var lines = await (from l in db.JournalLines.AsNoTracking()
                           where l.AccountId == account.Id
                           join e in db.JournalEntries
                               on l.JournalEntryId equals e.Id
                           where e.BusinessDate <= to
                           select new
                           {
                               e.Id, e.BusinessDate, e.CreatedAt, e.Memo,
                               LineMemo = l.Memo, l.Debit, l.Credit, e.IsLate
                           })
            .ToListAsync(ct);

        // For a credit-side account with a debit of 100 and a credit of 300 before `from`, the
        // opening is -1 × (100 − 300) = 200.
        var opening = sign * lines.Where(r => r.BusinessDate < from)
            .Sum(r => r.Debit - r.Credit);

        var running = opening;
        var dto = new List<LedgerLineDto>();
        // Lines on the same business date are ordered by creation time.
        foreach (var r in lines.Where(r => r.BusinessDate >= from)
                     .OrderBy(r => r.BusinessDate).ThenBy(r => r.CreatedAt))
        {
            running += sign * (r.Debit - r.Credit);
            dto.Add(new LedgerLineDto(r.Id, r.BusinessDate, r.CreatedAt,
                r.Memo, r.LineMemo, r.Debit, r.Credit, running, r.IsLate));
        }

        // The final running value is the closing balance; if no lines fall in the range, it equals
        // the opening.
        return new AccountLedgerDto(account.Code, account.Name, from, to,
            opening, dto, running);
    }

    private async Task Require(CancellationToken ct)
    {
        var user = session.RequireUser();
        // Any permission level other than NotAllowed is enough to read balances and statements.
        if (await permissions.Check(user, "cash.book", ct) == PermissionValue.NotAllowed)
            throw new PermissionDeniedException("cash.book");
    }
}
