using Microsoft.Data.SqlClient;
using Jalnovo.Application.Setup;
using Jalnovo.Domain.Common;

namespace Jalnovo.Infrastructure.Import;

/// <summary>
/// Reads SambaPOS's own database for an import. SambaPOS (v5) is MS SQL
/// Server, and this import must never write to it — so this opens it READ ONLY
/// (<c>ApplicationIntent=ReadOnly</c>, which makes SQL Server refuse writes
/// outright), runs only single SELECT statements, and disconnects.
/// </summary>
public sealed class SambaPosReader : ISambaPosSource
{
    /// <summary>Called with each statement before it is sent.</summary>
    public Action<string>? OnCommand { get; set; }

    public static string ConnectionString(SambaPosConnection c)
    {
        if (string.IsNullOrWhiteSpace(c.Server))
            throw new DomainException("Enter the SambaPOS server, for example POS-SERVER\\SQLEXPRESS.", "sambapos_server");
        var b = new SqlConnectionStringBuilder
        {
            DataSource = c.Server.Trim(),
            InitialCatalog = string.IsNullOrWhiteSpace(c.Database) ? "SambaPOS5" : c.Database.Trim(),
            // The whole rule: this import never writes to SambaPOS.
            ApplicationIntent = ApplicationIntent.ReadOnly,
            ApplicationName = "Jalnovo POS import (read only)",
            ConnectTimeout = 10,
            Encrypt = SqlConnectionEncryptOption.Optional,
            // Sambas on LAN have no certificate worth checking per install.
            TrustServerCertificate = true,
        };
        // With Windows login no user or password is set; otherwise nulls become empty strings.
        if (c.WindowsLogin) b.IntegratedSecurity = true;
        else { b.UserID = c.User ?? ""; b.Password = c.Password ?? ""; }
        return b.ConnectionString;
    }

    public async Task<string> Test(SambaPosConnection connection, CancellationToken ct = default)
    {
        await using var sql = await Open(connection, ct);
        var tables = await Tables(sql, ct);
        // Checked before counting, so a wrong database gives a readable error instead of a SQL
        // error about an unknown object.
        if (!tables.ContainsKey("MenuItems"))
            throw new DomainException(
                $"Connected to {sql.Database}, but it has no MenuItems table. Is it the SambaPOS database?", "sambapos_schema");
        var items = await Select(sql, "SELECT COUNT(*) FROM [MenuItems]", r => r.GetInt32(0), ct);
        // COUNT(*) always returns exactly one row, so Single cannot fail here.
        return $"Connected to {sql.Database} on {sql.DataSource}: {items.Single()} menu items.";
    }

