using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Settings;

/// <summary>
/// Every setting the terminal can change, and the type each one takes (<see cref="SettingType"/>).
/// Built-ins: the business row's columns are stored as typed columns, the rest as one JSON object
/// inside it. The editor renders by type; the save endpoint checks the value against the type.
/// <para>
/// To add a setting: add one entry to <see cref="All"/> (and a key constant if other services read
/// it). The row lands in System Settings under its section. A deployment to read a setting in code
/// goes through <see cref="IBusinessSettings"/>, which applies the default and the bounds.
/// Per-item settings (per-item VAT rate, productivity units, size / price groups) are modelled in
/// the Menu module, not here.
/// </para>
/// </summary>
public static class SettingsRegistry
{
    /// <summary>Section ids and human titles, in the order they appear in the editor.</summary>
    public static readonly IReadOnlyList<(string Id, string Title)> SectionTitles =
    [
        (Sections.Business, "Business details"),
        (Sections.Rules, "Rules"),
        (Sections.Pos, "POS"),
        (Sections.Printing, "Printing"),
        (Sections.Money, "Money"),
        (Sections.CashUp, "Cash-up"),
        (Sections.Stock, "Stock"),
    ];

    // ----- Known keys (other services read these back through IBusinessSettings) -----

    public const string BusinessName = "business.name";
    public const string BusinessLogo = "business.logo";
    public const string BusinessAddress = "business.address";
    public const string BusinessPhone = "business.phone";
    public const string BusinessVatRate = "business.vatRate";
    public const string BusinessCurrency = "business.currency";
    public const string BusinessTimeZoneKey = "business.timeZone";
    public const string BusinessReceiptFooter = "business.receiptFooter";

    // ----- POS diet -----
    // Every dial is a bool (keys below): turning a number's UI off preserved its value (PDF 6.20);
    // a bool carries the same intent and the same bounds (0..1) at the same place.

    /// <summary>Bool: off = idle terminals never log out (<see cref="PosIdleLogoutMinutes"/> is then moot).</summary>
    public const string PosIdleLogoutEnabled = "pos.idleLogoutEnabled";
    public const string PosIdleLogoutMinutes = "pos.idleLogoutMinutes";
    public const string PosLogoutAfterSettle = "pos.logoutAfterSettle";

    /// <summary>Bool: off = waiters see others' tiles as "taken" only, and others' tickets are off-limits (PDF 6.18).</summary>
    public const string PosShowOthersTickets = "pos.showOthersTickets";
    public const string PosLogoutAfterPrint = "pos.logoutAfterPrint";
    public const string PosTableIdleMinutes = "pos.tableIdleMinutes";
    public const string PosApprovalExpiryMinutes = "pos.approvalExpiryMinutes";

    /// <summary>Bool: off = every approval is done with the supervisor's PIN at the counter.</summary>
    public const string PosApprovalsFromOwnCounter = "pos.approvalsFromOwnCounter";
    public const string PosApprovalChime = "pos.approvalChime";

    // ----- Printing -----

    /// <summary>Enum: OneButton / TwoButton.</summary>
    public const string PrintModeKey = "print.mode";

    /// <summary>Bool: think thermal paper.</summary>
    public const string PrintLogoOnBill = "print.logoOnBill";
    public const string PrintPoweredByFooter = "print.poweredByFooter";
    public const string PrintShowVoidsOnReceipt = "print.showVoidsOnReceipt";
    public const string PrintVatAmounts = "print.vatAmounts";
    public const string PrintDispenseBold = "print.dispenseBold";
    public const string PrintDispenseAmounts = "print.dispenseAmounts";
    public const string PrintDispenseTotal = "print.dispenseTotal";

    // ----- Money and rules -----

