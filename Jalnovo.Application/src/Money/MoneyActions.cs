using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Approvals;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Ledger;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Platform;
using Jalnovo.Domain.Stock;

namespace Jalnovo.Application.Money;

/// <summary>
/// The shop's cash book. Every action here validates, writes one MoneyDocument and, when it
/// can post now, hands it to the ledger.
/// </summary>
public sealed class MoneyActions(
    IJalnovoDb db,
    ICurrentSession session,
    AdminApprovals approvals,
    IPermissionService permissions,
    IApprovalTokenSource approval,
    ILedgerPostingService ledger,
    IAuditLog audit,
    IPosEvents events,
    TimeProvider clock)
{
    /// <summary>The source string for every journal entry Money posts.</summary>
    public const string LedgerSource = "Money";

    /// <summary>The live-update event a cash book change announces.</summary>
    public const string Event = "money.changed";

    /// <summary>Where the money is - the ledger account each one stands on.</summary>
    public static string AccountCode(MoneyAccount account) => account switch
    {
        MoneyAccount.Safe => "SAFE",
        MoneyAccount.Bank => "BANK",
        _ => "MPESA"
    };

    /// <summary>The cash book's name for a place - what the owner reads and sees stamped on a record.</summary>
    public static string AccountName(MoneyAccount account) => account switch
    {
        MoneyAccount.Safe => "Safe",
        MoneyAccount.Bank => "Bank",
        _ => "M-Pesa"
    };

    /// <summary>The authorisation key one document kind is judged by.</summary>
    public static string KeyFor(MoneyDocumentKind kind) => kind switch
    {
        MoneyDocumentKind.Expense => "cash.expense",
        MoneyDocumentKind.OpeningBalances => "settings.manage",
        _ => "cash.book"
    };

    /// <summary>A bought thing: stock, fuel, a repair.</summary>
    public async Task<MoneyDocumentDto> AddExpense(ExpenseRequest r, CancellationToken ct)
    {
        // Only an active category is accepted, so a category that has been retired can't take new
        // expenses.
        if (!await db.ExpenseCategories.AnyAsync(c => c.Id == r.CategoryId && c.Active, ct))
            throw new DomainException("Choose what the expense was for.");

        // The receipt must be an uploaded file that is marked private.
        if (r.AttachmentFileId is { } file && !await db.StoredFiles.AnyAsync(f => f.Id == file && f.IsPrivate, ct))
            throw new DomainException("The receipt photo wasn't found. Upload it again.");

        return await Record(new MoneyDocument
        {
            Kind = MoneyDocumentKind.Expense,
            Amount = Amount(r.Amount),
            From = r.PaidFrom,
            CategoryId = r.CategoryId,
            Payee = Text(r.Payee),
            Reference = Text(r.Reference),
            Note = Note(r.Note),
            AttachmentFileId = r.AttachmentFileId
        }, r.Date, ct);
    }

    /// <summary>Money paid out to a supplier - never more than the supplier is owed.</summary>
    public async Task<MoneyDocumentDto> PaySupplier(SupplierPaymentRequest r, CancellationToken ct)
    {
        var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == r.SupplierId, ct)
            ?? throw new DomainException("Choose the supplier.");

        var amount = Amount(r.Amount);
        // A supplier with nothing owed reads as 0, so any payment to it is refused.
        var owed = (await SupplierBalances.Owed(db, ct)).GetValueOrDefault(supplier.Id);
        if (amount > owed)
            throw new DomainException(
                $"{supplier.Name} is owed {Format(owed)}. Pay {Format(owed)} or less.", code: "overpaid");

        return await Record(new MoneyDocument
        {
            Kind = MoneyDocumentKind.SupplierPayment,
            Amount = amount,
            From = r.PaidFrom,
            SupplierId = supplier.Id,
            Reference = Text(r.Reference),
            DeliveryIds = r.DeliveryIds ?? []
        }, r.Date, ct);
    }

    /// <summary>A deposit, a withdrawal or a M-Pesa send - all the same shape of movement.</summary>
    public async Task<MoneyDocumentDto> MoveMoney(MoveMoneyRequest r, CancellationToken ct)
    {
        if (r.From == r.To) throw new DomainException("Choose two different places.");

        var fee = r.Fee ?? 0m;
        // The fee must be 0 or more and have at most 2 decimal places; a missing fee counts as 0.
        if (fee < 0 || decimal.Round(fee, 2) != fee) throw new DomainException("The fee can't be below 0.");

        return await Record(new MoneyDocument
        {
            Kind = MoneyDocumentKind.MoveMoney,
            Amount = Amount(r.Amount),
            Fee = fee,
            From = r.From,
            To = r.To,
            Reference = Text(r.Reference)
        }, r.Date, ct);
    }

    /// <summary>The owner puts money in or takes some out.</summary>
    public Task<MoneyDocumentDto> OwnerMoney(OwnerMoneyRequest r, CancellationToken ct) =>
        Record(new MoneyDocument
        {
            Kind = r.TookOut ? MoneyDocumentKind.OwnerDrawing : MoneyDocumentKind.OwnerCapital,
            Amount = Amount(r.Amount),
            From = r.TookOut ? r.Account : null,
            To = r.TookOut ? null : r.Account,
            Note = Note(r.Note)
        }, r.Date, ct);

    /// <summary>Cash found, or given, without a sale: a tip, a refund from a supplier.</summary>
    public Task<MoneyDocumentDto> OtherIncome(OtherIncomeRequest r, CancellationToken ct)
    {
        // Other income needs a note, because the title and the journal memos are built from it.
        var note = Note(r.Note) ?? throw new DomainException("Say what the money was for.", code: "note_required");
        return Record(new MoneyDocument
        {
            Kind = MoneyDocumentKind.OtherIncome,
            Amount = Amount(r.Amount),
            To = r.To,
            Note = note,
            Payee = Text(r.Payee)
        }, r.Date, ct);
    }

    /// <summary>
    /// What the shop had the day it opened the cash book - in the cash drawer, in the bank, on
    /// M-Pesa, and what it already owed its suppliers.
    /// </summary>
    /// <remarks>
    /// Only once: while a posted opening stands, a second one is refused. Reverse the first one
    /// to enter it again.
    /// </remarks>
    public async Task<MoneyDocumentDto> OpeningBalances(OpeningBalancesRequest r, CancellationToken ct)
    {
        // Before the lock question, not after it: someone denied the setting must not learn
        // whether the book is already set up.
        var grant = await permissions.Require(session.RequireUser(), "settings.manage", approval.ApprovalToken, ct);

        // The lock check comes after the permission check. Any posted opening that hasn't been
        // reversed blocks a second one, and that includes one whose reversal is still pending.
        if (await OpeningLocked(ct))
            throw new ConflictException(
                "Opening balances are already entered. Reverse them first to enter them again.", code: "opening_locked");

        var lines = new List<OpeningLine>();
        foreach (var (account, amount) in new (MoneyAccount Account, decimal? Amount)[]
        {
            (MoneyAccount.Safe, r.Safe),
            (MoneyAccount.Bank, r.Bank),
            (MoneyAccount.Mpesa, r.Mpesa)
        })
        {
            // Places left blank or entered as 0 are skipped, so they get no line. A place may start
            // below 0 (an overdrawn bank); AddSigned posts it the other way round.
            if (amount is not { } a || a == 0) continue;
            lines.Add(new OpeningLine(account, null, a < 0 ? -Amount(-a) : Amount(a)));
        }

        foreach (var owed in r.Suppliers ?? [])
        {
            // Suppliers entered with 0 are skipped before the existence check, so a supplier that
            // has been removed but shows 0 causes no error.
            if (owed.Amount == 0) continue;
            if (!await db.Suppliers.AnyAsync(s => s.Id == owed.SupplierId, ct))
                throw new DomainException("That supplier no longer exists.");
            lines.Add(new OpeningLine(null, owed.SupplierId, Amount(owed.Amount)));
        }

        // Example: Safe 2000 and one supplier owed 500 give two lines and a document amount of
        // 2500.
        if (lines.Count == 0) throw new DomainException("Enter at least one balance.");

        var document = new MoneyDocument
        {
            Kind = MoneyDocumentKind.OpeningBalances,
            Amount = lines.Sum(l => l.Amount),
            OpeningLines = lines
        };

        // Opening balances always post at once. The approver is whoever the permission grant
        // names, not the save-time policy used by Record.
        return await Save(document, r.Date, postNow: true, approvedBy: grant.ApprovedByUserId, ct);
    }

    /// <summary>
    /// Whether the book already has an opening - posted and not reversed. While it does the
    /// owner reverses it rather than entering a second one.
    /// </summary>
    public Task<bool> OpeningLocked(CancellationToken ct) => db.MoneyDocuments.AnyAsync(d =>
        d.Kind == MoneyDocumentKind.OpeningBalances && d.Status == MoneyDocumentStatus.Posted &&
        (d.ReversalStatus == null || d.ReversalStatus != MoneyDocumentStatus.Posted), ct);

    /// <summary>
    /// A manager approves a pending document - or a reversal one had asked for.
    /// </summary>
    public async Task<MoneyDocumentDto> Approve(Guid id, CancellationToken ct)
    {
        var user = session.RequireUser();
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var document = await Load(id, ct);

        // A document's own approval is checked first. Only a posted document can carry a reversal
        // request, so the two branches never both apply.
        if (document.Status == MoneyDocumentStatus.Pending)
        {
            await approvals.RequireApprover(user, KeyFor(document.Kind), document.CreatedByUserId, ct);
            await Post(document, user.UserId, ct);
        }
        else if (document.ReversalStatus == MoneyDocumentStatus.Pending)
        {
            // Reverse always sets the requester together with the pending status, so the value is
            // present here.
            await approvals.RequireApprover(user, "cash.book", document.ReversalRequestedByUserId!.Value, ct);
            await PostReversal(document, user.UserId, ct);
        }
        else
        {
            throw new ConflictException("Nothing on this is waiting for approval.", code: "not_pending");
        }

        audit.Write(new AuditRecord("money.approved", nameof(MoneyDocument), id.ToString(),
            NewValue: new { Kind = document.Kind.ToString() }, UserId: user.UserId));

        // Changes are saved inside the transaction and committed before the event is published, so
        // listeners read the state after the commit.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await events.Publish(Event, new { }, ct);
        // The view is reloaded, so the reply carries no below-zero warning.
        return (await View([id], ct)).Single();
    }

    public async Task<MoneyDocumentDto> Reject(Guid id, RejectMoneyRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        // There is no transaction here because only the document row changes and nothing is
        // posted.
        var document = await Load(id, ct);

        if (document.Status == MoneyDocumentStatus.Pending)
        {
            await approvals.RequireApprover(user, KeyFor(document.Kind), document.CreatedByUserId, ct);
            document.Status = MoneyDocumentStatus.Rejected;
        }
        else if (document.ReversalStatus == MoneyDocumentStatus.Pending)
        {
            await approvals.RequireApprover(user, "cash.book", document.ReversalRequestedByUserId!.Value, ct);
            document.ReversalStatus = MoneyDocumentStatus.Rejected;
        }
        else
        {
            throw new ConflictException("Nothing on this is waiting for approval.", code: "not_pending");
        }

        // A note given on rejection replaces any earlier note, and a blank note clears it.
        document.RejectNote = Note(r.Note);
        audit.Write(new AuditRecord("money.rejected", nameof(MoneyDocument), id.ToString(),
            NewValue: new { document.RejectNote }, UserId: user.UserId));

        await db.SaveChangesAsync(ct);
        await events.Publish(Event, new { }, ct);
        return (await View([id], ct)).Single();
    }

    /// <summary>
    /// Asks for a recorded document to be set aside - straight away from a manager who may
    /// post, otherwise as a request to one who may. The entry is never removed.
    /// </summary>
    public async Task<MoneyDocumentDto> Reverse(Guid id, ReverseMoneyRequest r, CancellationToken ct)
    {
        var user = session.RequireUser();
        // Whether the user may post is decided before the transaction opens, by the cash.book
        // policy, whatever the document's kind.
        var postNow = await approvals.PostsNow(user, "cash.book", ct);
        var reason = Note(r.Reason) ?? throw new DomainException("Say why it is reversed.", code: "reason_required");

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var document = await Load(id, ct);

        if (document.Status != MoneyDocumentStatus.Posted)
            throw new ConflictException("Only a recorded entry can be reversed.", code: "not_pending");

        // A rejected reversal doesn't block this, so the document can be asked to be reversed
        // again.
        if (document.ReversalStatus is MoneyDocumentStatus.Pending or MoneyDocumentStatus.Posted)
            throw new ConflictException("This was reversed already.", code: "already_reversed");

        document.ReversalReason = reason;
        document.ReversalRequestedByUserId = user.UserId;
        document.ReversalStatus = MoneyDocumentStatus.Pending;
        document.RejectNote = null; // clears the note of an earlier declined request

        // When the reversal is posted at once it goes straight from Pending to Posted, inside the
        // same transaction as the request.
        if (postNow) await PostReversal(document, user.UserId, ct);

        audit.Write(new AuditRecord("money.reversed", nameof(MoneyDocument), id.ToString(),
            NewValue: new { Reason = reason, Requested = !postNow }));

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        await events.Publish(Event, new { }, ct);
        return (await View([id], ct)).Single();
    }

    /// <summary>The documents with these ids, in the order asked, with the names they refer to.</summary>
    public async Task<IReadOnlyList<MoneyDocumentDto>> View(IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // Ids with no matching document are dropped; the ones found keep the order they were asked
        // in.
        var documents = await db.MoneyDocuments.AsNoTracking().Where(d => ids.Contains(d.Id)).ToListAsync(ct);
        // All users, categories and suppliers are loaded so that names resolve in memory. A
        // creator that can't be found shows as "?".
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        var categories = await db.ExpenseCategories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var suppliers = await db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        return ids.Select(id => documents.FirstOrDefault(d => d.Id == id))
            .OfType<MoneyDocument>()
            .Select(d => new MoneyDocumentDto(
                d.Id, d.Kind.ToString(), Title(d, categories, suppliers), d.Status.ToString(), d.BusinessDate,
                d.Amount, d.Fee,
                d.From?.ToString(), d.To?.ToString(),
                d.CategoryId is { } category ? categories.GetValueOrDefault(category) : null,
                d.SupplierId, d.SupplierId is { } supplierId ? suppliers.GetValueOrDefault(supplierId) : null,
                d.Payee, d.Reference, d.Note,
                d.AttachmentFileId is not null,
                users.GetValueOrDefault(d.CreatedByUserId, "?"), d.CreatedAt,
                d.ApprovedByUserId is { } approver ? users.GetValueOrDefault(approver) : null,
                d.RejectNote,
                d.ReversalStatus?.ToString(), d.ReversalReason, d.JournalEntryId, d.ReversalEntryId,
                Warning: null,
                OpeningLines: d.OpeningLines)).ToList();
    }

    /// <summary>
    /// What was bought, paid for, or moved - the one-line summary every surface shows.
    /// </summary>
    public static string Title(MoneyDocument d, IReadOnlyDictionary<Guid, string> categories,
        IReadOnlyDictionary<Guid, string> suppliers) => d.Kind switch
    {
        MoneyDocumentKind.Expense => (d.Note ?? (d.CategoryId is { } category ? categories.GetValueOrDefault(category) : null) ?? d.Payee ?? "Expense") + " (expense)",
        MoneyDocumentKind.SupplierPayment => "Paid " + (suppliers.GetValueOrDefault(d.SupplierId ?? Guid.Empty) ?? "supplier"),
        MoneyDocumentKind.MoveMoney => (d.From, d.To) switch
        {
            (MoneyAccount.Safe, MoneyAccount.Bank) => "Banked cash",
            (MoneyAccount.Mpesa, MoneyAccount.Bank) => "M-Pesa to bank",
            (MoneyAccount.Bank, MoneyAccount.Safe) => "Withdrew from the bank",
            (MoneyAccount.Mpesa, MoneyAccount.Safe) => "M-Pesa to the safe",
            _ => "Moved money · " + AccountName(d.From!.Value) + " to " + AccountName(d.To!.Value)
        },
        MoneyDocumentKind.OwnerDrawing => "Owner took money",
        MoneyDocumentKind.OwnerCapital => "Owner put money in",
        MoneyDocumentKind.OtherIncome => "Other income · " + d.Note,
        _ => "Opening balances"
    };

    /// <summary>
    /// Saves a document, posting it now when the user's policy for its kind allows that.
    /// </summary>
    private async Task<MoneyDocumentDto> Record(MoneyDocument document, DateOnly? date, CancellationToken ct)
    {
        var user = session.RequireUser();
        var postNow = await approvals.PostsNow(user, KeyFor(document.Kind), ct);
        return await Save(document, date, postNow, approvedBy: null, ct);
    }

    /// <summary>
    /// The one place a money document is stamped and - when it can post now - recorded and
    /// handed to the ledger.
    /// </summary>
    private async Task<MoneyDocumentDto> Save(MoneyDocument document, DateOnly? date, bool postNow, Guid? approvedBy, CancellationToken ct)
    {
        var user = session.RequireUser();

        // The business date is worked out before the transaction opens and is stamped on the
        // document; the ledger entry and the below-zero check both use it.
        document.BusinessDate = await BusinessDates.Chosen(db, clock, date, ct);
        // Every document starts as Pending, and Post moves it to Posted when it can post now.
        document.Status = MoneyDocumentStatus.Pending;
        document.CreatedByUserId = user.UserId;
        document.CreatedAt = clock.GetUtcNow();

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        db.MoneyDocuments.Add(document);
        // The audit entry records whether the document was left pending, and the approver,
        // which is null on the normal path.
        audit.Write(new AuditRecord("money.recorded", nameof(MoneyDocument), document.Id.ToString(),
            NewValue: new { Kind = document.Kind.ToString(), document.BusinessDate, document.Amount, document.Fee,
                From = document.From?.ToString(), To = document.To?.ToString(), document.CategoryId,
                document.SupplierId, document.Payee, document.Reference, document.Note, Pending = !postNow },
            ApprovedByUserId: approvedBy));

        if (postNow)
        {
            // Ahead of SaveChanges, so the document and its journal entry are saved together.
            await Post(document, approvedBy: null, ct);
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        await events.Publish(Event, new { }, ct);

        var view = (await View([document.Id], ct)).Single();
        // The warning is worked out after the commit and only goes on this reply. It is never
        // stored.
        return view with { Warning = await Warning(document, ct) };
    }

    /// <summary>
    /// What the book has to say when the document moves money out of an account that is now
    /// below zero.
    /// </summary>
    /// <remarks>
    /// Not a veto: the document is already saved; the warning only tells the owner.
    /// </remarks>
    private async Task<string?> Warning(MoneyDocument d, CancellationToken ct)
    {
        // Only kinds that take money out of a place have a From, so owner input, other income and
        // opening balances never warn.
        if (d.From is not { } from
            || d.Kind == MoneyDocumentKind.OpeningBalances) // a starting balance may be negative (an opening overdraft)
            return null;

        // The balance is read as of the document's business date, so the check uses that day's
        // figure, not today's.
        var balance = await LedgerBalances.Balance(db, AccountCode(from), d.BusinessDate, ct);
        return balance < 0 ? $"The {AccountName(from)} is now below 0 in the books ({Format(balance)}). Check for a missing entry." : null;
    }

    /// <summary>
    /// Hands a document to the ledger - the one place Money's cash book becomes journal
    /// lines. Reached from <see cref="Save" /> and <see cref="Approve" />.
    /// </summary>
    private async Task Post(MoneyDocument d, Guid? approvedBy, CancellationToken ct)
    {
        var lines = new List<JournalLineDraft>();
        switch (d.Kind)
        {
            case MoneyDocumentKind.Expense:
            {
                // What the expense was "for" - read once for the debit line and the fallback memo.
                var categoryName = await db.ExpenseCategories.Where(c => c.Id == d.CategoryId)
                        .Select(c => c.Name).FirstOrDefaultAsync(ct)
                    ?? "Other";

                // The category id rides on the debit line so that expenses can be split by
                // category in the ledger. A category that has since gone is shown as "Other".
                lines.Add(JournalLineDraft.Dr("EXPENSES", d.Amount, categoryName, d.CategoryId));
                // The credit memo names the payee when there is one and falls back to the category
                // name.
                lines.Add(JournalLineDraft.Cr(AccountCode(d.From!.Value), d.Amount, d.Payee ?? categoryName));
                break;
            }

            case MoneyDocumentKind.SupplierPayment:
                lines.Add(JournalLineDraft.Dr("SUPPLIER_PAYABLES", d.Amount, "Paid supplier"));
                lines.Add(JournalLineDraft.Cr(AccountCode(d.From!.Value), d.Amount, "Paid supplier"));
                break;

            case MoneyDocumentKind.MoveMoney:
                // The fee rides on the same entry as the transfer it was charged for.
                lines.Add(JournalLineDraft.Dr(AccountCode(d.To!.Value), d.Amount, "Moved in"));
                lines.Add(JournalLineDraft.Cr(AccountCode(d.From!.Value), d.Amount, "Moved out"));
                // Example: moving 1000 from M-Pesa to Bank with a fee of 30 posts Dr BANK 1000, Cr
                // MPESA 1000, Dr BANK_CHARGES 30 and Cr MPESA 30. M-Pesa falls by 1030 and Bank
                // rises by 1000.
                if (d.Fee > 0)
                {
                    lines.Add(JournalLineDraft.Dr("BANK_CHARGES", d.Fee, "Fee"));
                    lines.Add(JournalLineDraft.Cr(AccountCode(d.From!.Value), d.Fee, "Fee"));
                }
                break;

            case MoneyDocumentKind.OwnerDrawing:
                lines.Add(JournalLineDraft.Dr("OWNERS_DRAWINGS", d.Amount, "Owner took money"));
                lines.Add(JournalLineDraft.Cr(AccountCode(d.From!.Value), d.Amount, "Owner took money"));
                break;

            case MoneyDocumentKind.OwnerCapital:
                lines.Add(JournalLineDraft.Dr(AccountCode(d.To!.Value), d.Amount, "Owner put money in"));
                lines.Add(JournalLineDraft.Cr("OWNERS_CAPITAL", d.Amount, "Owner put money in"));
                break;

            case MoneyDocumentKind.OtherIncome:
                lines.Add(JournalLineDraft.Dr(AccountCode(d.To!.Value), d.Amount, d.Note ?? "Other income"));
                lines.Add(JournalLineDraft.Cr("OTHER_INCOME", d.Amount, d.Note ?? "Other income"));
                break;

            case MoneyDocumentKind.OpeningBalances:
                // Account lines come first and supplier lines follow; OPENING_BALANCES takes the
                // opposite side of each one.
                foreach (var l in d.OpeningLines.Where(l => l.Account is not null))
                    AddSigned(lines, AccountCode(l.Account!.Value), "OPENING_BALANCES", l.Amount, "Opening balance");
                // A supplier's opening balance is money owed, so OPENING_BALANCES is debited and
                // SUPPLIER_PAYABLES is credited.
                foreach (var l in d.OpeningLines.Where(l => l.SupplierId is not null))
                    AddSigned(lines, "OPENING_BALANCES", "SUPPLIER_PAYABLES", l.Amount, "Owed at the start");
                break;
        }

        var entry = await ledger.Post(new JournalEntryDraft(
            clock.GetUtcNow(),
            await TitleOf(d, ct),
            LedgerSource,
            d.Id.ToString(),
            lines,
            BusinessDate: d.BusinessDate), ct);

        // The journal entry id is set before the status becomes Posted; a later reversal finds the
        // original entry through it.
        d.JournalEntryId = entry.Id;
        d.Status = MoneyDocumentStatus.Posted;
        // This stays null when the document posts as it is saved, and holds the approver's id when
        // it posts through Approve.
        d.ApprovedByUserId = approvedBy;
        d.PostedAt = clock.GetUtcNow();
    }

    /// <summary>
    /// Adds one starting balance to a journal's lines - both signs, so a negative
    /// account is what it says (a bank overdraft at the start), its mirror taking the
    /// other side.
    /// </summary>
    private static void AddSigned(List<JournalLineDraft> lines, string debit, string credit, decimal amount, string memo)
    {
        // A negative amount flips the two sides and posts the absolute value. For example, Bank at
        // -5000 posts Dr OPENING_BALANCES 5000 and Cr BANK 5000, which leaves the bank overdrawn
        // by 5000. Zero takes the first branch, although zero lines are dropped before this point.
        if (amount >= 0)
        {
            lines.Add(JournalLineDraft.Dr(debit, amount, memo));
            lines.Add(JournalLineDraft.Cr(credit, amount, memo));
        }
        else
        {
            lines.Add(JournalLineDraft.Dr(credit, -amount, memo));
            lines.Add(JournalLineDraft.Cr(debit, -amount, memo));
        }
    }

    /// <summary>
    /// Posts the negation entry and marks the original reversed. A wrong number is reversed,
    /// never edited; one reversal per document.
    /// </summary>
    private async Task PostReversal(MoneyDocument d, Guid userId, CancellationToken ct)
    {
        // FirstAsync throws when the document has no journal entry, so this must be reached only
        // for a document that has been posted.
        var original = await db.JournalEntries.AsNoTracking().Include(e => e.Lines).ThenInclude(l => l.Account)
            .FirstAsync(e => e.Id == d.JournalEntryId, ct);

        // This is a second guard at the ledger level: if the journal entry already carries a
        // reversal, it is refused even when the document's own status didn't say so.
        if (original.ReversedByEntryId is not null)
            throw new ConflictException("This was reversed already.", code: "already_reversed");

        // The reversal swaps each line's debit and credit columns, which gives the exact negation
        // of the original entry. Account codes, memos and expense categories are kept, so every
        // account nets to zero across the two entries.
        var lines = original.Lines.Select(l => new JournalLineDraft(
            l.Account.Code, l.Credit, l.Debit, l.Memo, l.ExpenseCategoryId)).ToList();

        var entry = await ledger.Post(new JournalEntryDraft(
            clock.GetUtcNow(),
            "Reversed: " + original.Memo,
            LedgerSource,
            d.Id + ":reversal",
            lines,
            BusinessDate: await BusinessDates.Today(db, clock, ct),
            ReversesEntryId: original.Id), ct);

        d.ReversalEntryId = entry.Id;
        d.ReversalStatus = MoneyDocumentStatus.Posted;
        // The approver is left null when the user who asked for the reversal also posted it, so
        // only a second person's approval is recorded.
        d.ReversalApprovedByUserId = userId == d.ReversalRequestedByUserId ? null : userId;
        d.ReversedAt = clock.GetUtcNow();
    }

    /// <summary>The memo a document's journal entry carries - the same words the title shows.</summary>
    private async Task<string> TitleOf(MoneyDocument d, CancellationToken ct) => Title(d,
        await db.ExpenseCategories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct),
        await db.Suppliers.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct));

    private async Task<MoneyDocument> Load(Guid id, CancellationToken ct) =>
        await db.MoneyDocuments.FirstOrDefaultAsync(d => d.Id == id, ct)
        ?? throw new NotFoundException("Not found.");

    /// <summary>
    /// Positive, with at most 2 decimal places.
    /// </summary>
    private static decimal Amount(decimal amount)
    {
        if (amount <= 0) throw new DomainException("Enter an amount above 0.", code: "amount_invalid");
        // Example: 10.005 is refused and 10.5 passes.
        if (decimal.Round(amount, 2) != amount) throw new DomainException("Use at most 2 decimal places.", code: "amount_invalid");
        return amount;
    }

    private static string? Text(string? text)
    {
        var trimmed = text?.Trim();
        // Text is trimmed before the length check. Text that is only whitespace becomes null, as
        // does an empty string.
        if (trimmed is not null && trimmed.Length > MoneyDocument.MaxTextLength) throw new DomainException($"Keep it under {MoneyDocument.MaxTextLength} characters.");
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static string? Note(string? text)
    {
        var trimmed = text?.Trim();
        // Notes follow the same trimming and the same null-for-blank rule, with a limit of 300
        // characters.
        if (trimmed is not null && trimmed.Length > MoneyDocument.MaxNoteLength) throw new DomainException($"Keep the note under {MoneyDocument.MaxNoteLength} characters.");
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>Money display, shared by the warning and the replies that name an amount.</summary>
    public static string Format(decimal amount) => amount.ToString("#,##0.##", CultureInfo.InvariantCulture);
}
