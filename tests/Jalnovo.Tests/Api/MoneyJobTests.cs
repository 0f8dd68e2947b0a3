/*
 * Drives the money side of the admin API end to end over HTTP against a test Server. Each test
 * builds a bar with Open: the owner, a signed-in supervisor, the seeded expense categories, a
 * supplier and a credit delivery. Some tests then add a morning's trade with Sell. Each then posts
 * money documents and checks the journal lines, cash-book rows, tiles, queues and refusal codes
 * that come back. Post, Refused, Rows, Lines and the Invariant formatters turn JSON replies into
 * short strings, so a whole ledger can be compared in one assertion, and Lines also checks that
 * each entry it reads balances.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Jalnovo.Tests.Api;

/// <summary>Issue 13: the cash book, money documents, opening balances, attachments, expense categories, accounts and
/// the awaiting queue, called over HTTP as the admin site (and a till) call them.</summary>
public sealed class MoneyJobTests
{
    /// <summary>
    /// Trades a morning (600 cash and 900 Mpesa on a 1,000 float) and records a 450 expense from
    /// the safe. It then reads the day's cash book in its default and full views, one entry's
    /// detail, the CSV and PDF exports and a printed summary, and also checks the 404, 400 and 403
    /// replies.
    /// </summary>
    [Fact]
    public async Task The_cash_book_shows_a_days_trade_as_tiles_and_rows_with_entry_detail_csv_pdf_and_a_printed_summary()
    {
        await using var server = new Server();
        var bar = await Open(server);
        var (cashier, printer) = await Sell(bar);
        // Paid from the safe, so the detail lines below show EXPENSES debited 450 and SAFE
        // credited 450.
        var expense = await Post(bar.Owner, "/api/admin/money/expenses", new { categoryId = bar.Category, amount = 450, paidFrom = "Safe", payee = "Otieno Hardware" });

        // With no date given the server picks the business day; that date is reused in every later
        // call so all views cover the same day.
        var book = await Server.Json(bar.Owner.GetAsync("/api/admin/cashbook"));
        // The full view adds rows that the default view hides; the second assertion isolates them
        // with Except.
        var all = await Server.Json(bar.Owner.GetAsync($"/api/admin/cashbook?date={book.GetProperty("date")}&all=true"));
        var date = book.GetProperty("date").GetString();
        var detail = await Server.Json(bar.Owner.GetAsync($"/api/admin/cashbook/entries/{expense.GetProperty("journalEntryId")}"));
        var csv = await (await Server.Ok(bar.Owner.GetAsync($"/api/admin/cashbook/export.csv?date={date}"))).Content.ReadAsByteArrayAsync();
        var pdf = await (await Server.Ok(bar.Owner.GetAsync($"/api/admin/cashbook/summary.pdf?date={date}"))).Content.ReadAsByteArrayAsync();
        await Server.Ok(bar.Owner.PostAsJsonAsync($"/api/admin/cashbook/summary/print?date={date}", new { printerId = printer }));

        // Rows flatten to text|account|in|out, with an empty column for a null amount: the float
        // is 1,000 out of the safe into the drawer, sales are money in and the expense is money
        // out.
        Assert.Equal(new[] { "Float · Wanjiku shift|Safe → drawer||1000", "Cash sales · Wanjiku shift|Cash|600|", "M-Pesa sales · Wanjiku shift|M-Pesa|900|",
            "Supplies (expense)|Expenses · Safe||450" }, Rows(book));
        // Cost of sales is 5 bottles at 100 each (a crate of 24 costs 2,400), and the delivery is
        // 2 crates × 2,400 = 4,800; neither row appears in the default view.
        Assert.Equal(new[] { "Cost of sales|Cost of sales||500", "Delivery · Kisumu Distributors INV-0077|Stock||4800" },
            Rows(all).Except(Rows(book)).Order());
        // Cash on hand is the safe (-1,000 float, -450 expense) and the drawer (1,000 float, 600 sales); stock came on credit.
        Assert.Equal("150 1600 900 900 0 4800", string.Join(' ', book.GetProperty("tiles").EnumerateObject().Select(t => Invariant(t.Value.GetDecimal()))));
        // Sales including VAT are 600 + 900 = 1,500.
        Assert.Equal("1500 500 450", Invariant(book.GetProperty("summary"), "salesInclVat", "costOfSales", "expenses"));
        Assert.Equal(new[] { "EXPENSES 450/0", "SAFE 0/450" }, Lines(detail));
        Assert.Equal(expense.GetProperty("id").GetGuid(), detail.GetProperty("document").GetProperty("id").GetGuid());
        // The CSV opens with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], csv[..3]);
        // Counts only the non-empty lines split on CRLF, so a trailing line break doesn't change
        // the count.
        Assert.Equal(5, Encoding.UTF8.GetString(csv).Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length);
        // Amounts in the CSV keep two decimals, so 900 is written as 900.00.
        Assert.Contains(",M-Pesa sales · Wanjiku shift,M-Pesa,900.00,,,", Encoding.UTF8.GetString(csv));
        // The header marks a PDF, and the label appears as a PDF literal string in parentheses,
        // which is why Latin-1 decoding is used.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf));
        Assert.Contains("(Net for the day)", Encoding.Latin1.GetString(pdf));
        // The summary goes to the File-mode printer, so Printed polls its output folder for a
        // Report job.
        Assert.Contains("DAILY SUMMARY", await Printed(server, "Report"));
        // A random entry id is unknown and gives 404, while a random printer id on the print call
        // gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await bar.Owner.GetAsync($"/api/admin/cashbook/entries/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await bar.Owner.PostAsJsonAsync($"/api/admin/cashbook/summary/print?date={date}", new { printerId = Guid.NewGuid() })).StatusCode);
        // The cashier's till session lacks the cash-book permission.
        Assert.Equal((HttpStatusCode.Forbidden, "permission_denied"), await Refused(cashier.GetAsync("/api/admin/cashbook")));
    }

    /// <summary>
    /// The owner's documents need no approval: each is checked to be Posted at once, with the
    /// expected sorted debit/credit lines. The test then checks that a supplier payment is capped
    /// at what is still owed.
    /// </summary>
    [Fact]
    public async Task Each_money_document_the_owner_records_posts_at_once_as_one_balanced_entry_and_a_supplier_is_paid_no_more_than_owed()
    {
        await using var server = new Server();
        var bar = await Open(server);
        (string Route, object Body, string[] Lines)[] documents =
        [
            ("expenses", new { categoryId = bar.Category, amount = 450, paidFrom = "Safe" }, ["EXPENSES 450/0", "SAFE 0/450"]),
            ("supplier-payments", new { supplierId = bar.Supplier, amount = 3000, paidFrom = "Bank", reference = "chq 114" }, ["BANK 0/3000", "SUPPLIER_PAYABLES 3000/0"]),
            ("moves", new { amount = 1000, from = "Mpesa", to = "Bank", fee = 30 }, ["BANK 1000/0", "BANK_CHARGES 30/0", "MPESA 0/1000", "MPESA 0/30"]),
            ("owner", new { amount = 10000, account = "Bank", tookOut = false }, ["BANK 10000/0", "OWNERS_CAPITAL 0/10000"]),
            ("owner", new { amount = 2000, account = "Safe", tookOut = true, note = "School fees" }, ["OWNERS_DRAWINGS 2000/0", "SAFE 0/2000"]),
            ("other-income", new { amount = 150, to = "Safe", note = "Empties returned" }, ["OTHER_INCOME 0/150", "SAFE 150/0"]),
        ];

        // The move with a fee debits BANK 1,000 and BANK_CHARGES 30 and credits MPESA twice, once
        // for the 1,000 and once for the 30, so both sides total 1,030.
        foreach (var (route, body, lines) in documents)
        {
            var document = await Post(bar.Owner, "/api/admin/money/" + route, body);
            // Posted straight away, not Pending, because the owner recorded it.
            Assert.Equal("Posted", document.GetProperty("status").GetString());
            // Reading the entry through the cash book also runs the balance check in Lines.
            Assert.Equal(lines, Lines(await Server.Json(bar.Owner.GetAsync($"/api/admin/cashbook/entries/{document.GetProperty("journalEntryId")}"))));
        }

        // 4,800 delivered on credit, 3,000 paid.
        var refused = await bar.Owner.PostAsJsonAsync("/api/admin/money/supplier-payments", new { supplierId = bar.Supplier, amount = 1800.01m, paidFrom = "Safe" });
        // One cent over the 1,800 still owed (4,800 − 3,000) is refused, with a message naming the
        // supplier and the limit.
        Assert.Equal("Kisumu Distributors is owed 1,800. Pay 1,800 or less.", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        // Paying exactly the remaining balance is accepted.
        await Post(bar.Owner, "/api/admin/money/supplier-payments", new { supplierId = bar.Supplier, amount = 1800, paidFrom = "Safe" });
    }

    /// <summary>
    /// Each bad document must be refused with 400 and its listed code; a null entry means the
    /// problem body's code is null.
    /// </summary>
    [Fact]
    public async Task A_money_document_is_refused_with_its_code_for_a_bad_amount_date_place_note_or_category()
    {
        await using var server = new Server();
        var bar = await Open(server);
        // Today is taken from the cash book, so the date limits are measured from the server's
        // business day.
        var today = DateOnly.Parse((await Server.Json(bar.Owner.GetAsync("/api/admin/cashbook"))).GetProperty("date").GetString()!);
        (string Route, object Body, string? Code)[] refusals =
        [
            ("expenses", new { categoryId = bar.Category, amount = 0, paidFrom = "Safe" }, "amount_invalid"),
            ("expenses", new { categoryId = bar.Category, amount = 10.005m, paidFrom = "Safe" }, "amount_invalid"),
            ("expenses", new { categoryId = Guid.NewGuid(), amount = 10, paidFrom = "Safe" }, null),
            ("expenses", new { categoryId = bar.Category, amount = 10, paidFrom = "Safe", attachmentFileId = Guid.NewGuid() }, null),
            ("moves", new { amount = 10, from = "Safe", to = "Bank", date = today.AddDays(1) }, "date_future"),
            ("moves", new { amount = 10, from = "Safe", to = "Bank", date = today.AddDays(-32) }, "date_too_old"),
            ("moves", new { amount = 10, from = "Bank", to = "Bank" }, null),
            ("moves", new { amount = 10, from = "Mpesa", to = "Bank", fee = -1 }, null),
            ("other-income", new { amount = 10, to = "Safe", note = "  " }, "note_required"),
            ("supplier-payments", new { supplierId = Guid.NewGuid(), amount = 10, paidFrom = "Safe" }, null),
        ];

        // Covers zero amounts and amounts with a third decimal, a date one day ahead, a date 32
        // days back, unknown category, attachment and supplier ids, a move to the same place, a
        // negative fee and a blank note.
        foreach (var (route, body, code) in refusals)
            Assert.Equal((HttpStatusCode.BadRequest, code), await Refused(bar.Owner.PostAsJsonAsync("/api/admin/money/" + route, body)));
        // 31 days back is still accepted, which pins the boundary just inside date_too_old.
        await Post(bar.Owner, "/api/admin/money/moves", new { amount = 10, from = "Safe", to = "Bank", date = today.AddDays(-31) });
    }

    /// <summary>
    /// The supervisor's documents wait as Pending until the owner acts. The test checks approve,
    /// reject and reverse: a reversal needs a reason, a declined reversal can be asked for again,
    /// and nobody approves their own document even after being given the permission.
    /// </summary>
    [Fact]
    public async Task A_document_waits_for_someone_else_to_approve_it_and_a_reversal_asks_a_reason_and_posts_the_entry_swapped()
    {
        await using var server = new Server();
        var bar = await Open(server);
        // Posted by the supervisor, so it waits as Pending with no journal entry yet.
        var banked = await Post(bar.Supervisor, "/api/admin/money/moves", new { amount = 200, from = "Safe", to = "Bank", reference = "slip 31" });
        var income = await Post(bar.Supervisor, "/api/admin/money/other-income", new { amount = 150, to = "Safe", note = "Empties returned" });
        var id = banked.GetProperty("id");

        Assert.Equal(("Pending", JsonValueKind.Null), (banked.GetProperty("status").GetString(), banked.GetProperty("journalEntryId").ValueKind));
        // At this point the supervisor's refusal is about the missing permission.
        Assert.Equal((HttpStatusCode.Forbidden, "permission_denied"), await Refused(bar.Supervisor.PostAsync($"/api/admin/money/{id}/approve", null)));
        var approved = await Post(bar.Owner, $"/api/admin/money/{id}/approve", new { });
        // approvedBy carries the owner's display name.
        Assert.Equal(("Posted", "Akinyi Odhiambo"), (approved.GetProperty("status").GetString(), approved.GetProperty("approvedBy").GetString()));
        // A document that is already Posted can't be approved again: 409 not_pending.
        Assert.Equal((HttpStatusCode.Conflict, "not_pending"), await Refused(bar.Owner.PostAsync($"/api/admin/money/{id}/approve", null)));

        // The supervisor may only ask for a reversal: the owner declines the first request and approves the second.
        Assert.Equal("Pending", (await Post(bar.Supervisor, $"/api/admin/money/{id}/reverse", new { reason = "Counted twice" })).GetProperty("reversalStatus").GetString());
        // Rejecting while a reversal is pending declines the reversal rather than the document,
        // and keeps the note.
        var declined = await Post(bar.Owner, $"/api/admin/money/{id}/reject", new { note = "The slip is real" });
        Assert.Equal(("Rejected", "The slip is real"), (declined.GetProperty("reversalStatus").GetString(), declined.GetProperty("rejectNote").GetString()));
        // A whitespace-only reason is refused with reason_required.
        Assert.Equal((HttpStatusCode.BadRequest, "reason_required"), await Refused(bar.Supervisor.PostAsJsonAsync($"/api/admin/money/{id}/reverse", new { reason = " " })));
        await Post(bar.Supervisor, $"/api/admin/money/{id}/reverse", new { reason = "Counted twice, the slip is a copy" });
        // The same approve route now acts on the pending reversal, and approving it clears the
        // earlier reject note.
        var reversed = await Post(bar.Owner, $"/api/admin/money/{id}/approve", new { });
        Assert.Equal(("Posted", JsonValueKind.Null), (reversed.GetProperty("reversalStatus").GetString(), reversed.GetProperty("rejectNote").ValueKind));
        // The reversal entry swaps the original's sides: the 200 banked from the safe comes back
        // as SAFE debit and BANK credit.
        Assert.Equal(new[] { "BANK 0/200", "SAFE 200/0" }, Lines(await Server.Json(bar.Owner.GetAsync($"/api/admin/cashbook/entries/{reversed.GetProperty("reversalEntryId")}"))));
        // A second reversal of the same document is 409 already_reversed.
        Assert.Equal((HttpStatusCode.Conflict, "already_reversed"), await Refused(bar.Owner.PostAsJsonAsync($"/api/admin/money/{id}/reverse", new { reason = "Again" })));

        // Given full rights later, the supervisor still may not approve his own document; the owner turns it down.
        var grid = await Server.Json(bar.Owner.GetAsync("/api/admin/permissions"));
        // The PUT sends back the grid version just read, together with one change that allows
        // cash.book for the supervisor's role.
        await Server.Ok(bar.Owner.PutAsJsonAsync("/api/admin/permissions", new
        {
            version = grid.GetProperty("version").GetString(),
            changes = new[] { new { roleId = bar.SupervisorRole, permissionKey = "cash.book", value = "Allowed" } },
        }));
        // Even with cash.book allowed, the supervisor can't approve the income he posted himself:
        // 403 own_document.
        Assert.Equal((HttpStatusCode.Forbidden, "own_document"), await Refused(bar.Supervisor.PostAsync($"/api/admin/money/{income.GetProperty("id")}/approve", null)));
        var rejected = await Post(bar.Owner, $"/api/admin/money/{income.GetProperty("id")}/reject", new { note = "No empties went back" });
        // A rejected pending document is never posted, so it has no journal entry.
        Assert.Equal(("Rejected", JsonValueKind.Null), (rejected.GetProperty("status").GetString(), rejected.GetProperty("journalEntryId").ValueKind));
    }

    /// <summary>
    /// Opening balances post as one entry against OPENING_BALANCES and lock further opening posts;
    /// only a reversal unlocks them.
    /// </summary>
    [Fact]
    public async Task Opening_balances_post_once_with_an_overdrawn_bank_and_a_supplier_owed_and_are_refused_until_reversed()
    {
        await using var server = new Server();
        var bar = await Open(server);
        // A negative bank figure means overdrawn, and each supplier amount adds to what that
        // supplier is owed.
        var opening = new { safe = 5000, bank = -2000, mpesa = 0, suppliers = new[] { new { supplierId = bar.Supplier, amount = 700 } } };

        Assert.False((await Server.Json(bar.Owner.GetAsync("/api/admin/money/opening-balances"))).GetProperty("locked").GetBoolean());
        // The supervisor may not post opening balances.
        Assert.Equal((HttpStatusCode.Forbidden, "permission_denied"), await Refused(bar.Supervisor.PostAsJsonAsync("/api/admin/money/opening-balances", opening)));
        // A body whose only figure is a zero safe is refused with 400 and a null code.
        Assert.Equal((HttpStatusCode.BadRequest, null), await Refused(bar.Owner.PostAsJsonAsync("/api/admin/money/opening-balances", new { safe = 0 })));
        var posted = await Post(bar.Owner, "/api/admin/money/opening-balances", opening);

        // Each figure is balanced against OPENING_BALANCES: safe 5,000 debit, the overdrawn bank
        // 2,000 credit and the supplier 700 credit. The ordinal sort in Lines puts 0/5000 before
        // 2000/0.
        Assert.Equal(new[] { "BANK 0/2000", "OPENING_BALANCES 0/5000", "OPENING_BALANCES 2000/0", "OPENING_BALANCES 700/0", "SAFE 5000/0", "SUPPLIER_PAYABLES 0/700" },
            Lines(await Server.Json(bar.Owner.GetAsync($"/api/admin/cashbook/entries/{posted.GetProperty("journalEntryId")}"))));
        // What the supplier is owed is the 4,800 delivery plus the 700 opening balance.
        Assert.Equal(5500m, (await Server.Json(bar.Owner.GetAsync("/api/admin/suppliers")))[0].GetProperty("owed").GetDecimal());
        Assert.True((await Server.Json(bar.Owner.GetAsync("/api/admin/money/opening-balances"))).GetProperty("locked").GetBoolean());
        // A second post while locked is 409 opening_locked.
        Assert.Equal((HttpStatusCode.Conflict, "opening_locked"), await Refused(bar.Owner.PostAsJsonAsync("/api/admin/money/opening-balances", opening)));

        // The owner's reversal takes effect without a separate approve call, as the next read
        // shows the lock lifted.
        await Post(bar.Owner, $"/api/admin/money/{posted.GetProperty("id")}/reverse", new { reason = "Bank figure was wrong" });
        Assert.False((await Server.Json(bar.Owner.GetAsync("/api/admin/money/opening-balances"))).GetProperty("locked").GetBoolean());
        // After the reversal a fresh opening is accepted, this time with only the bank figure.
        await Post(bar.Owner, "/api/admin/money/opening-balances", new { bank = -1500 });
    }

    /// <summary>
    /// Attachments are typed by their leading bytes rather than the file name, capped at 5 MB, and
    /// served back through the document that links them.
    /// </summary>
    [Fact]
    public async Task A_receipt_is_stored_as_what_its_bytes_are_up_to_5_mb_and_comes_back_from_its_document()
    {
        await using var server = new Server();
        var bar = await Open(server);
        // Starts with the PNG file signature but is uploaded under a .jpg name.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x2A];

        // The upload answers a fileId, which the expense then references.
        var upload = await Server.Json(bar.Owner.PostAsync("/api/admin/money/attachments", Form(png, "receipt.jpg")));
        var expense = await Post(bar.Owner, "/api/admin/money/expenses",
            new { categoryId = bar.Category, amount = 120, paidFrom = "Mpesa", note = "Charcoal", attachmentFileId = upload.GetProperty("fileId").GetGuid() });
        var file = await Server.Ok(bar.Owner.GetAsync($"/api/admin/money/{expense.GetProperty("id")}/attachment"));
        var pdf = await Server.Json(bar.Owner.PostAsync("/api/admin/money/attachments", Form([.. "%PDF-1.4\n"u8], "invoice.pdf")));
        var plain = await Post(bar.Owner, "/api/admin/money/expenses", new { categoryId = bar.Category, amount = 80, paidFrom = "Safe" });

        Assert.True(expense.GetProperty("hasAttachment").GetBoolean());
        // Served as image/png despite the .jpg name, and byte for byte as uploaded.
        Assert.Equal("image/png", file.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await file.Content.ReadAsByteArrayAsync());
        Assert.Equal("invoice.pdf", pdf.GetProperty("fileName").GetString());
        // Plain text under an image name matches no accepted type, so it is refused with
        // file_type.
        Assert.Equal((HttpStatusCode.BadRequest, "file_type"), await Refused(bar.Owner.PostAsync("/api/admin/money/attachments", Form([.. "Jambo"u8], "receipt.jpg"))));
        // The PNG bytes plus 5 MiB of zeros come to 10 bytes over the limit, so the upload is
        // refused with file_size.
        Assert.Equal((HttpStatusCode.BadRequest, "file_size"), await Refused(bar.Owner.PostAsync("/api/admin/money/attachments", Form([.. png, .. new byte[5 * 1024 * 1024]], "big.png"))));
        // An expense with no attachment answers 404 on its attachment route.
        Assert.Equal(HttpStatusCode.NotFound, (await bar.Owner.GetAsync($"/api/admin/money/{plain.GetProperty("id")}/attachment")).StatusCode);
    }

    /// <summary>
    /// Categories can be added, renamed and switched off under optimistic concurrency, and deleted
    /// only when no expense uses them.
    /// </summary>
    [Fact]
    public async Task Expense_categories_are_added_renamed_switched_off_and_deleted_only_while_nothing_uses_them()
    {
        await using var server = new Server();
        var bar = await Open(server);
        const string route = "/api/admin/money/categories";

        // Adding a category returns the whole list, so the new one is taken as the last element.
        var added = await Post(bar.Owner, route, new { name = "Gas", active = true });
        var gas = added.EnumerateArray().Last();
        // The edit sends the rowVersion read with the category, and the reply is again the full
        // list.
        var renamed = await Server.Json(bar.Owner.PutAsJsonAsync($"{route}/{gas.GetProperty("id")}", new { name = "Cooking gas", active = false, rowVersion = gas.GetProperty("rowVersion").GetInt64() }));
        // An expense against the first seeded category puts that category in use for the delete
        // checks.
        await Post(bar.Owner, "/api/admin/money/expenses", new { categoryId = bar.Category, amount = 450, paidFrom = "Safe" });

        // The five seeded categories come first and the added one comes last.
        Assert.Equal("Supplies Transport Casual labour Repairs Other Gas", string.Join(' ', added.EnumerateArray().Select(c => c.GetProperty("name").GetString())));
        Assert.Contains(renamed.EnumerateArray(), c => c.GetProperty("name").GetString() == "Cooking gas" && !c.GetProperty("active").GetBoolean());
        // Sending the pre-rename rowVersion again is a stale write: 409 with a null code.
        Assert.Equal((HttpStatusCode.Conflict, null), await Refused(bar.Owner.PutAsJsonAsync($"{route}/{gas.GetProperty("id")}",
            new { name = "Gas", active = true, rowVersion = gas.GetProperty("rowVersion").GetInt64() })));
        // Names are compared without regard to case.
        Assert.Equal((HttpStatusCode.BadRequest, "name_taken"), await Refused(bar.Owner.PostAsJsonAsync(route, new { name = "cooking GAS", active = true })));
        // A padded one-letter name is name_invalid.
        Assert.Equal((HttpStatusCode.BadRequest, "name_invalid"), await Refused(bar.Owner.PostAsJsonAsync(route, new { name = " G ", active = true })));
        // The category was switched off, so an expense can no longer use it.
        Assert.Equal(HttpStatusCode.BadRequest, (await bar.Owner.PostAsJsonAsync("/api/admin/money/expenses", new { categoryId = gas.GetProperty("id").GetGuid(), amount = 10, paidFrom = "Safe" })).StatusCode);
        Assert.Equal((HttpStatusCode.Forbidden, "permission_denied"), await Refused(bar.Supervisor.PostAsJsonAsync(route, new { name = "Rent", active = true })));
        // A category with an expense against it can't be deleted.
        Assert.Equal((HttpStatusCode.Conflict, "category_in_use"), await Refused(bar.Owner.DeleteAsync($"{route}/{bar.Category}")));
        // Deleting the unused category returns the five that are left; the first, used by the
        // expense, is flagged inUse.
        var left = await Server.Json(bar.Owner.DeleteAsync($"{route}/{gas.GetProperty("id")}"));
        Assert.Equal(5, left.GetArrayLength());
        Assert.True(left[0].GetProperty("inUse").GetBoolean());
        // The supervisor may read the list but may not add to it.
        Assert.Equal(5, (await Server.Json(bar.Supervisor.GetAsync(route))).GetArrayLength());
    }

    /// <summary>
    /// Balances are grouped by account, the trial balance must net to zero, and a ledger window
    /// carries in an opening balance from earlier days.
    /// </summary>
    [Fact]
    public async Task The_accounts_show_balances_by_group_a_balancing_trial_balance_and_a_ledger_carried_in_from_earlier_days()
    {
        await using var server = new Server();
        var bar = await Open(server);
        // Its businessDate gives the server's today.
        var expense = await Post(bar.Owner, "/api/admin/money/expenses", new { categoryId = bar.Category, amount = 450, paidFrom = "Safe" });
        var today = DateOnly.Parse(expense.GetProperty("businessDate").GetString()!);
        // Capital dated two days back falls before the ledger window, so it becomes the opening
        // balance.
        await Post(bar.Owner, "/api/admin/money/owner", new { amount = 3000, account = "Safe", tookOut = false, date = today.AddDays(-2) });
        await Post(bar.Owner, "/api/admin/money/other-income", new { amount = 150, to = "Safe", note = "Empties returned" });

        // Read as the supervisor, whose role may view the accounts.
        var accounts = await Server.Json(bar.Supervisor.GetAsync("/api/admin/accounts"));
        var ledger = await Server.Json(bar.Owner.GetAsync($"/api/admin/accounts/SAFE/ledger?from={today:yyyy-MM-dd}&to={today:yyyy-MM-dd}"));
        var balances = accounts.GetProperty("groups").EnumerateArray().SelectMany(g => g.GetProperty("accounts").EnumerateArray())
            .ToDictionary(a => a.GetProperty("code").GetString()!, a => a.GetProperty("balance").GetDecimal());

        // Debits and credits total the same, so the difference is zero.
        Assert.Equal("8400 8400 0", Invariant(accounts.GetProperty("trial"), "debits", "credits", "difference"));
        // SAFE is 3,000 capital − 450 expense + 150 income = 2,700; stock and payables both carry
        // the 4,800 credit delivery.
        Assert.Equal((2700m, 4800m, 4800m, 3000m, 450m, 150m), (balances["SAFE"], balances["STOCK"], balances["SUPPLIER_PAYABLES"], balances["OWNERS_CAPITAL"], balances["EXPENSES"], balances["OTHER_INCOME"]));
        // The window covers only today, so opening is the 3,000 from two days back and closing is
        // 2,700.
        Assert.Equal("3000 2700", Invariant(ledger, "opening", "closing"));
        // The running balance after each of today's lines: 3,000 − 450 = 2,550, then + 150 =
        // 2,700.
        Assert.Equal("2550 2700", string.Join(' ', ledger.GetProperty("lines").EnumerateArray().Select(l => Invariant(l.GetProperty("balance").GetDecimal()))));
        // An account code with no matching account gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await bar.Owner.GetAsync($"/api/admin/accounts/TILL/ledger?from={today:yyyy-MM-dd}&to={today:yyyy-MM-dd}")).StatusCode);
    }

    /// <summary>
    /// Pending money and stock documents share one queue, and each row names the permission needed
    /// to approve it.
    /// </summary>
    [Fact]
    public async Task The_awaiting_queue_lists_pending_money_and_stock_documents_with_the_permission_each_needs()
    {
        await using var server = new Server();
        var bar = await Open(server);
        // Pairs another till; its terminal id isn't needed.
        var (till, _) = await server.Pair(bar.Owner, "Bar till");
        await Server.Staff(bar.Owner, "Wanjiku", "cashier", "4711");
        var cashier = await server.SignIn(till, "4711");

        // Posted by a cashier, the expense waits for approval.
        var expense = await Post(cashier, "/api/admin/money/expenses", new { categoryId = bar.Category, amount = 80, paidFrom = "Safe", note = "Matches" });
        await Post(bar.Supervisor, "/api/admin/money/moves", new { amount = 200, from = "Safe", to = "Bank" });
        // The supervisor's reversal of the credit delivery queues a stock reversal.
        await Post(bar.Supervisor, $"/api/admin/deliveries/{bar.Delivery}/reverse", new { reason = "Wrong invoice" });
        // The owner reads the queue before anything is approved.
        var awaiting = await Server.Json(bar.Owner.GetAsync("/api/admin/awaiting"));
        // The supervisor approves the cashier's expense only after the owner's read.
        await Post(bar.Supervisor, $"/api/admin/money/{expense.GetProperty("id")}/approve", new { });

        // Each row flattens to kind, summary, value, who asked and the approveKey, in the order
        // the queue lists them.
        Assert.Equal(new[] { "Money Matches (expense) 80 Wanjiku cash.expense", "Money Banked cash 200 Baraka Ouma cash.book", "Reversal Kisumu Distributors · invoice INV-0077 4800 Baraka Ouma stock.adjust" },
            awaiting.EnumerateArray().Select(r => $"{r.GetProperty("kind")} {r.GetProperty("summary")} {Invariant(r.GetProperty("value").GetDecimal())} {r.GetProperty("by")} {r.GetProperty("approveKey")}"));
        // The supervisor's later read lists two items.
        Assert.Equal(2, (await Server.Json(bar.Supervisor.GetAsync("/api/admin/awaiting"))).GetArrayLength());
        // The cashier may not see the queue.
        Assert.Equal((HttpStatusCode.Forbidden, "permission_denied"), await Refused(cashier.GetAsync("/api/admin/awaiting")));
    }

    /// <summary>A bar after setup: a supervisor signed in on the admin site, the seeded expense categories (the first,
    /// Supplies, at hand), and a supplier owed 4,800 for two crates of Tusker delivered on credit into the store.</summary>
    private sealed record Bar(Server Server, HttpClient Owner, HttpClient Supervisor, Guid SupervisorRole, Guid Category,
        Guid Location, Guid Supplier, Guid StockItem, Guid Delivery);

    /// <summary>
    /// Sets up the server and the owner's client, creates a supervisor with an admin password and
    /// signs a separate client in as that supervisor. It then adds a store location, a supplier, a
    /// stock item sold in crates of 24 and a credit delivery of 2 crates at 2,400 = 4,800.
    /// </summary>
    private static async Task<Bar> Open(Server server)
    {
        var owner = await server.SetUp();
        var roles = (await Server.Json(owner.GetAsync("/api/admin/permissions"))).GetProperty("roles");
        // The supervisor role is found by its systemKey rather than by its display name.
        var role = roles.EnumerateArray().First(r => r.GetProperty("systemKey").GetString() == "supervisor").GetProperty("id").GetGuid();
        // The adminPassword is what lets this staff member sign in to the admin site below.
        var staff = await Post(owner, "/api/admin/staff", new { name = "Baraka Ouma", roleId = role, startingPin = "5822", adminPassword = "simba-mkali-2026" });
        // A separate client keeps the supervisor's sign-in apart from the owner's.
        var supervisor = server.CreateClient();
        await Server.Ok(supervisor.PostAsJsonAsync("/api/admin/login", new { userName = staff.GetProperty("member").GetProperty("adminUserName").GetString(), password = "simba-mkali-2026" }));

        var location = (await Post(owner, "/api/admin/stock/locations", new { name = "Store", active = true })).GetProperty("id").GetGuid();
        var supplier = (await Post(owner, "/api/admin/suppliers", new { name = "Kisumu Distributors", phone = "0711 000111", kraPin = "", notes = "", active = true })).GetProperty("id").GetGuid();
        var tusker = (await Post(owner, "/api/admin/stock/items", 
            new { name = "Tusker 500ml", category = "Beer", baseUnit = "Bottle", packs = new[] { new { name = "crate", factor = 24 } }, active = true, reorderLevels = new { } })).GetProperty("id").GetGuid();
        var delivery = await Post(owner, "/api/admin/deliveries", 
            new { supplierId = supplier, invoiceNumber = "INV-0077", locationId = location, payment = "OnCredit", lines = new[] { new { stockItemId = tusker, unit = "crate", quantity = 2, unitCost = 2400 } } });
        // Takes the first category in the seeded list.
        var category = (await Server.Json(owner.GetAsync("/api/admin/money/categories")))[0].GetProperty("id").GetGuid();
        return new(server, owner, supervisor, role, category, location, supplier, tusker, delivery.GetProperty("id").GetGuid());
    }

    /// <summary>A morning's trade on a paired till selling from the store: the day opened, Wanjiku's shift on a 1,000
    /// float, and two tickets of Tusker at 300 (a bottle each) settled, 600 in cash and 900 by M-Pesa. Returns the
    /// cashier's client and the till's (file) printer.</summary>
    private static async Task<(HttpClient Cashier, Guid Printer)> Sell(Bar bar)
    {
        // Builds a priced menu item with a recipe and a File-mode printer, pairs and configures a
        // till, opens the day, starts a shift and settles two tickets.
        var (server, owner) = (bar.Server, bar.Owner);
        var beers = (await Post(owner, "/api/admin/menu/categories", new { name = "Beers" })).GetProperty("id").GetGuid();
        var item = await Post(owner, "/api/admin/menu/items", new { name = "Tusker", shortName = "Tusker", categoryId = beers, active = true, erpItemCode = "", groupIds = Array.Empty<Guid>() });
        var id = item.GetProperty("id").GetGuid();
        var prices = (await Server.Json(owner.GetAsync("/api/admin/menu"))).GetProperty("priceLists").EnumerateArray().First(p => p.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid();
        // Priced at 300 on the default price list; the recipe below takes one bottle per item, so
        // each item sold costs 100.
        await Server.Ok(owner.PutAsJsonAsync($"/api/admin/menu/items/{id}/prices", new { prices = new Dictionary<Guid, decimal> { [prices] = 300m }, rowVersion = item.GetProperty("rowVersion").GetInt64() }));
        await Server.Ok(owner.PutAsJsonAsync($"/api/admin/stock/recipes/{id}", new { lines = new[] { new { stockItemId = bar.StockItem, quantity = 1, unit = "Bottle" } } }));
        // Its File connection mode writes jobs under the server folder, where Printed looks for
        // them.
        var printer = (await Post(owner, "/api/admin/printers", new { name = "Bar printer", connectionMode = "File", address = "", paperWidthMm = 80, cutAfterSlip = true, active = true })).GetProperty("id").GetGuid();

        var (till, terminal) = await server.Pair(owner, "Bar till");
        // The paired till is the only terminal, so its row is the first one.
        var version = (await Server.Json(owner.GetAsync("/api/admin/terminals")))[0].GetProperty("rowVersion").GetInt64();
        // The till prints to this printer and sells from the store, so its sales draw down the
        // delivered stock.
        await Server.Ok(owner.PutAsJsonAsync($"/api/admin/terminals/{terminal}",
            new { name = "Bar till", dispensePrinterId = printer, receiptPrinterId = printer, active = true, rowVersion = version, sellsFromLocationId = bar.Location }));
        await Server.Staff(owner, "Wanjiku", "cashier", "4711");
        // Opens the day, then signs the cashier in on the till and starts a shift with a 1,000
        // float.
        await Server.Ok(owner.PostAsync("/api/day/open", null));
        var cashier = await server.SignIn(till, "4711");
        await Server.Ok(cashier.PostAsJsonAsync("/api/pos/shifts", new { @float = new { total = 1000 } }));
        // Two bottles paid in cash with 1,000 tendered for 600, then three paid by Mpesa at 900.
        foreach (var (quantity, payment) in new (int, object)[] { (2, new { type = "Cash", tendered = 1000 }), (3, new { type = "Mpesa", amount = 900, mpesaCode = "SGH7K2LQ9P" }) })
        {
            // Each ticket is created, sent, paid and settled, in that order.
            var ticket = (await Post(cashier, "/api/pos/tickets", new { customerName = "Otieno", lines = new[] { new { menuItemId = id, quantity } } })).GetProperty("id");
            await Server.Ok(cashier.PostAsync($"/api/pos/tickets/{ticket}/send", null));
            await Server.Ok(cashier.PostAsJsonAsync($"/api/pos/tickets/{ticket}/payments", payment));
            await Server.Ok(cashier.PostAsync($"/api/pos/tickets/{ticket}/settle", null));
        }
        return (cashier, printer);
    }

    private static Task<JsonElement> Post(HttpClient client, string url, object body) => Server.Json(client.PostAsJsonAsync(url, body));

    /// <summary>
    /// Reads the problem body's code property; it must be present, though it may be null, or
    /// GetProperty throws.
    /// </summary>
    private static async Task<(HttpStatusCode, string?)> Refused(Task<HttpResponseMessage> call)
    {
        var response = await call;
        var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (response.StatusCode, problem.GetProperty("code").GetString());
    }

    /// <summary>
    /// The bytes go in the form field named file, with the given file name.
    /// </summary>
    private static MultipartFormDataContent Form(byte[] bytes, string name) => new() { { new ByteArrayContent(bytes), "file", name } };

    /// <summary>
    /// The 0.## format drops trailing zeros under the invariant culture, so 1800.00 prints as 1800
    /// and 10.50 as 10.5.
    /// </summary>
    private static string Invariant(decimal value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats several decimal properties of one object, space-separated, for one-line comparisons.
    /// </summary>
    private static string Invariant(JsonElement e, params string[] names) => string.Join(' ', names.Select(n => Invariant(e.GetProperty(n).GetDecimal())));

    /// <summary>A cash book's rows as text|account|in|out.</summary>
    private static string[] Rows(JsonElement book) => book.GetProperty("rows").EnumerateArray().Select(r =>
        $"{r.GetProperty("text")}|{r.GetProperty("account")}|{Amount(r.GetProperty("in"))}|{Amount(r.GetProperty("out"))}").ToArray();

    /// <summary>
    /// A null amount becomes an empty column.
    /// </summary>
    private static string Amount(JsonElement e) => e.ValueKind == JsonValueKind.Null ? "" : Invariant(e.GetDecimal());

    /// <summary>An entry's lines as "CODE debit/credit", sorted; and the entry balances.</summary>
    private static string[] Lines(JsonElement entry)
    {
        var lines = entry.GetProperty("lines").EnumerateArray().Select(l => (Code: l.GetProperty("code").GetString(), Dr: l.GetProperty("debit").GetDecimal(), Cr: l.GetProperty("credit").GetDecimal())).ToList();
        // Every entry read this way must balance, whatever the caller checks next.
        Assert.Equal(lines.Sum(l => l.Dr), lines.Sum(l => l.Cr));
        // The ordinal sort makes the order independent of culture and of the order in which the
        // server returns lines.
        return lines.Select(l => $"{l.Code} {Invariant(l.Dr)}/{Invariant(l.Cr)}").Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>The text of the first job of this kind the file printer wrote, once it has.</summary>
    private static async Task<string> Printed(Server server, string kind)
    {
        // The file printer writes under the server's folder, in print-output.
        var folder = Path.Combine(server.Folder, "print-output");
        // Polls up to 50 times, waiting 100 ms after each miss: about five seconds in all.
        for (var i = 0; i < 50; i++, await Task.Delay(100))
            if (Directory.Exists(folder) && Directory.GetFiles(folder, $"*-{kind}-*.bin").FirstOrDefault() is { } file)
                return Encoding.Latin1.GetString(await File.ReadAllBytesAsync(file));
        // On timeout it returns empty text, which makes a Contains assertion fail.
        return "";
    }
}