    /// <summary>Enum: Off / NearestFiveCents / NearestOne / NearestFifty / NearestHundred.</summary>
    public const string MoneyRounding = "money.rounding";
    public const string BooksBackdateDays = "books.backdateDays";
    /// <summary>Days a printed slip's text is kept in the ticket detail.</summary>
    public const string PrintKeepSlipTextDays = "print.keepSlipTextDays";
    public const string PaymentsMpesaCodeRequired = "payments.mpesaCodeRequired";
    public const string PaymentsRecordBroughtBy = "payments.recordBroughtBy";
    public const string TicketsCloseVoidedWithoutReceipt = "tickets.closeVoidedWithoutReceipt";

    // ----- Cash-up -----

    /// <summary>Decimal: the usual opening float (0..10000000 KES).</summary>
    public const string CashDefaultFloat = "cash.defaultFloat";

    /// <summary>List of integers (1..1000000): note values counted at shift close, most valuable first. PDF v1 end.</summary>
    public const string CashDenominations = "cash.denominations";

    /// <summary>Bool: blind cash count for cashiers.</summary>
    public const string CashupBlind = "cashup.blind";

    // ----- Stock -----

    /// <summary>Bool: return stock for unserved voided lines only when the supervisor ticks "not served" (menu-and-inventory.md 9).</summary>
    public const string StockReturnOnVoidIfNotServed = "stock.returnOnVoidIfNotServed";

    /// <summary>Ceiling for the minute settings: a day.</summary>
    public const int MaxMinutes = 24 * 60;

