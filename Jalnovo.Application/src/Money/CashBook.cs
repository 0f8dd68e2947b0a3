/*
 * Builds a one-day view of the ledger as a cash book. Day checks view access, then combines
 * balance tiles, rows and daily summaries. Tiles uses Balances for closing balances and adds the
 * day's M-Pesa sale takings. Rows loads the day's entries in creation order. It rolls sales into
 * one total per shift and payment account, can add cost-of-sales and void rows, and sends every
 * other entry through Text and EntryRows. Entry returns one entry's lines with names, and Csv
 * writes the rows of Day as text in business time.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.People;

namespace Jalnovo.Application.Money;

// One calendar day of the physical cash drawer (MONEY.md §9).
//
// The day is measured in business time, read from the ledger.
public sealed class CashBook(
    IJalnovoDb db, ICurrentSession session, MoneyAccess access, MoneyActions money,
    IPermissionService permissions)
{
    /// <summary>
    /// The all flag only changes which rows Rows returns; the summaries are always requested with
    /// true.
    /// </summary>
    public async Task<CashBookDto> Day(DateOnly date, bool all, CancellationToken ct)
    {
        var user = session.RequireUser();
        await access.RequireView(user, ct);

        // Any permission value other than NotAllowed counts as able to record. The flag only
        // travels in the DTO and does not limit what this method returns.
        var canRecord = await permissions.Check(user, "cash.book", ct) != PermissionValue.NotAllowed;

        return new CashBookDto(date,
            await Tiles(db, date, ct),
            await Rows(date, all, ct),
            await Summaries.For(db, date, true, ct), canRecord);
    }

    /// <summary>
    /// Accounts with no lines read as 0. Supplier payables carry a credit balance, so the tile
    /// flips the sign: debits of 100 and credits of 400 give -300, shown as 300 owed.
    /// </summary>
    public static async Task<CashBookTiles> Tiles(IJalnovoDb db, DateOnly date, CancellationToken ct)
    {
        var balances = await Balances(db, date, ct);
        decimal Of(string code) => balances.GetValueOrDefault(code);

        // What M-Pesa took in sales on this day.
        var mpesaIn = await db.JournalLines.AsNoTracking()
            .Where(l => l.Account.Code == "MPESA")
            .Join(db.JournalEntries,
                l => l.JournalEntryId, e => e.Id,
                (l, e) => new { l.Debit, e.BusinessDate, e.SourceType })
            .Where(x => x.BusinessDate == date && x.SourceType == "Sale")
            .SumAsync(x => x.Debit, ct);

        return new CashBookTiles(
            Of("SAFE") + Of("CASH"),
            Of("CASH"),
            mpesaIn,
            Of("MPESA"),
            Of("BANK"),
            -Of("SUPPLIER_PAYABLES"));
    }

    /// <summary>
    /// Balance is the sum of Debit - Credit over every entry dated on or before the date. That
    /// makes it the closing balance at the end of that day, not the day's movement. An account with
    /// no lines is absent from the dictionary.
    /// </summary>
    public static async Task<Dictionary<string, decimal>> Balances(IJalnovoDb db, DateOnly date,
        CancellationToken ct)
        => await db.JournalLines.AsNoTracking()
            .Join(db.JournalEntries, l => l.JournalEntryId, e => e.Id,
                (l, e) => new { l.Account.Code, l.Debit, l.Credit, e.BusinessDate })
            .Where(x => x.BusinessDate <= date)
            .GroupBy(x => x.Code)
            .Select(g => new { Key = g.Key, Balance = g.Sum(x => x.Debit - x.Credit) })
            .ToDictionaryAsync(x => x.Key, x => x.Balance, ct);

    /// <summary>
    /// The entries are sorted by CreatedAt, so Last() in a group is its latest entry.
    /// </summary>
    private async Task<IReadOnlyList<CashBookRow>> Rows(DateOnly date, bool all, CancellationToken ct)
    {
        var entries = await db.JournalEntries.AsNoTracking()
            .Include(e => e.Lines).ThenInclude(l => l.Account)
            .Where(e => e.BusinessDate == date)
            .OrderBy(e => e.CreatedAt)
            .ToListAsync(ct);

        // Who rang each entry: the shift names the cashier.
        var shiftIds = entries.Where(e => e.ShiftId is not null).Select(e => e.ShiftId!.Value)
            .Distinct().ToList();
        // This is an inner join, so a shift whose user row is missing drops out and gets no
        // cashier suffix.
        var cashiers = await db.CashierShifts.AsNoTracking()
            .Where(s => shiftIds.Contains(s.Id))
            .Join(db.Users, s => s.CashierUserId, u => u.Id, (s, u) => new { s.Id, u.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // Which document each money entry came from; its title names the entry.
        var documentIds = entries.Where(e => e.SourceType == "Money"
                && e.SourceId is not null)
            .Select(e => Guid.TryParse(e.SourceId!.Split(':')[0], out var id) ? id : Guid.Empty)
            .Distinct().ToList();
        // The ids are the text before the first ':' of SourceId. Values that cannot be parsed
        // become Guid.Empty and match nothing here.
        var documents = await db.MoneyDocuments.AsNoTracking()
            .Where(d => documentIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, ct);
        // All categories and suppliers are loaded so that MoneyActions.Title can name them.
        var categories = await db.ExpenseCategories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var suppliers = await db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var rows = new List<CashBookRow>();

        var sales = entries.Where(e => e.SourceType == "Sale").ToList();
        // Entries without a shift fall into one group of their own, keyed null.
        foreach (var tillGroup in sales.GroupBy(e => e.ShiftId))
        {
            // Each till gets at most one row per payment account, carrying the net debit on that
            // account. Three sales debiting CASH 200, 150 and 0 give "Cash sales · {cashier}
            // shift", In 350, Entries 3.
            foreach (var (code, name) in new[] { ("CASH", "Cash"), ("MPESA", "M-Pesa"),
                    ("CARD_CLEARING", "Card") })
            {
                var amount = tillGroup.SelectMany(e => e.Lines).Where(l => l.Account.Code == code)
                    .Sum(l => l.Debit - l.Credit);
                // A net of zero produces no row, so a shift with no card takings shows no Card
                // row.
                if (amount == 0) continue;

                rows.Add(new CashBookRow(tillGroup.Last().Id,
                    tillGroup.Max(e => e.CreatedAt), $"{name} sales{Cashier(tillGroup.Key)}",
                    name, In: amount, Out: null, tillGroup.Any(e => e.IsLate), false, false,
                    null, tillGroup.Count()));
            }
        }

        // The cost of those sales, and the stock moved back on voids.
        if (all)
        {
            // Debit lines are grouped by account name. "Stock" and "Stock loss" get their own
            // wording, and any other account takes the generic text, always as Out.
            foreach (var (source, text) in new[] { ("StockSale", "Cost of sales"),
                    ("StockVoid", "Voids (cost)") })
            {
                var sourceEntries = entries.Where(e => e.SourceType == source).ToList();
                if (sourceEntries.Count == 0) continue;

                foreach (var account in sourceEntries.SelectMany(e => e.Lines)
                    .Where(l => l.Debit > 0).GroupBy(l => l.Account.Name))
                {
                    rows.Add(new CashBookRow(sourceEntries.Last().Id, sourceEntries.Max(e => e.CreatedAt),
                        account.Key == "Stock" ? "Voids returned to stock"
                            : account.Key == "Stock loss" ? "Voided pours" : text,
                        account.Key, In: null, Out: account.Sum(l => l.Debit),
                        sourceEntries.Any(e => e.IsLate), false, false, null, sourceEntries.Count));
                }
            }
        }

        // Every remaining entry becomes one or more rows of its own. Money entries are named by
        // their document's title when that document is found.
        foreach (var e in entries.Where(e => e.SourceType is not ("Sale"
            or "StockSale" or "StockVoid")))
        {
            // Guid.TryParse returns false for null, so an entry without a SourceId gets no
            // document id.
            var documentId = e.SourceType == "Money"
                && Guid.TryParse(e.SourceId?.Split(':')[0], out var id) ? id : (Guid?)null;
            var document = documentId is not null && documents.TryGetValue(documentId.Value, out var found)
                ? MoneyActions.Title(found, categories, suppliers) : null;
            var text = Text(e, document, Cashier(e.ShiftId));
            rows.AddRange(EntryRows(e, text, all, documentId));
        }

        // Aggregated and single rows are merged into one list by time. OrderBy is stable, so rows
        // with the same time keep their insertion order.
        return rows.OrderBy(r => r.At).ToList();

        // This returns a " · name shift" suffix, or an empty string when there is no shift or no
        // known cashier.
        string Cashier(Guid? shiftId)
            => shiftId is { } shift && cashiers.TryGetValue(shift, out var cashier) ? $" · {cashier} shift" : "";
    }

    // An entry's name is the word for what it was, or the title of its document
    // with any expense category or supplier pinned onto it.
    private static string Text(JournalEntry e, string? document, string shift)
    {
        // A document title takes precedence over any wording built from the source type. A memo
        // "Pay out · Ice" with a cashier becomes "Ice (pay out) · {cashier} shift". Other shift
        // memos become "Cash-up", which EntryRows may reword later.
        var text = document ?? e.SourceType switch
        {
            "Shift" when e.Memo.StartsWith("Pay out", StringComparison.Ordinal)
                => e.Memo["Pay out · ".Length..] + " (pay out)" + shift,
            "Shift" when e.Memo == "Cash drop" => "Cash drop" + shift,
            "Shift" when e.Memo == "Opening float" => "Float" + shift,
            "Shift" => "Cash-up" + shift,
            // A count books the shelf moving, but it is the count the manager sees.
            "StockCount" when e.Memo.StartsWith("Opening", StringComparison.Ordinal)
                => "Opening stock",
            "StockCount" => "Stock count variance",
            _ => e.Memo,
        };

        // Only entries that reverse another are prefixed, and text that already starts with
        // "Reversed" is not prefixed twice.
        return e.ReversesEntryId is null || text.StartsWith("Reversed", StringComparison.Ordinal)
            ? text : "Reversed: " + text;
    }

    // A cash-up first shows the short or over it found, then the amount moving
    // between the drawer and the safe.
    private static IEnumerable<CashBookRow> EntryRows(JournalEntry e, string text, bool all,
        Guid? documentId)
    {
        // Movement is the lines on accounts listed in LedgerAccountCodes.Money. Every other line
        // is a counter-side.
        var movement = e.Lines.Where(l => LedgerAccountCodes.Money.Contains(l.Account.Code)).ToList();
        var others = e.Lines.Except(movement).ToList();
        var shortOrOver = others.Where(l => l.Account.Code == "CASH_OVER_SHORT").ToList();

        if (shortOrOver.Count > 0)
        {
            // A positive net debit on over/short means short and goes out; a negative one means
            // over and comes in. A debit of 50 gives "Cash short · {cashier} shift" with Out 50.
            var shortfall = shortOrOver.Sum(l => l.Debit - l.Credit);
            yield return Row(shortfall > 0 ? text.Replace("Cash-up", "Cash short") : text.Replace("Cash-up", "Cash over"),
                "Cash over/short", shortfall < 0 ? -shortfall : null, shortfall > 0 ? shortfall : null);

            // Then the drawer's own movement, less the cash line that only balanced the difference.
            others = others.Except(shortOrOver).ToList();
            // A CASH line that mirrors an over/short line exactly is dropped, so the difference is
            // not counted again in the drawer-to-safe row.
            movement = movement.Where(l => !shortOrOver.Any(s => s.Debit == l.Credit && s.Credit == l.Debit
                && l.Account.Code == "CASH")).ToList();
            text = text.Replace("Cash-up", "Drawer to the safe");
        }

        var debits = movement.Where(l => l.Debit > 0).ToList();
        var credits = movement.Where(l => l.Credit > 0).ToList();

        // With both sides present the entry is a transfer. It is labelled from the first credited
        // place to the first debited place, as in "drawer → Safe", and valued at the total debits,
        // shown as Out.
        if (debits.Count > 0 && credits.Count > 0)
        {
            var value = debits.Sum(l => l.Debit);
            yield return Row(text, $"{Cash(credits[0])} → {Cash(debits[0])}", null, value);

            // Every other account the entry debits gets a row of its own.
            foreach (var line in others.Where(l => l.Debit > 0).ToList())
                yield return Row($"{line.Account.Name} · {text}", line.Account.Name, null, line.Debit);
        }
        else if (movement.Count > 0)
        {
            // Money that only arrives or only leaves: the other side names the row.
            var from = others.FirstOrDefault()?.Account.Name;
            // When money moves in one direction only, debits show as In and credits as Out. The
            // first counter-side account prefixes the label.
            var places = string.Join(", ", movement.Select(Cash).Distinct());
            yield return Row(text, from is null ? places : from + " · " + places,
                debits.Sum(l => l.Debit), credits.Sum(l => l.Credit));
        }
        else if (all)
        {
            // No money moved: show the equity or revenue side, else the first debit.
            var net = e.Lines.FirstOrDefault(l => l.Account.Type is AccountType.Equity or AccountType.Income)
                ?? e.Lines.First(l => l.Debit > 0);
            var value = net.Debit - net.Credit;
            yield return Row(text, net.Account.Name, value < 0 ? -value : null, value > 0 ? value : null);
        }
        yield break;

        // Zero amounts become null so they show blank. Reversed marks an entry that a later entry
        // undoes, and Reversal marks one that undoes another. Entries is always 1 here.
        CashBookRow Row(string what, string account, decimal? @in, decimal? @out)
            => new(e.Id, e.CreatedAt, what, account, In: @in == 0 ? null : @in,
                Out: @out == 0 ? null : @out, e.IsLate, e.ReversedByEntryId is not null,
                e.ReversesEntryId is not null, documentId, 1);
    }

    public async Task<EntryDetailDto> Entry(Guid id, CancellationToken ct)
    {
        await access.RequireView(session.RequireUser(), ct);

        // A missing id throws NotFoundException rather than returning null.
        var e = await db.JournalEntries.AsNoTracking()
            .Include(x => x.Lines).ThenInclude(l => l.Account)
            .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Entry not found.");

        var categories = await db.ExpenseCategories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // The creator's name is looked up only when CreatedByUserId is set, and it is null if no
        // user matches.
        var by = e.CreatedByUserId is { } u
            ? await db.Users.Where(x => x.Id == u).Select(x => x.Name).FirstOrDefaultAsync(ct) : null;

        MoneyDocumentDto? document = null;
        // A document is attached only to Money entries whose SourceId starts with a parseable id.
        // It is null when View returns nothing for it.
        if (e.SourceType == "Money"
            && Guid.TryParse(e.SourceId?.Split(':')[0], out var sourceId))
            document = (await money.View([sourceId], ct)).SingleOrDefault();

        return new EntryDetailDto(e.Id, e.BusinessDate, e.CreatedAt, e.Memo, by, e.IsLate,
            e.ReversesEntryId, e.ReversedByEntryId,
            e.Lines.Select(l => new EntryLineDto(l.Account.Name, l.Account.Code, l.Debit, l.Credit,
                l.Memo, l.ExpenseCategoryId is { } c ? categories.GetValueOrDefault(c) : null)).ToList(),
            document);
    }

    public async Task<string> Csv(DateOnly date, bool all, CancellationToken ct)
    {
        // This goes through Day, so it needs the same access and yields the same rows as the
        // on-screen book.
        var book = await Day(date, all, ct);
        var zone = await BusinessDates.Zone(db, ct);

        var sb = new System.Text.StringBuilder("Date,Time,Entry,Account,In,Out,Late,Reversed\r\n");
        foreach (var row in book.Rows)
            sb.Append(CultureInfo.InvariantCulture, $"{date:yyyy-MM-dd},{TimeZoneInfo.ConvertTime(row.At, zone):HH:mm},"
                + $"{CsvField(row.Text)},{CsvField(row.Account)},{Amount(row.In)},{Amount(row.Out)},"
                + $"{(row.Late ? "yes" : "")},{(row.Reversed ? "yes" : "")}\r\n");

        return sb.ToString();
    }

    // The cash account reads as the drawer; any other account by its name.
    internal static string Cash(JournalLine l)
        => l.Account.Code == "CASH" ? "drawer" : l.Account.Name;

    /// <summary>
    /// A field with a comma or quote is wrapped in quotes, with inner quotes doubled: Ice, "big"
    /// becomes "Ice, ""big""".
    /// </summary>
    internal static string CsvField(string s)
        => s.Contains(',') || s.Contains('"') ? '"' + s.Replace("\"", "\"\"") + '"' : s;

    /// <summary>
    /// Amounts get two decimals with a '.' separator, so 1234.5 becomes "1234.50". Null becomes an
    /// empty field.
    /// </summary>
    internal static string Amount(decimal? m) => m?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
}