    public async Task<SambaPosData> Read(SambaPosConnection connection, CancellationToken ct = default)
    {
        await using var sql = await Open(connection, ct);
        // The column list is read once up front, and every optional column below is chosen from
        // it, so no query names a column that isn't there.
        var tables = await Tables(sql, ct);
        var missing = new List<string>();

        // Only what the import can use: each item's name and group code.
        var items = Has(tables, missing, "MenuItems", "Id", "Name")
            ? await Select(sql, "SELECT [Id], [Name], " + (Col(tables, "MenuItems", "GroupCode") is string groupCode ? "[" + groupCode + "]" : "NULL") + " FROM [MenuItems]",
                r => new SambaMenuItem(r.GetInt32(0), r.GetString(1),
                    r.IsDBNull(2) ? null : r.GetString(2)), ct)
            : [];
        // A NULL portion name becomes an empty string rather than null.
        var portions = Has(tables, missing, "MenuItemPortions", "Id", "MenuItemId", "Name")
            ? await Select(sql, "SELECT [Id], [MenuItemId], [Name] FROM [MenuItemPortions]",
                r => new SambaPortion(r.GetInt32(0), r.GetInt32(1), r.IsDBNull(2) ? "" : r.GetString(2)), ct)
            : [];
        // Without a PriceTag column every price is the default one (no tag).
        var prices = Has(tables, missing, "MenuItemPrices", "MenuItemPortionId", "Price")
            ? await Select(sql, "SELECT [MenuItemPortionId], " + (Col(tables, "MenuItemPrices", "PriceTag") is string priceTag ? "[" + priceTag + "]" : "NULL") + ", [Price] FROM [MenuItemPrices]",
                r => new SambaPrice(r.GetInt32(0), r.IsDBNull(1) ? null : r.GetString(1), Convert.ToDecimal(r.GetValue(2))), ct)
            : [];

        // Tag groups and their tags.
        var tagGroups = Has(tables, missing, "OrderTagGroups", "Id", "Name")
            ? await Select(sql, $"SELECT [Id], [Name], {Int(Col(tables, "OrderTagGroups", "MinSelectedItems"), "0")}, {Int(Col(tables, "OrderTagGroups", "MaxSelectedItems"), "1")} FROM [OrderTagGroups]",
                r => new SambaTagGroup(r.GetInt32(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3)), ct)
            : [];
        var tags = Has(tables, missing, "OrderTags", "Id", "OrderTagGroupId", "Name")
            ? await Select(sql, "SELECT [Id], [OrderTagGroupId], [Name], " + (Col(tables, "OrderTags", "Price") is string tagPrice ? "[" + tagPrice + "]" : "0") + " FROM [OrderTags]",
                r => new SambaTag(r.GetInt32(0), r.GetInt32(1), r.GetString(2), Convert.ToDecimal(r.GetValue(3))), ct)
            : [];
        // A zero item id or a blank group code means that side isn't set.
        var tagMaps = Has(tables, missing, "OrderTagMaps", "OrderTagGroupId")
            ? await Select(sql, "SELECT [OrderTagGroupId], " + (Col(tables, "OrderTagMaps", "MenuItemId") is string mapItem ? "[" + mapItem + "]" : "NULL") + ", " + (Col(tables, "OrderTagMaps", "MenuItemGroupCode") is string mapGroup ? "[" + mapGroup + "]" : "NULL") + " FROM [OrderTagMaps]",
                r =>
                {
                    var groupId = r.GetInt32(0);
                    // A NULL or zero item id both become null, so a map row with neither an item
                    // nor a group code applies to no item.
                    int? itemId = r.IsDBNull(1) || r.GetInt32(1) == 0 ? null : r.GetInt32(1);
                    string? groupCode = r.IsDBNull(2) || r.GetString(2).Trim().Length == 0 ? null : r.GetString(2).Trim();
                    return new SambaTagMap(groupId, itemId, groupCode);
                }, ct)
            : [];

        // Both tables must pass, and the second check runs only if the first passes, so a missing
        // Entities table leaves EntityTypes unreported.
        var tablesRead = Has(tables, missing, "Entities", "Id", "Name", "EntityTypeId")
            && Has(tables, missing, "EntityTypes", "Id", "Name")
            ? await Select(sql, "SELECT e.[Id], e.[Name] FROM [Entities] e JOIN [EntityTypes] t ON t.[Id] = e.[EntityTypeId]"
                + " WHERE t.[Name] LIKE '%Table%'"
                + (Col(tables, "EntityTypes", "EntityName") is string source ? " OR t.[" + source + "] LIKE '%Table%'" : ""),
                r => new SambaTable(r.GetInt32(0), r.GetString(1)), ct)
            : [];

        // The account's role comes from the role link, where there is one.
        var roleLink = Col(tables, "Users", "UserRoleId", "UserRole_Id");
        var users = new List<SambaUser>();
        if (Has(tables, missing, "Users", "Id", "Name"))
        {
            // Roles need both a link column, under either of its known names, and the UserRoles
            // table; the LEFT JOIN still keeps a user whose link points at no role, with a null
            // role.
            var withRoles = roleLink != null && tables.ContainsKey("UserRoles");
            users = await Select(sql, withRoles
                ? "SELECT u.[Id], u.[Name], r.[Name] FROM [Users] u LEFT JOIN [UserRoles] r ON r.[Id] = u.[" + roleLink + "]"
                : "SELECT [Id], [Name], NULL FROM [Users]",
                r => new SambaUser(r.GetInt32(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2)), ct);
            // This is noted even when Users itself was read, so the shortfall list also covers
            // partial reads.
            if (!withRoles) missing.Add("Users: roles couldn't be read; choose each person's role.");
        }

        // Which screen-menu category holds which item — SambaPOS's own menu design.
        var screenItems = tables.ContainsKey("ScreenMenuItems") && tables.ContainsKey("ScreenMenuCategories")
            && Col(tables, "ScreenMenuItems", "ScreenMenuCategoryId") is not null
            && Col(tables, "ScreenMenuItems", "MenuItemId") is not null
            ? await Select(sql, "SELECT i.[MenuItemId], c.[Name] FROM [ScreenMenuItems] i JOIN [ScreenMenuCategories] c ON c.[Id] = i.[ScreenMenuCategoryId]",
                r => new SambaScreenItem(r.GetInt32(0), r.GetString(1)), ct)
            : [];

        // Each part that couldn't be read comes back empty, with its reason in missing.
        return new SambaPosData(items, portions, prices, tagGroups, tags, tagMaps, tablesRead, users, screenItems, missing);
    }

