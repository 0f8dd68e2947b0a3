/*
 * These tests cover the settings registry. They check that each key's value is tested against its
 * type and bounds and returned in a canonical form. They check that a save gathers every error
 * under its key, that values go into typed columns or a JSON blob and read back with defaults when
 * they no longer pass, and that the editor view is built from the registry's sections.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Jalnovo.Application.Common;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Tests.Application;

public class SettingsRuleTests
{
    /// <summary>
    /// Turns a JSON literal into the JsonElement form that Normalize and Check take.
    /// </summary>
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// A row is accepted exactly when clean is not null, and clean is the canonical JSON expected
    /// back. For example, denominations come back without duplicates and sorted high to low, and
    /// the rounding name comes back in its enum casing.
    /// </summary>
    [Theory]
    [InlineData("pos.approvalChime", "true", "true")]
    [InlineData("pos.approvalChime", "\"true\"", null)]              // only real booleans
    [InlineData("pos.idleLogoutMinutes", "120", "120")]
    [InlineData("pos.idleLogoutMinutes", "121", null)]               // above the bound
    [InlineData("pos.idleLogoutMinutes", "3.5", null)]
    [InlineData("business.vatRate", "16.1", "16.1")]
    [InlineData("business.vatRate", "16.125", null)]                 // at most two decimals
    [InlineData("business.currency", "\" kes \"", "\"KES\"")]        // trimmed and upper-cased
    [InlineData("business.currency", "\"KSH1\"", null)]
    [InlineData("business.timeZone", "\"Africa/Nairobi\"", "\"Africa/Nairobi\"")]
    [InlineData("business.timeZone", "\"Mars/Olympus\"", null)]
    [InlineData("business.name", "\"   \"", null)]                   // required, and blank once trimmed
    [InlineData("money.rounding", "\"nearestfive\"", "\"NearestFive\"")]
    [InlineData("money.rounding", "\"Nearest7\"", null)]
    [InlineData("cash.denominations", "[50, 1000, 50, 200]", "[1000,200,50]")]
    [InlineData("cash.denominations", "[]", null)]
    public void Each_value_is_checked_against_its_type_and_cleaned(string key, string value, string? clean)
    {
        // Normalize returns an error, or null on success, and gives the cleaned value through the
        // out node.
        var error = SettingsRegistry.Normalize(SettingsRegistry.Find(key)!, J(value), out var node);

        // Each value has either an error or a cleaned node, never both.
        Assert.Equal(clean is null, error is not null);
        if (clean is not null) Assert.Equal(clean, node!.ToJsonString());
    }

    [Fact]
    public void A_save_refuses_unknown_fixed_and_bad_values_together_under_their_keys()
    {
        // Only business.name is acceptable here. The other four fail for different reasons: an
        // unknown key, a key that cannot be set, the logo, and an out-of-range zero.
        var ex = Assert.Throws<FieldErrorsException>(() => SettingsView.Check(new Dictionary<string, JsonElement>
        {
            ["business.name"] = J("\"Mama Oliech\""),
            ["no.such"] = J("1"),
            ["print.keepSlipTextDays"] = J("30"),
            ["business.logo"] = J("\"x\""),
            ["pos.tableIdleMinutes"] = J("0"),
        }));
        // The keys are sorted because the test does not rely on the order of the dictionary.
        Assert.Equal(["business.logo", "no.such", "pos.tableIdleMinutes", "print.keepSlipTextDays"], ex.Errors.Keys.Order());
        // With only valid input, Check returns the cleaned values keyed by setting.
        Assert.Equal("Mama Oliech", SettingsView.Check(new Dictionary<string, JsonElement> { ["business.name"] = J("\"Mama Oliech\"") })["business.name"]!.GetValue<string>());
    }

    [Fact]
    public void Values_are_stored_in_columns_or_the_blob_and_read_back_with_defaults_for_what_no_longer_passes()
    {
        var row = new BusinessSettings();
        // The currency is written to its own column on the row, as the check of row.Currency below
        // shows.
        SettingsRegistry.Write(row, "business.currency", JsonValue.Create("USD")!);
        SettingsRegistry.Write(row, "pos.idleLogoutMinutes", JsonValue.Create(15)!);
        SettingsRegistry.Write(row, "cash.defaultFloat", JsonValue.Create(5000m)!);
        // The float is kept in OtherJson, so editing the text changes the stored 5000 to −1.
        row.OtherJson = row.OtherJson!.Replace("5000", "-1");                    // a stored value today's rules refuse

        var values = SettingsRegistry.Read(row);

        Assert.Equal("USD", row.Currency);
        Assert.Equal("USD", values.String("business.currency"));
        Assert.Equal(15, values.Int("pos.idleLogoutMinutes"));
        // The stored −1 fails validation on read, so the key's default, 0, comes back.
        Assert.Equal(0m, values.Decimal("cash.defaultFloat"));
        Assert.Equal(TimeSpan.FromMinutes(15), PosSettings.From(values).IdleLimit);
        // A stored 9 for this key reads back as 365, so the blob cannot override it.
        Assert.Equal(365, SettingsRegistry.Read(new BusinessSettings { OtherJson = "{\"print\":{\"keepSlipTextDays\":9}}" }).Int("print.keepSlipTextDays"));

        // With overlays a value on the read settings without touching the row. Turning idle logout
        // off gives an unlimited idle limit and no minutes.
        var off = PosSettings.From(values.With(new Dictionary<string, JsonNode?> { ["pos.idleLogoutEnabled"] = false }));
        Assert.Equal((TimeSpan.MaxValue, (int?)null), (off.IdleLimit, off.IdleLogoutMinutesIfOn));
    }

    [Fact]
    public void The_editor_view_lists_every_section_without_the_logo()
    {
        // Reading a null row gives all defaults. The 7 is passed straight through as the version.
        var dto = SettingsView.Of(7, SettingsRegistry.Read(null), null);

        Assert.Equal(7, dto.Version);
        Assert.Equal(SettingsRegistry.SectionTitles.Count, dto.Sections.Count);
        var entries = dto.Sections.SelectMany(s => s.Entries).ToList();
        Assert.DoesNotContain(entries, e => e.Key == "business.logo");
        // The entries that carry a Rule number it 1 to 8, in section order.
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8], entries.Where(e => e.Rule is not null).Select(e => e.Rule!.Value));
        Assert.Null(dto.LogoPrintUrl);
    }
}
