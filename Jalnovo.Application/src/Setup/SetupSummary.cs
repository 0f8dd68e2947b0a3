/*
 * Builds the last setup screen from stored progress rows, settings, row counts and the licence
 * status, giving one text line per setup step. The local Line function decides whether a step
 * counts as skipped: it is skipped when there is no progress row for it or when its row says
 * Skipped. Skipped lines get a "Skipped. " prefix and keep their later link, while done lines drop
 * it. Count renders each number with a singular or plural noun.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Setup;

namespace Jalnovo.Application.Setup;

/// <summary>
/// The setup summary: one line per step saying what has been set up, whether the step was
/// skipped, and where to finish a skipped step later. Built from the settings, the counts
/// and the progress rows.
/// </summary>
public sealed class SetupSummary(IJalnovoDb db, LicenceService licences)
{
    private readonly IJalnovoDb db = db;
    private readonly LicenceService licences = licences;

    public async Task<SetupSummaryDto> Build(CancellationToken ct)
    {
        // Keyed by step name, matching the keys passed to Line below.
        Dictionary<string, SetupProgress> progress = await db.SetupProgress.AsNoTracking()
            .ToDictionaryAsync(p => p.Step, ct);
        SettingValues settings = await SettingsRegistry.Load(db, ct);

        System.Guid adminRole = await db.Roles
            .Where(r => r.SystemKey == "admin")
            .Select(r => r.Id)
            .FirstOrDefaultAsync(ct);

        // Active users are split into admins and everyone else by the admin role id.
        int admins = await db.Users.CountAsync(u => u.Active && u.RoleId == adminRole, ct);
        int others = await db.Users.CountAsync(u => u.Active && u.RoleId != adminRole, ct);
        int printers = await db.Printers.CountAsync(ct);
        int terminals = await db.Terminals.CountAsync(
            t => t.RevokedAt == null, ct);
        // Paired terminals are the non-revoked ones that also hold a device token hash, so paired
        // never exceeds terminals.
        int paired = await db.Terminals.CountAsync(
            t => t.DeviceTokenHash != null && t.RevokedAt == null, ct);
        int menuItems = await db.MenuItems.CountAsync(ct);
        int cats = await db.Categories.CountAsync(ct);
        int lists = await db.PriceLists.CountAsync(ct);
        int mods = await db.ModifierGroups.CountAsync(ct);
        int tables = await db.Tables.CountAsync(ct);
        int items = await db.StockItems.CountAsync(ct);
        // Only approved opening counts are included; drafts or other counts are left out.
        int counts = await db.StockCounts.CountAsync(c => c.IsOpening
            && c.Status == Domain.Stock.StockCountStatus.Approved, ct);
        bool posted = await db.MoneyDocuments.AnyAsync(d =>
            d.Kind == Domain.Money.MoneyDocumentKind.OpeningBalances
            && d.Status == Domain.Money.MoneyDocumentStatus.Posted, ct);

        LicenceStatusDto licence = await licences.Status(ct);

        IReadOnlyList<SummaryLine> lines =
        [
            Line("business", $"{settings.String("business.name")} · VAT {settings.Decimal("business.vatRate"):0.##}% · " +
                $"{settings.String("business.currency")} · {settings.String("business.timeZone")}"),
            Line("admin", $"{Count(admins, "admin")} and {Count(others, "other person", "other people")}",
                later: "/admin/staff"),
            Line("devices", $"{Count(printers, "printer")}, {Count(terminals, "terminal")} ({paired} paired)",
                later: "/admin/terminals"),
            Line("menu", $"{Count(menuItems, "item")} in {Count(cats, "category", "categories")}, " +
                $"{Count(lists, "price list")}, {Count(mods, "modifier group")}, {Count(tables, "table")}",
                later: "/admin/menu"),
            Line("stock", $"{Count(items, "stock item")}, {Count(counts, "opening count")}" +
                (posted ? ", opening balances entered" : ", no opening balances"),
                later: "/admin/stock"),
            Line("licence", licence.IsTrial
                ? $"30-day trial: {licence.DaysLeft} days left, {licence.TerminalLimit} terminals"
                : licence.Status == "None"
                    ? "No licence yet"
                    : $"{licence.Edition} licence for {licence.Business}, {licence.TerminalLimit} terminals" +
                        (licence.ExpiresAt is { } end ? $", until {end:d MMM yyyy}" : ", no end date")),
        ];

        return new SetupSummaryDto(lines);

        SummaryLine Line(string step, string text, string? later = null)
        {
            // A step with no progress row is treated as skipped.
            bool skipped = true;
            if (progress.TryGetValue(step, out SetupProgress? row))
            {
                skipped = row.Status == SetupStepStatus.Skipped;
            }
            return new SummaryLine(step, SetupFlow.Title(step), skipped ? "Skipped. " + text : text, skipped,
                skipped ? later : null);
        }
    }

    /// <summary>
    /// Count(1, "printer") gives "1 printer", Count(0, "printer") gives "0 printers", and Count(3,
    /// "category", "categories") gives "3 categories".
    /// </summary>
    private static string Count(int n, string one, string? many = null)
        => n == 1 ? "1 " + one : $"{n} {many ?? one + "s"}";
}