    /// <summary>
    /// Substitutes the fallback literal for a missing column, and ISNULL covers NULL values in a
    /// present one; for example MaxSelectedItems absent gives "1", present gives
    /// "ISNULL([MaxSelectedItems], 1)".
    /// </summary>
    private static string Int(string? column, string fallback) => column == null
        ? fallback : $"ISNULL([{column}], {fallback})";

    private async Task<SqlConnection> Open(SambaPosConnection connection, CancellationToken ct)
    {
        var sql = new SqlConnection(ConnectionString(connection));
        try { await sql.OpenAsync(ct); return sql; }
        catch (SqlException ex)
        {
            // The connection is disposed here because the caller never receives it when opening
            // fails.
            await sql.DisposeAsync();
            throw new DomainException("Couldn't connect to SambaPOS: " + ex.Message, "sambapos_connect");
        }
    }

    private async Task<Dictionary<string, HashSet<string>>> Tables(SqlConnection sql, CancellationToken ct)
    {
        // Only the dbo schema is read, so tables kept under any other schema count as missing.
        // Table and column names match ignoring case, as the later lookups do.
        var rows = await Select(sql, "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'dbo'",
            r => (r.GetString(0), r.GetString(1)), ct);
        return rows.GroupBy(r => r.Item1, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Item2).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether SambaPOS has the table with all the wanted columns; notes the shortfalls.</summary>
    private static bool Has(Dictionary<string, HashSet<string>> tables, List<string> missing, string table, params string[] columns)
    {
        if (!tables.TryGetValue(table, out var have)) { missing.Add(table + ": table not found, skipped."); return false; }
        var lost = columns.Where(c => !have.Contains(c)).ToList();
        if (lost.Count == 0) return true;
        missing.Add(table + ": no " + string.Join(", ", lost) + " column, skipped.");
        return false;
    }

    /// <summary>The first of a column's known names that this SambaPOS has, or null.</summary>
    private static string? Col(Dictionary<string, HashSet<string>> tables, string table, params string[] choices)
    {
        // A missing table gives null here without noting it; only Has records shortfalls.
        if (!tables.TryGetValue(table, out var have)) return null;
        return choices.FirstOrDefault(have.Contains);
    }

    private async Task<List<T>> Select<T>(SqlConnection sql, string text, Func<System.Data.Common.DbDataReader, T> map, CancellationToken ct)
    {
        // The rule that matters: this app reads the POS and never writes to
        // it. Every statement it sends is a SELECT — so if one ever isn't,
        // refuse rather than send it. (Connection-level read-only mode already
        // makes the server itself refuse a write; this fails before anything
        // is sent.)
        if (!text.TrimStart().StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase) || text.Contains(';'))
            throw new InvalidOperationException("The SambaPOS import only runs single SELECT statements.");
        // Called only after the statement passes the SELECT check, so the callback sees exactly
        // what is sent.
        OnCommand?.Invoke(text);
        // Sixty seconds per statement, separate from the ten-second connect timeout.
        await using var c = new SqlCommand(text, sql) { CommandTimeout = 60 };
        await using var r = await c.ExecuteReaderAsync(ct);
        var rows = new List<T>();
        while (await r.ReadAsync(ct)) rows.Add(map(r));
        return rows;
    }
}