    /// <summary>Every editable setting, in display order.</summary>
    public static readonly IReadOnlyList<SettingDefinition> All =
    [
        new(Key: BusinessName, Type: SettingType.String, Default: "", Section: Sections.Business,
            Label: "Business name",
            Help: "Shown on the login screen, admin site, bills and receipts.",
            Min: null, Max: null, Allowed: null,
            Editable: true, MaxLength: 100, Required: true),

        // Readable charged only through its dedicated endpoints (upload, fetch, remove). Never in
        // a settings save and never in the settings map.
        new(Key: BusinessLogo, Type: SettingType.String, Default: null, Section: Sections.Business,
            Label: "Logo",
            Help: "PNG or JPG. Printed in black and white on receipts.",
            Min: null, Max: null, Allowed: null,
            ReloadsTerminals: true, MaxLength: 0, Required: false, Rule: null, false),

        new(Key: BusinessAddress, Type: SettingType.String, Default: "", Section: Sections.Business,
            Label: "Address",
            Help: "Printed under the name on bills and receipts.",
            Min: null, Max: null, Allowed: null,
            Editable: true, MaxLength: 200, Required: false),

        new(Key: BusinessPhone, Type: SettingType.String, Default: "", Section: Sections.Business,
            Label: "Phone",
            Help: "Printed under the address.",
            Min: null, Max: null, Allowed: null,
            Editable: true, MaxLength: 50, Required: false),

        new(Key: BusinessVatRate, Type: SettingType.Decimal, Default: 16m, Section: Sections.Business,
            Label: "VAT rate (prices include VAT)",
            Help: "The standard rate, in percent. Each menu item can have its own.",
            Min: 0m, Max: 99.99m, Allowed: null,
            Editable: true, MaxLength: 0, Required: false),

        new(Key: BusinessCurrency, Type: SettingType.String, Default: "KES", Section: Sections.Business,
            Label: "Currency",
            Help: "A 3-letter code, e.g. KES.",
            Min: null, Max: null, Allowed: null,
            Editable: true, MaxLength: 3, Required: true),

        // IANA or Windows id the deployment zone is stored as (BusinessTimeZone).
        new(Key: BusinessTimeZoneKey, Type: SettingType.String, Default: "Africa/Nairobi", Section: Sections.Business,
            Label: "Time zone",
            Help: "Every printed time and date uses it.",
            Min: null, Max: null, Allowed: null,
            Editable: true, MaxLength: 64, Required: true),

        new(Key: BusinessReceiptFooter, Type: SettingType.String, Default: "", Section: Sections.Business,
            Label: "Receipt footer",
            Help: "e.g. Thank you for visiting",
            Min: null, Max: null, Allowed: null,
            Editable: true, MaxLength: 300, Required: false),

        new(Key: PrintModeKey, Type: SettingType.Enum, Default: PrintMode.OneButton.ToString(), Section: Sections.Rules,
            Label: "One Print button",
            Help: "Prints the full bill, then only new items to the counter. Off: separate Send and Print bill.",
            Min: null, Max: null, Allowed: Enum.GetNames<PrintMode>(),
            Editable: true, MaxLength: 0, Required: false, Rule: 1),

        // New: who approves from their own counter. Off = every void is the supervisor's PIN.
        // A bool, not an enum: "off" is not a third approver style.
        new(Key: PosApprovalsFromOwnCounter, Type: SettingType.Bool, Default: true, Section: Sections.Rules,
            Label: "Supervisors approve from their own counter",
            Help: "Requests appear on the supervisor's terminal. Who needs approval is set in Permissions. Off: "
                + "only the supervisor's PIN on the spot.",
            Min: null, Max: null, Allowed: null,
            Editable: true, MaxLength: 0, Required: false, Rule: 2),

        new(Key: PaymentsRecordBroughtBy, Type: SettingType.Bool, Default: true, Section: Sections.Rules,
            Label: "Record who brought the cash",
            Help: "Cashier picks the waiter when settling cash. Off: the waiter who opened the ticket.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false, Rule: 3),

        new(Key: PrintShowVoidsOnReceipt, Type: SettingType.Bool, Default: false, Section: Sections.Rules,
            Label: "Show voided items on the receipt",
            Help: "Off: the receipt lists all ordered items except voids.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false, Rule: 4),

        new(Key: TicketsCloseVoidedWithoutReceipt, Type: SettingType.Bool, Default: true, Section: Sections.Rules,
            Label: "Close a fully voided ticket without a receipt",
            Help: "Avoids printing empty receipts.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false, Rule: 5),

        new(Key: StockReturnOnVoidIfNotServed, Type: SettingType.Bool, Default: true, Section: Sections.Rules,
            Label: "Return stock on void if not yet served",
            Help: "Supervisor ticks \"not served\" when approving. Off: every void counts as poured.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false, Rule: 6),

        new(Key: PaymentsMpesaCodeRequired, Type: SettingType.Bool, Default: true, Section: Sections.Rules,
            Label: "M-Pesa code required",
            Help: "Cashier must type the code from the SMS. Off: the code is optional.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false, Rule: 7),

        new(Key: PosIdleLogoutEnabled, Type: SettingType.Bool, Default: true, Section: Sections.Rules,
            Label: "Log out after {minutes} minutes idle",
            Help: "Each terminal returns to the PIN screen.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false, Rule: 8),

        new(Key: PosIdleLogoutMinutes, Type: SettingType.Int, Default: 10, Section: Sections.Pos,
            Label: "Idle logout (minutes)",
            Help: "How long a terminal can sit unused before it logs out.",
            Min: 1m, Max: 120m, Allowed: null,
            Editable: true, MaxLength: 0, Required: false),

        new(Key: PosLogoutAfterSettle, Type: SettingType.Bool, Default: false, Section: Sections.Pos,
            Label: "Log out after settling",
            Help: "The cashier's terminal returns to the PIN screen after each receipt.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PosLogoutAfterPrint, Type: SettingType.Bool, Default: false, Section: Sections.Pos,
            Label: "Log out after printing",
            Help: "The waiter's terminal returns to the PIN screen after Print, Send or Print bill.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PosShowOthersTickets, Type: SettingType.Bool, Default: true, Section: Sections.Pos,
            Label: "Waiters see other waiters' tables",
            Help: "The amount and waiter's name on their tables, and their tickets read-only. Off: a waiter "
                + "sees others' tables only as taken.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PosTableIdleMinutes, Type: SettingType.Int, Default: 30, Section: Sections.Pos,
            Label: "Table idle warning (minutes)",
            Help: "A table with an open ticket shows as idle after this long without activity.",
            Min: 1m, Max: MaxMinutes, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PosApprovalExpiryMinutes, Type: SettingType.Int, Default: 30, Section: Sections.Pos,
            Label: "Approval requests expire after (minutes)",
            Help: "A request nobody decides is closed after this long.",
            Min: 1m, Max: MaxMinutes, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PosApprovalChime, Type: SettingType.Bool, Default: true, Section: Sections.Pos,
            Label: "Approval chime",
            Help: "Supervisors' terminals play a short sound when a request comes in.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PrintLogoOnBill, Type: SettingType.Bool, Default: true, Section: Sections.Printing,
            Label: "Logo on bills and receipts",
            Help: "Prints the logo at the top when one is uploaded.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PrintPoweredByFooter, Type: SettingType.Bool, Default: false, Section: Sections.Printing,
            Label: "\"Powered by Jalnovo POS\" footer",
            Help: "Adds the line at the foot of bills and receipts.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PrintVatAmounts, Type: SettingType.Bool, Default: true, Section: Sections.Printing,
            Label: "VAT amounts on bills and receipts",
            Help: "Prints \"Total includes VAT 16%\" with the amount. Off: one line, \"Inclusive of VAT\".",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PrintDispenseBold, Type: SettingType.Bool, Default: true, Section: Sections.Printing,
            Label: "Bold items on dispense slips",
            Help: "Items print in bold at the same size as the bill.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PrintDispenseAmounts, Type: SettingType.Bool, Default: true, Section: Sections.Printing,
            Label: "Amounts on dispense slips",
            Help: "Prints each item's amount beside it.",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: PrintDispenseTotal, Type: SettingType.Bool, Default: false, Section: Sections.Printing,
            Label: "Total on dispense slips",
            Help: "Adds the total of the items on the slip (only the new items, not the whole ticket).",
            Min: null, Max: null, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        // Older slip text is cleared by the daily job (PDF v1 end).
        new(Key: PrintKeepSlipTextDays, Type: SettingType.Int, Default: 365, Section: Sections.Printing,
            Label: "Keep printed slip text (days)",
            Help: "The ticket detail shows exactly what each slip printed; older slip text is cleared each night.",
            Min: 7m, Max: 3650m, Allowed: null, Editable: false, MaxLength: 0, Required: false),

        new(Key: MoneyRounding, Type: SettingType.Enum, Default: RoundingRule.NearestOne.ToString(), Section: Sections.Money,
            Label: "Round totals",
            Help: "Totals due are rounded; the difference is kept as its own line.",
            Min: null, Max: null, Allowed: Enum.GetNames<RoundingRule>(),
            Editable: true, MaxLength: 0, Required: false),

        // How far back the admin site lets expenses, payments and banking be dated (books backdating).
        // There is no book status: a dated transaction shows in the period its date falls in.
        new(Key: BooksBackdateDays, Type: SettingType.Int, Default: 31, Section: Sections.Money,
            Label: "Back-dating allowed (days)",
            Help: "How far back expenses, payments and banking can be dated on the admin site.",
            Min: 0m, Max: 366m, Allowed: null, Editable: false, MaxLength: 0, Required: false),

        // Cash-up: the count form (counter/cash-up.md) reads these on the client; the server
        // reads them to decide whose count is shown. Denominations are counted most valuable
        // first (PDF v1 end).
        new(Key: CashDefaultFloat, Type: SettingType.Decimal, Default: 0m, Section: Sections.CashUp,
            Label: "Usual opening float",
            Help: "Offered when a cashier starts a shift.",
            Min: 0m, Max: 10000000m, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: CashDenominations, Type: SettingType.List, Default: new JsonArray(1000, 500, 200, 100, 50), Section: Sections.CashUp,
            Label: "Notes to count",
            Help: "One row per note in the cash count; coins are one amount.",
            Min: 1m, Max: 1000000m, Allowed: null, Editable: true, MaxLength: 0, Required: false),

        new(Key: CashupBlind, Type: SettingType.Bool, Default: true, Section: Sections.CashUp,
            Label: "Blind count",
            Help: "The cashier sees the expected cash only after submitting the count.",
            Min: null, Max: null, Allowed: null,
            Editable: true, MaxLength: 0, Required: false),
    ];

    /// <summary>
    /// ToDictionary throws when two entries share a key, so a duplicate in All fails when the type
    /// initializes.
    /// </summary>
    private static readonly Dictionary<string, SettingDefinition> ByKey =
        All.ToDictionary(d => d.Key, StringComparer.Ordinal);

    /// <summary>Keys that live as typed columns on the business row.</summary>
    private static readonly HashSet<string> Columns =
    [
        BusinessName, BusinessLogo, BusinessAddress, BusinessPhone, BusinessVatRate,
        BusinessCurrency, BusinessTimeZoneKey, BusinessReceiptFooter, MoneyRounding, PrintModeKey,
    ];

    /// <summary>Section ids.</summary>
    public static class Sections
    {
        public const string Business = "business";
        public const string Rules = "rules";
        public const string Pos = "pos";
        public const string Printing = "printing";
        public const string Money = "money";
        public const string CashUp = "cashup";
        public const string Stock = "stock";
    }

    /// <summary>The registry entry for <paramref name="key"/>, or null when unknown.</summary>
    public static SettingDefinition? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>
    /// Every setting: the stored value when it exists and still passes today's rules, otherwise
    /// the default. Unknown stored keys are ignored. The business logo comes back as its stored
    /// file id: fetch the image through its endpoint. The returned map's values are detached copies.
    /// </summary>
    public static SettingValues Read(BusinessSettings? row)
    {
        var values = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        // This stays null when parsing fails, and Lookup then returns null for every key that
        // lives in the blob.
        JsonNode? other = null;
        try
        {
            // Whitespace or a null blob skips parsing, and the settings kept in the blob fall back
            // to their defaults.
            other = string.IsNullOrWhiteSpace(row?.OtherJson) ? null : JsonNode.Parse(row.OtherJson);
        }
        catch (JsonException) { /* a bad blob reads as all defaults */ }

        foreach (var d in All)
        {
            // Built-in keys come from the typed columns and the rest from the JSON blob, so moving
            // a key in or out of Columns also changes where Read looks for it. A null row makes
            // every setting null here, so each one falls back to its default.
            var stored = row is null ? null : (Columns.Contains(d.Key) ? FromColumn(row, d.Key) : Lookup(other, d.Key));
            // A stored value is kept only when the setting is editable and it still passes
            // Normalize, so a tightened bound or a dropped enum name quietly turns the old value
            // back into the default. Non-editable settings always read as their default, whatever
            // is stored.
            values[d.Key] = stored is not null && d.Editable && Normalize(d, ToElement(stored), out var clean) is null
                ? clean
                : d.Key == BusinessLogo ? stored?.DeepClone() : d.Default?.DeepClone();
        }

        return new SettingValues(values);
    }

    /// <summary>All settings from the stored row.</summary>
    public static async Task<SettingValues> Load(IJalnovoDb db, CancellationToken ct)
    {
        // Only the lowest-Id row is read. AsNoTracking keeps the returned entity detached, so
        // editing it does not mark it for saving.
        var row = await db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        return Read(row);
    }

    /// <summary>
    /// Writes one known key into the business row (columns for the built-ins, the JSON blob for
    /// the rest). The caller applies <see cref="Normalize"/> first and saves.
    /// </summary>
    public static void Write(BusinessSettings row, string key, JsonNode value)
    {
        // Column keys return straight away. Any other key, including the logo and anything
        // unknown, goes into the JSON blob, so callers should pass only known keys that are not
        // the logo.
        switch (key)
        {
            case BusinessName: row.Name = value.GetValue<string>(); return;
            case BusinessAddress: row.Address = value.GetValue<string>(); return;
            case BusinessPhone: row.Phone = value.GetValue<string>(); return;
            case BusinessVatRate: row.VatRate = value.GetValue<decimal>(); return;
            case BusinessCurrency: row.Currency = value.GetValue<string>(); return;
            case BusinessTimeZoneKey: row.TimeZone = value.GetValue<string>(); return;
            case BusinessReceiptFooter: row.ReceiptFooter = value.GetValue<string>(); return;
            // Enum.Parse throws if the name is not a member, so the value must already have gone
            // through Normalize.
            case MoneyRounding: row.Rounding = Enum.Parse<RoundingRule>(value.GetValue<string>()); return;
            case PrintModeKey: row.PrintMode = Enum.Parse<PrintMode>(value.GetValue<string>()); return;
        }

        // The JSON blob: one object per section, the value stored as a copy.
        JsonObject root;
        try
        {
            // A blob that is not a JSON object, such as an array or a bare value, or that fails to
            // parse, is replaced by an empty object. Saving one key then drops whatever the blob
            // held before.
            root = JsonNode.Parse(string.IsNullOrWhiteSpace(row.OtherJson) ? "{}" : row.OtherJson!) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            root = new JsonObject();
        }

        var (section, name) = Split(key);
        // A section entry that exists but is not an object is overwritten with a new one, so each
        // key's section always ends up as an object bag.
        if (root[section] is not JsonObject bag)
        {
            bag = new JsonObject();
            root[section] = bag;
        }

        // The value is cloned because a JsonNode can have only one parent, and attaching the
        // caller's node directly would fail if it already belongs to another tree.
        bag[name] = value?.DeepClone();
        row.OtherJson = root.ToJsonString();
    }

    /// <summary>
    /// Checks <paramref name="value"/> against what the definition says the type is. Returns
    /// null when it is fine (<paramref name="clean"/> holds the value to store: trimmed strings, a
    /// sorted note list, whole numbers) or an error in the setting's own terms.
    /// </summary>
    public static string? Normalize(SettingDefinition d, JsonElement value, out JsonNode? clean)
    {
        clean = null;
        switch (d.Type)
        {
            case SettingType.Bool:
                // Strings such as "true" and numbers such as 1 are rejected, so only real JSON
                // booleans are accepted.
                if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return "Choose on or off.";
                clean = JsonValue.Create(value.GetBoolean());
                return null;

            case SettingType.Int:
                // TryGetInt32 fails for 3.5 and for values outside the int range, so fractional
                // and huge numbers get the same message as out-of-bounds ones. A null Min or Max
                // makes the comparison false, which means no bound.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var n) || n < d.Min || n > d.Max)
                    return $"Enter a whole number from {d.Min:0} to {d.Max:0}.";
                clean = JsonValue.Create(n);
                return null;

            case SettingType.Decimal:
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var v))
                    return "Enter a number.";
                if (v < d.Min || v > d.Max)
                    return $"Enter a number from {d.Min:0.##} to {d.Max:#,##0.##}.";
                // For example, 16.125 is rejected while 16.1 passes, because Round(16.1, 2) equals
                // 16.1. The bounds are checked before this so that the message names the range
                // first.
                if (decimal.Round(v, 2) != v) return "Use at most 2 decimal places.";
                clean = JsonValue.Create(v);
                return null;

            case SettingType.String:
                if (value.ValueKind != JsonValueKind.String) return "Enter some text.";
                // Trimming comes before the Required and MaxLength checks, so a value of only
                // spaces counts as empty and surrounding spaces don't count toward the limit.
                var text = value.GetString()!.Trim();
                if (d.Required && text.Length == 0) return $"{d.Label} is required.";
                if (d.MaxLength > 0 && text.Length > d.MaxLength) return $"Use at most {d.MaxLength} characters.";
                if (d.Key == BusinessCurrency)
                {
                    // char.IsAsciiLetter rejects letters outside ASCII. Upper-casing happens only
                    // after this check passes, so "kes" is stored as "KES".
                    if (text.Length != 3 || !text.All(char.IsAsciiLetter)) return "Use a 3-letter code, e.g. KES.";
                    text = text.ToUpperInvariant();
                }
                // The time zone is checked with BusinessTimeZone.IsValid after trimming, so the
                // stored id is always one it accepts.
                if (d.Key == BusinessTimeZoneKey && !BusinessTimeZone.IsValid(text))
                    return "Choose a time zone from the list, e.g. Africa/Nairobi.";
            	clean = JsonValue.Create(text);
                return null;

            case SettingType.Enum:
                var named = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                // Matching ignores case, but the stored value is the canonical name from Allowed.
                // For example, "nearestone" is saved as "NearestOne", which keeps Enum.Parse in
                // Write exact.
                var match = d.Allowed!.FirstOrDefault(a => string.Equals(a, named, StringComparison.OrdinalIgnoreCase));
                if (match is null) return "Choose one of: " + string.Join(", ", d.Allowed!) + ".";
                clean = JsonValue.Create(match);
                return null;

            case SettingType.List:
                // An empty array and more than 20 entries are both rejected, so a stored list
                // always holds between 1 and 20 notes.
                if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is > 20 or 0)
                    return "Enter note values, e.g. 1000, 500, 200, 100, 50.";
                List<int> notes = [];
                foreach (var note in value.EnumerateArray())
                {
                    if (note.ValueKind != JsonValueKind.Number
                        || !note.TryGetInt32(out var nValue) || nValue < d.Min || nValue > d.Max)
                        return "Enter note values, e.g. 1000, 500, 200, 100, 50.";
                    notes.Add(nValue);
                }
                // Duplicates drop; the count desk quotes them most valuable first.
                clean = new JsonArray(notes.Distinct().OrderDescending().Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
                return null;

            default:
                // This is reached only when a definition has a SettingType that has no case above.
                return "Unknown setting.";
        }
    }

    private static JsonNode? FromColumn(BusinessSettings row, string key) => key switch
    {
        BusinessName => row.Name,
        BusinessLogo => row.LogoFileId is { } id ? JsonValue.Create(id.ToString()) : null,
        BusinessAddress => row.Address,
        BusinessPhone => row.Phone,
        BusinessVatRate => row.VatRate,
        BusinessCurrency => row.Currency,
        BusinessTimeZoneKey => string.IsNullOrWhiteSpace(row.TimeZone) ? BusinessTimeZone.ServerZoneId() : row.TimeZone,
        BusinessReceiptFooter => row.ReceiptFooter,
        MoneyRounding => row.Rounding.ToString(),
        PrintModeKey => row.PrintMode.ToString(),
        _ => null,
    };

    private static JsonNode? Lookup(JsonNode? other, string key)
    {
        var (section, name) = Split(key);
        // A missing section, a section that is not an object, or a missing name all give null,
        // which means the default.
        return other is JsonObject root && root[section] is JsonObject bag ? bag[name] : null;
    }

    private static (string Section, string Name) Split(string key)
    {
        // Every key must contain a dot. Without one, IndexOf returns -1 and the range slicing
        // throws. Only the first dot splits the key, so "a.b.c" becomes section "a" and name
        // "b.c".
        var dot = key.IndexOf('.');
        return (key[..dot], key[(dot + 1)..]);
    }

    /// <summary>
    /// Normalize works on JsonElement, so stored nodes go through a serialize round trip to get
    /// one. The clean node it returns is new, which keeps the map separate from the parsed blob.
    /// </summary>
    private static JsonElement ToElement(JsonNode node) => JsonSerializer.SerializeToElement(node);
}
