/*
 * Turns an uploaded menu spreadsheet into category, item, price, VAT and option-group changes.
 * Plan parses the file and matches each column to a field, using the caller's mapping when its
 * length fits and AutoMap on the headers otherwise. It then validates every row and builds both a
 * preview and a list of work rows. Preview and SkippedRows only report from that plan, while Apply
 * re-runs Plan and writes the work inside one database transaction. Items, categories and group
 * assignments loaded by Plan are read with change tracking, so Apply edits those same objects and
 * one save persists them. Preview, SkippedRows and Apply each demand edit access first, and Apply
 * also demands price access when the plan changes any price.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Common;
using Jalnovo.Domain.Menu;

namespace Jalnovo.Application.Menu;

/// <summary>
/// Match the columns, check every row, then apply in one transaction. Nothing happens twice:
/// a second import of the same file changes zero rows.
/// </summary>
public sealed class MenuImport(IJalnovoDb db, MenuAccess access, IAuditLog audit, TimeProvider clock)
{
    /// <summary>Recognise for itself, case and punctuation aside. Anything else stays unmatched.</summary>
    public static string AutoMap(string header, IReadOnlyList<PriceList> lists, PriceList defaultList)
    {
        // Lower-cases the header and drops everything but letters and digits, so "Short Name",
        // "short_name" and "SHORT-NAME" all become "shortname".
        var h = new string(header.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // A price list whose name normalises to the same text wins over every fixed name below, so
        // a list named "Takeaway" claims a "Take-away" column.
        var named = lists.FirstOrDefault(l => new string(l.Name.ToLowerInvariant()
            .Where(char.IsLetterOrDigit).ToArray()) == h);
        // Price fields are encoded as "price:" followed by the list's Id, and Plan looks price
        // columns up by this exact string.
        if (named is not null) return "price:" + named.Id;
        // Every TemplateColumns header lands on a field here; e.g. "price_list_2_price" becomes
        // "pricelist2price" and "modifier_group" becomes "modifiergroup". Price 2 means the first
        // non-default list in the order given, and with only a default list that column is
        // ignored.
        return h switch
        {
            "category" or "categoryname" or "group" or "groupcode" => "category",
            "itemname" or "name" or "item" or "product" or "productname" => "name",
            "shortname" => "short_name",
            "vatrate" or "taxrate" or "vat" or "tax" => "vat_rate",
            "vatexempt" or "taxexempt" or "exempt" => "vat_exempt",
            "active" or "status" => "active",
            "optiongroups" or "modifiers" or "options" or "modifiergroup" or "modifiergroups" => "option_groups",
            "itemcode" or "erpitemcode" or "erpnextitemcode" => "erpnext_item_code",
            "price" or "price1" => "price:" + defaultList.Id,
            "price2" or "pricelist2price" => lists.FirstOrDefault(l => !l.IsDefault) is { } second ? "price:" + second.Id : "ignore",
            _ => "ignore",
        };
    }

    /// <summary>
    /// Header row of the sample sheet, in its column order; Template writes its sample rows under
    /// it.
    /// </summary>
    public static readonly IReadOnlyList<string> TemplateColumns =
        ["category", "name", "short_name", "price", "price_list_2_price",
            "vat_rate", "vat_exempt", "modifier_group", "erpnext_item_code", "active"];

    /// <summary>Two rows of the sample sheet: one with a second price, one without.</summary>
    public static byte[] Template()
    {
        // Each sample row has one cell per template column. The second row leaves the second
        // price, option group and item code blank to show they can be left out.
        var csv = MenuCsv.Write(new List<IReadOnlyList<string>>
        {
            TemplateColumns,
            new[] { "Beers", "Tusker Lager 500ml", "Tusker", "250", "230", "16", "no", "Temperature", "TUSKER-500", "yes" },
            new[] { "Soft drinks", "Passion Juice 300ml", "Passion Juice", "120", "", "16", "no", "", "", "yes" },
        });
        // The UTF-8 preamble goes first so readers that check for a byte-order mark treat the file
        // as UTF-8.
        var bom = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(csv);
        // The result is the preamble bytes followed by the encoded CSV, copied into one array
        // sized for both; next tracks the write offset.
        var all = new byte[bom.Length + body.Length];
        var next = 0;
        bom.CopyTo(all.AsSpan(next, bom.Length)); next += bom.Length;
        body.CopyTo(all.AsSpan(next, body.Length)); next += body.Length;
        return all;
    }

    /// <summary>The header and every row that could not be applied, each with a column saying why.</summary>
    public async Task<byte[]> SkippedRows(byte[] file, ImportOptions options, CancellationToken ct)
    {
        await access.RequireEdit(ct);
        // Runs the full validation with the caller's options, so each skipped row carries the same
        // message the preview showed.
        var plan = await Plan(file, options, ct);
        // Reparses the raw cells so the report keeps each skipped row as it was in the file;
        // Plan's rows hold only name, category and error.
        var rows = MenuFile.Rows(file);
        var report = new List<IReadOnlyList<string>>
        {
            rows[0].Concat(["reason"]).ToArray(),
        };
        foreach (var rejected in plan.Preview.Rows.Where(r => r.Status == "Error"))
            report.Add(rows[rejected.Line - 1].Concat([rejected.Error ?? ""]).ToArray());
        return Encoding.UTF8.GetPreamble()
            .Concat(Encoding.UTF8.GetBytes(MenuCsv.Write(report))).ToArray();
    }

    /// <summary>
    /// Reads the file and the current menu data, then classifies each row as New, Updated,
    /// Unchanged, Existing or Error without saving anything.
    /// </summary>
    private async Task<PlanResult> Plan(byte[] file, ImportOptions options, CancellationToken ct)
    {
        var csv = MenuFile.Rows(file);
        // A file with no rows at all stops here; a header alone yields no data rows.
        if (csv.Count == 0)
            throw new DomainException("The file is empty.", "import_errors");

        // Ordered with the default list first, then by name; AutoMap's "price 2" choice takes the
        // first non-default list in this order.
        var lists = await db.PriceLists.AsNoTracking()
            .OrderByDescending(l => l.IsDefault).ThenBy(l => l.Name).ToListAsync(ct);
        // First throws when no list is marked default, so an import needs one.
        var defaultList = lists.First(l => l.IsDefault);

        // Keyed by the item's name.
        var categories = (await db.Categories.ToListAsync(ct)).ToDictionary(c => c.Name.ToUpperInvariant());
        // Rows match existing items by upper-cased name only. The items are tracked with their
        // prices so Apply can change them and deactivation can clear Active on them.
        var existing = (await db.MenuItems.Include(i => i.Prices).ToListAsync(ct))
            .ToDictionary(i => i.Name.ToUpperInvariant());
        // Option groups are looked up by upper-cased name when cells are parsed; groupNames maps
        // Ids back to names for the preview text.
        var groups = (await db.ModifierGroups.AsNoTracking().ToListAsync(ct))
            .ToDictionary(g => g.Name.ToUpperInvariant());
        var groupNames = groups.Values.ToDictionary(g => g.Id, g => g.Name);
        // Which groups an item already carries.
        var assignments = await db.ModifierGroupAssignments.Where(a => a.MenuItemId != null).ToListAsync(ct);
        // Reverse lookup from category Id to its stored name, used to compare an item's current
        // category and to key the last sort orders.
        var categoryNames = categories.Values.ToDictionary(c => c.Id, c => c.Name);

        // Fields the caller may assign to a column; one price choice per list is appended after
        // the fixed ones.
        var choices = new List<ImportFieldChoice>
        {
            new("ignore", "Ignore"),
            new("category", "Category"),
            new("name", "Name"),
            new("short_name", "Short name"),
            new("vat_rate", "VAT rate"),
            new("vat_exempt", "VAT exempt"),
            new("active", "Active"),
            new("option_groups", "Option groups"),
            new("erpnext_item_code", "ERPNext item code"),
        };
        choices.AddRange(lists.Select(l => new ImportFieldChoice("price:" + l.Id, "Price: " + l.Name)));

        // Headers are trimmed before mapping. A saved mapping is reused only when it has one entry
        // per column; e.g. a 9-field mapping against a 10-column file is dropped and AutoMap
        // guesses again.
        var columns = csv[0].Select(h => h.Trim()).ToList();
        // reuse the chosen list when it still lines up with the file, otherwise guess from the header
        var mapping = options.Mapping is { Count: > 0 } chosen && chosen.Count == columns.Count
            ? chosen.ToList()
            : columns.Select(h => AutoMap(h, lists, defaultList)).ToList();

        // Only the first problem found is reported, checked in this order. The duplicate check
        // skips "ignore", so several ignored columns are fine but two columns both mapped to
        // "name" are not.
        string? mappingProblem = null;
        if (!mapping.Contains("name"))
            mappingProblem = "Choose the column with the item name.";
        else if (!mapping.Contains("category"))
            mappingProblem = "Choose the column with the category.";
        else if (!mapping.Contains("price:" + defaultList.Id))
            mappingProblem = "Choose the column with the " + defaultList.Name + " price.";
        else if (mapping.Where(f => f != "ignore").GroupBy(f => f).Any(g => g.Count() > 1))
            mappingProblem = "Each field can come from one column only.";

        // rows feeds the preview, and work holds only the rows Apply must write (new or changed).
        // newCategories lists category names to create, in their first-seen spelling.
        var rows = new List<ImportRow>();
        var work = new List<WorkRow>();
        var newCategories = new List<string>();
        // Also decides deactivation: an active item whose name never appears here is listed for
        // it.
        var seen = new HashSet<string>();        // upper-cased names already read this run
        var seenCategory = new Dictionary<string, string>();   // name to the category it read in this run
        // Accepted VAT rates are 0, 8 and 16, the business rate from settings, and any rate an
        // existing item already carries.
        var vatAllowed = new HashSet<decimal>([0m, 8m, 16m]);
        var business = await SettingsRegistry.Load(db, ct);
        vatAllowed.Add(business.Decimal("business.vatRate"));
        foreach (var i in existing.Values.Where(i => i.VatRate is not null)) vatAllowed.Add(i.VatRate!.Value);

        // When the columns do not line up, every row would look invalid. Rows carry no errors then.
        if (mappingProblem is null)
        for (var n = 1; n < csv.Count; n++)
        {
            var cells = csv[n];
            // Returns the trimmed cell for a field, or "" when the field is unmapped or the row is
            // shorter than the header, so missing cells read the same as blank ones.
            string Field(string field) { var i = mapping.IndexOf(field); return i < 0 || i >= cells.Count ? "" : cells[i].Trim(); }

            var name = Field("name");
            var categoryName = Field("category");
            var line = n + 1;
            string? error = null;

            // Checks stop at the first failure: name present, name within MenuItem's length
            // limits, category 2 to 60 characters, then name not already used earlier in the file.
            // Names compare case-insensitively, and the message says whether the earlier row used
            // the same category.
            if (name.Length == 0) error = "The name is missing.";
            else if (name.Length is < MenuItem.MinNameLength or > MenuItem.MaxNameLength) error = $"The name must be {MenuItem.MinNameLength} to {MenuItem.MaxNameLength} characters.";
            else if (categoryName.Length is < 2 or > 60) error = "The category is missing.";
            else if (!seen.Add(name.ToUpperInvariant()))
                error = string.Equals(seenCategory[name.ToUpperInvariant()], categoryName, StringComparison.OrdinalIgnoreCase)
                    ? "This name is in this category twice."
                    : $"This name is already in the file under {seenCategory[name.ToUpperInvariant()]}.";
            // Every non-empty name is remembered, even on a failed row, so an item whose row has
            // an error is not listed for deactivation. seenCategory keeps the first category given
            // for a name.
            if (name.Length > 0) { seen.Add(name.ToUpperInvariant()); seenCategory.TryAdd(name.ToUpperInvariant(), categoryName); }

            // A miss leaves item null, which marks the row as a new item.
            existing.TryGetValue(name.ToUpperInvariant(), out var item);
            var categoryKey = categoryName.ToUpperInvariant();
            // For an existing item the stored spelling of its name is kept, so a file writing
            // "tusker" does not rename "Tusker".
            var w = new WorkRow { Name = item?.Name ?? name, CategoryKey = categoryKey, Existing = item };

            // Each optional field below is read only when its column is mapped and no earlier
            // check failed. An unmapped field leaves its WorkRow property null, and Apply then
            // leaves that value alone.
            if (error is null && mapping.Contains("short_name"))
            {
                var shortText = Field("short_name");
                // A blank short name is not an error. It leaves ShortName null, so Apply keeps the
                // current one or derives one for a new item.
                if (shortText is { Length: > 0 })
                {
                    // The suggestion comes from MenuItem.DefaultShortName, the same rule Apply
                    // uses for new items without a short name.
                    if (shortText.Length > MenuItem.MaxShortNameLength)
                        error = $"The short name is over {MenuItem.MaxShortNameLength} characters. Suggested: \"{MenuItem.DefaultShortName(shortText)}\".";
                    else w.ShortName = shortText;
                }
            }

            if (error is null && mapping.Contains("vat_rate"))
            {
                // Set as soon as the column is mapped, so a parsed null rate still counts as a
                // value. Apply then writes it, and the preview shows it as "Business default".
                w.HasVat = true;
                // The range check runs first, then membership in vatAllowed; e.g. 16 passes, 100
                // fails the range, and 15 fails with the allowed list unless settings or an
                // existing item use it.
                if (!MenuCsv.TryMoney(Field("vat_rate"), out var vat) || vat is < 0 or >= 100)
                    error = "The VAT rate is not a number from 0 to 99.";
                else if (vat is { } v && !vatAllowed.Contains(v))
                    error = $"Unknown VAT rate {MenuCsv.Money(v)}%. Use one of {string.Join(", ", vatAllowed.Order().Select(MenuCsv.Money))}.";
                else w.Vat = vat;
            }
            if (error is null && mapping.Contains("vat_exempt"))
            {
                var text = Field("vat_exempt");
                // A blank cell leaves VatExempt null, so the current setting is kept.
                if (text is { Length: > 0 })
                {
                    if (!MenuCsv.TryBool(text, out var exempt)) error = "VAT exempt must be yes or no.";
                    else w.VatExempt = exempt;
                }
            }
            if (error is null && mapping.Contains("active"))
            {
                var text = Field("active");
                // Unlike VAT exempt, the Active cell is parsed even when blank, so TryBool alone
                // decides whether a blank cell passes.
                if (!MenuCsv.TryBool(text, out var active)) error = "Active must be yes or no.";
                else w.Active = active;
            }
            // An empty code is kept as "". The diff treats it as equal to no code, and Apply
            // stores it as null.
            if (error is null && mapping.Contains("erpnext_item_code"))
                w.ErpCode = Field("erpnext_item_code");
            if (error is null && mapping.Contains("option_groups"))
            {
                // Names may be separated by ';' or '|', with blanks dropped. An empty cell gives
                // an empty list, which removes every group from the item.
                var names = Field("option_groups").Split([';', '|'],
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // One unknown name rejects the whole row; duplicate names collapse to one Id.
                var unknown = names.FirstOrDefault(g => !groups.ContainsKey(g.ToUpperInvariant()));
                if (unknown is not null) error = $"Unknown option group \"{unknown}\".";
                else w.GroupIds = names.Select(g => groups[g.ToUpperInvariant()].Id).Distinct().ToList();
            }

            // Every price list with a mapped column is read; the first bad price stops the loop
            // and fails the row.
            if (error is null)
            foreach (var list in lists.Where(l => mapping.Contains("price:" + l.Id)))
            {
                var text = Field("price:" + list.Id);
                if (!MenuCsv.TryMoney(text, out var price))
                {
                    error = $"The {list.Name} price \"{text}\" is not a number."; break;
                }
                // A price that TryMoney leaves null adds nothing, so that list's price stays as it
                // is.
                if (price is not null)
                {
                    // Negative and zero prices are both refused; the zero message points to the
                    // admin screen for free items.
                    if (price < 0) { error = $"The {list.Name} price can't be negative."; break; }
                    if (price == 0) { error = $"The {list.Name} price is 0. Set free items in the admin screen."; break; }
                    // Rounded to cents with halves away from zero; e.g. 12.345 becomes 12.35 and
                    // 12.344 becomes 12.34.
                    w.Prices[list.Id] = decimal.Round(price.Value, 2, MidpointRounding.AwayFromZero);
                }
            }
            // An existing item may omit the default price, but a new one cannot be created without
            // it.
            if (error is null && item is null && !w.Prices.ContainsKey(defaultList.Id))
                error = $"A new item needs a {defaultList.Name} price.";

            if (error is not null)
            {
                // Failed rows carry no changes and are neither planned nor counted toward new
                // categories.
                rows.Add(new ImportRow(line, "Error", name, categoryName, [], error));
                continue;
            }

            // A category counts as new when neither the database nor an earlier row of this file
            // has it, case-insensitively; only the first spelling seen is kept.
            var unknownCategory = !categories.ContainsKey(categoryKey)
                && !newCategories.Any(c => c.ToUpperInvariant() == categoryKey);
            if (unknownCategory) newCategories.Add(categoryName);

            if (item is null)
            {
                // Every price of a new item is shown as a change from nothing, so all of them
                // count toward PriceChanges.
                var changes = w.Prices.Select(p => new ImportChange(Label(lists, p.Key), null, MenuCsv.Money(p.Value), true)).ToList();
                rows.Add(new ImportRow(line, "New", name, categoryName, changes));
                work.Add(w);
                continue;
            }
            // With UpdateExisting off, a matched row is reported and left alone, whatever its
            // cells say.
            if (!options.UpdateExisting)
            {
                rows.Add(new ImportRow(line, "Existing", item.Name, categoryName, []));
                continue;
            }

            // Each field below is compared only if the file supplied it, so only real differences
            // become changes.
            var diff = new List<ImportChange>();
            var currentCategory = categoryNames.GetValueOrDefault(item.CategoryId, "");
            // Category names compare case-insensitively, so "beers" against "Beers" is no change.
            if (!string.Equals(currentCategory, categoryName, StringComparison.OrdinalIgnoreCase))
                diff.Add(new ImportChange("Category", currentCategory, categoryName));
            if (w.ShortName is { } sn && sn != item.ShortName)
                diff.Add(new ImportChange("Short name", item.ShortName, sn));
            if (w.HasVat)
            {
                var was = item.VatRate;
                var will = w.Vat;
                // Both sides are nullable; a null on either side shows as "Business default".
                if (was != will) diff.Add(new ImportChange("VAT rate", Vat(item.VatRate), Vat(w.Vat)));
            }
            if (w.VatExempt is { } ex && ex != item.VatExempt)
                diff.Add(new ImportChange("VAT exempt", Yes(item.VatExempt), Yes(ex)));
            if (w.Active is { } act && act != item.Active)
                diff.Add(new ImportChange("Active", Yes(item.Active), Yes(act)));
            if (w.ErpCode is { } code && code != (item.ErpItemCode ?? ""))
                diff.Add(new ImportChange("ERPNext item code", item.ErpItemCode, code));
            if (w.GroupIds is { } wantedGroups)
            {
                // Compared as sets, so order and repeats in the cell do not matter; both sides are
                // shown sorted by name.
                var currentGroups = assignments.Where(a => a.MenuItemId == item.Id).Select(a => a.GroupId).ToHashSet();
                if (!currentGroups.SetEquals(wantedGroups))
                    diff.Add(new ImportChange("Option groups",
                        string.Join("; ", currentGroups.Select(g => groupNames[g]).Order()),
                        string.Join("; ", wantedGroups.Select(g => groupNames[g]).Order())));
            }
            foreach (var (listId, price) in w.Prices)
            {
                // A null current price makes any file price a change, with an empty old value in
                // the preview.
                var was = MenuRules.PriceOn(item, listId);
                // 25 and 25.00 are the same price, nothing to write
                if (was != price)
                    diff.Add(new ImportChange(Label(lists, listId), was is { } old ? MenuCsv.Money(old) : null, MenuCsv.Money(price), true));
            }
            // Only rows with at least one difference become work for Apply.
            rows.Add(new ImportRow(line, diff.Count > 0 ? "Updated" : "Unchanged",
                item.Name, categoryName, diff));
            if (diff.Count > 0) work.Add(w);
        }

        // Planned only when requested and the mapping is valid. With a bad mapping no names were
        // read, and every active item would otherwise qualify.
        var deactivate = options.DeactivateMissing && mappingProblem is null
            ? existing.Values
                .Where(i => i.Active && !seen.Contains(i.Name.ToUpperInvariant()))
                .OrderBy(i => i.Name).ToList()
            : [];

        // PriceChanges counts price entries across New and Updated rows, and Apply uses it to
        // decide whether price approval is needed.
        var preview = new ImportPreview(columns, mapping, choices, mappingProblem is not null, mappingProblem,
            rows, newCategories, deactivate.Select(i => i.Name).ToList(),
            rows.Count(r => r.Status == "New"), rows.Count(r => r.Status == "Updated"), rows.Count(r => r.Status == "Unchanged"),
            rows.Count(r => r.Status == "Error"), rows.Where(r => r.Status is "New" or "Updated").Sum(r => r.Changes.Count(c => c.IsPrice)),
            rows.Count(r => r.Status == "Existing"));

        // new items sort after the last item of their category
        var lastSort = (await db.MenuItems.AsNoTracking()
            .GroupBy(i => i.CategoryId)
            .Select(g => new { g.Key, Max = g.Max(i => i.SortOrder) }).ToListAsync(ct))
            .Where(x => categoryNames.ContainsKey(x.Key))
            .ToDictionary(x => categoryNames[x.Key].ToUpperInvariant(), x => x.Max);

        // Returns the tracked categories, assignments and items so Apply changes the very objects
        // read here. LastSort is keyed by upper-cased category name and has no entry for
        // categories without items.
        return new PlanResult(preview, work, categories, lastSort, assignments, deactivate);
    }

    /// <summary>
    /// Display label for a price list; the Id always comes from lists, so First finds it.
    /// </summary>
    private static string Label(List<PriceList> lists, Guid id)
        => "Price: " + lists.First(l => l.Id == id).Name;
    private static string Vat(decimal? v) => v is null ? "Business default" : MenuCsv.Money(v.Value) + "%";
    private static string Yes(bool b) => b ? "yes" : "no";

    // a planned row, as Apply writes it
    private sealed class WorkRow
    {
        public required string Name { get; init; }
        public required string CategoryKey { get; init; }
        public MenuItem? Existing { get; init; }
        /// <summary>
        /// Null in these properties means the file gave no value, and Apply leaves that field as it
        /// is.
        /// </summary>
        public string? ShortName { get; set; }
        /// <summary>
        /// Kept apart from Vat because a null Vat can still be a value to write.
        /// </summary>
        public bool HasVat { get; set; }
        public decimal? Vat { get; set; }
        public bool? VatExempt { get; set; }
        public bool? Active { get; set; }
        public string? ErpCode { get; set; }
        /// <summary>
        /// Null leaves assignments untouched; an empty list removes them all.
        /// </summary>
        public List<Guid>? GroupIds { get; set; }
        /// <summary>
        /// Keyed by price list Id, holding only prices the file supplied, already rounded.
        /// </summary>
        public Dictionary<Guid, decimal> Prices { get; } = [];
    }

    private sealed record PlanResult(
        ImportPreview Preview,
        List<WorkRow> Work,
        Dictionary<string, Category> Categories,
        Dictionary<string, int> LastSort,
        List<ModifierGroupAssignment> Assignments,
        List<MenuItem> ToDeactivate);

    /// <summary>
    /// Builds the plan and returns only its preview; nothing is saved.
    /// </summary>
    public async Task<ImportPreview> Preview(byte[] file, ImportOptions options, CancellationToken ct)
    {
        await access.RequireEdit(ct);
        return (await Plan(file, options, ct)).Preview;
    }

    /// <summary>Applies in one transaction.</summary>
    public async Task<ImportResult> Apply(byte[] file, ImportOptions options, CancellationToken ct)
    {
        // The edit grant is kept because its approver goes into the audit entry when no price
        // grant is taken.
        var grant = await access.RequireEdit(ct);
        // The file is planned again here, so Apply acts on the data as it is now rather than on an
        // earlier preview.
        var plan = await Plan(file, options, ct);
        // Refuses to write anything with a bad mapping or, unless SkipErrors is set, with any
        // failed row.
        if (plan.Preview.NeedsMapping)
            throw new DomainException(plan.Preview.MappingProblem ?? "Match the columns first.", "import_errors");
        if (plan.Preview.Errors > 0 && !options.SkipErrors)
            throw new DomainException($"{plan.Preview.Errors} rows have errors. Fix them, or choose to skip rows with errors.", "import_errors");
        // Price approval is asked for only when some new or updated row changes a price; its
        // approver is stamped on every price log.
        var grant2 = plan.Preview.PriceChanges > 0 ? await access.RequirePrices(ct) : null;
        // One timestamp for all price logs of this import.
        var when = clock.GetUtcNow();

        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // New categories follow the highest existing sort order in steps of 10; e.g. with a
        // maximum of 30, two new categories get 40 and 50. With no categories the count starts
        // from 0.
        var sort = await db.Categories.MaxAsync(c => (int?)c.SortOrder, ct) ?? 0;
        foreach (var name in plan.Preview.NewCategories)
        {
            var created = new Category { Name = name, SortOrder = sort += 10 };
            db.Categories.Add(created);
            // Registered under the upper-cased name so work rows find the category by their
            // CategoryKey.
            plan.Categories[name.ToUpperInvariant()] = created;
        }

        foreach (var w in plan.Work)
        {
            // A new item goes 10 after the last item in its category, and LastSort is then raised
            // so the next new item there lands 10 further; e.g. a maximum of 70 gives 80, then 90.
            // A category with no items starts at 10.
            var item = w.Existing
                ?? new MenuItem
                {
                    Name = w.Name,
                    SortOrder = plan.LastSort.GetValueOrDefault(w.CategoryKey) + 10,
                };
            if (w.Existing is null)
            {
                plan.LastSort[w.CategoryKey] = item.SortOrder;
                db.MenuItems.Add(item);
            }

            // Set for every work row, which also moves an existing item to the file's category.
            item.CategoryId = plan.Categories[w.CategoryKey].Id;
            // A file short name wins. A new item without one gets the default derived from its
            // name, while an existing item keeps its own.
            if (w.ShortName is not null) item.ShortName = w.ShortName;
            else if (w.Existing is null) item.ShortName = MenuItem.DefaultShortName(w.Name);
            if (w.HasVat) item.VatRate = w.Vat;
            if (w.VatExempt is { } exempt) item.VatExempt = exempt;
            // Runs after the VAT and exempt fields are set, so an exempt item ends with rate 0
            // even if the row also gave 16.
            if (item.VatExempt) item.VatRate = 0;           // an exempt item has no rate
            if (w.Active is { } active) item.Active = active;
            if (w.ErpCode is not null) item.ErpItemCode = w.ErpCode.Length == 0 ? null : w.ErpCode;

            // Prices equal to the stored one are skipped. Each real change adds a price row or
            // edits the existing one, and logs the old price, which is null for a new row.
            foreach (var (listId, price) in w.Prices)
            {
                var current = item.Prices.FirstOrDefault(p => p.PriceListId == listId);
                if (current is not null && current.Price == price) continue;
                var oldPrice = current?.Price;
                if (current is null)
                    db.MenuItemPrices.Add(new MenuItemPrice { MenuItemId = item.Id, PriceListId = listId, Price = price });
                else current.Price = price;

                db.PriceChangeLogs.Add(new PriceChangeLog
                {
                    MenuItemId = item.Id, PriceListId = listId,
                    OldPrice = oldPrice, NewPrice = price,
                    ChangedByUserId = access.User.UserId, ApprovedByUserId = grant2?.ApprovedByUserId,
                    TerminalId = access.TerminalId, Source = "import", At = when,
                });
            }

            if (w.GroupIds is { } groups)
            {
                // A new item has no assignments yet; for an existing one, the tracked assignments
                // loaded by Plan are used.
                var current = w.Existing is null
                    ? new List<ModifierGroupAssignment>()
                    : plan.Assignments.Where(a => a.MenuItemId == item.Id).ToList();
                // Assignments not in the wanted set are removed and wanted groups not yet assigned
                // are added, so the result matches the file.
                db.ModifierGroupAssignments.RemoveRange(current.Where(a => !groups.Contains(a.GroupId)));
                foreach (var gid in groups.Where(g => current.All(a => a.GroupId != g)))
                    db.ModifierGroupAssignments.Add(new ModifierGroupAssignment { GroupId = gid, MenuItemId = item.Id });
            }
        }

        // Setting Active on the tracked items is enough; the save below writes it.
        foreach (var item in plan.ToDeactivate) item.Active = false;

        // Skipped is the number of failed rows, which can be non-zero here only when SkipErrors is
        // set.
        var result = new ImportResult(plan.Preview.New, plan.Preview.Updated,
            plan.ToDeactivate.Count, plan.Preview.PriceChanges, plan.Preview.Errors, plan.Preview.Existing);

        // Records the summary and the new category names. The approver is the price approver when
        // there was one, else the edit grant's.
        audit.Write(new AuditRecord("menu.imported",
            NewValue: new
            {
                Summary = $"Import: {result.New} new, {result.Updated} updated, {result.PriceChanges} prices changed"
                    + (result.Deactivated > 0 ? $", {result.Deactivated} deactivated" : "")
                    + (result.Skipped > 0 ? $", {result.Skipped} rows skipped" : ""),
                plan.Preview.NewCategories,
            },
            ApprovedByUserId: grant2?.ApprovedByUserId ?? grant.ApprovedByUserId));

        // Saved and committed before access.Changed runs, so Changed is reached only after the
        // import is stored.
        await MenuAccess.Save(db, ct);
        await transaction.CommitAsync(ct);
        await access.Changed(ct);
        return result;
    }
}
