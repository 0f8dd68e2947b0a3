using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Settings;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Settings;
using Jalnovo.Domain.Setup;

namespace Jalnovo.Application.Setup;

/// <summary>The first screen of setup.</summary>
public sealed record SetupBusinessRequest(string Name, string Type, string Address, string Phone, decimal VatRate, string Currency, string TimeZone);

/// <summary>
/// The Business chapter's save. It writes the basics through the same <see cref="SettingsRegistry"/> as the Settings screen, with
/// an audit line for each change and one event for all of them. It also records the business type in <see cref="SetupFlow"/>, and,
/// for any venue other than a restaurant, sets one-button printing and adds the Temperature choices.
/// </summary>
public sealed class SetupBusiness
{
    private readonly IJalnovoDb db; private readonly SetupFlow flow; private readonly IAuditLog audit; private readonly IPosEvents events;

    public SetupBusiness(IJalnovoDb db, SetupFlow flow, IAuditLog audit, IPosEvents events)
    {
        this.db = db; this.flow = flow; this.audit = audit; this.events = events;
    }

    public async Task Save(SetupBusinessRequest r, CancellationToken ct)
    {
        if (!BusinessTypes.All.Contains(r.Type))
            throw new FieldErrorsException(new Dictionary<string, string> { ["type"] = "Choose Bar, Restaurant or Bar and restaurant." }, "Some values need fixing.");

        var changes = new Dictionary<string, JsonElement>
        {
            ["business.name"]     = JsonSerializer.SerializeToElement((r.Name    ?? "").Trim()),
            ["business.address"]  = JsonSerializer.SerializeToElement((r.Address ?? "").Trim()),
            ["business.phone"]    = JsonSerializer.SerializeToElement((r.Phone   ?? "").Trim()),
            ["business.vatRate"]  = JsonSerializer.SerializeToElement(r.VatRate),
            ["business.currency"] = JsonSerializer.SerializeToElement(r.Currency),
            ["business.timeZone"] = JsonSerializer.SerializeToElement(r.TimeZone),
        };
        // Every type except Restaurant gets one-button printing, so Bar and BarAndRestaurant both
        // take this path.
        if (r.Type != "Restaurant") changes["print.mode"] = JsonSerializer.SerializeToElement("OneButton");

        // The name check runs after the change set is built but before anything is read or
        // written, so a blank name saves nothing and publishes nothing.
        if ((r.Name ?? "").Trim().Length == 0)
            throw new FieldErrorsException(new Dictionary<string, string> { ["business.name"] = "Enter the business name." }, "Some values need fixing.");
        var clean = SettingsView.Check(changes);

        // The lowest Id row is the one settings row; when none exists it is created here and
        // inserted by the SaveChangesAsync below.
        var entity = await db.BusinessSettings.OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        if (entity is null) { entity = new BusinessSettings(); db.BusinessSettings.Add(entity); }
        var current  = SettingsRegistry.Read(entity);
        var changedKeys  = new List<string>();

        foreach (var (key, value) in clean)
        {
            // current[key] is the value before this write, so the audit line below records the old
            // and new value of only the keys that really changed.
            if (SettingValues.Same(current[key], value)) continue;              // saving what is already there changes nothing, by anyone's count
            SettingsRegistry.Write(entity, key, value);
            audit.Write(new AuditRecord("settings.changed", "Setting", key, new { value = current[key] }, new { value }, null, null, null, "setup"));
            changedKeys.Add(key);
        }

        var state = await flow.State(ct);
        state.BusinessType = r.Type;
        if (r.Type != "Restaurant") await EnsureTemperature(ct);

        // One save covers the settings, the business type and any new Temperature group, so they
        // are stored together or not at all.
        await db.SaveChangesAsync(ct);
        // The summary uses Label, so BarAndRestaurant shows as "Bar and restaurant".
        await flow.Mark("business", SetupStepStatus.InProgress, $"{r.Name.Trim()} · {Label(r.Type)}", ct);

        // The event goes out only after the save, once, listing every changed key; when nothing
        // changed no event is sent.
        if (changedKeys.Count > 0) await events.Publish("settings.changed", new { keys = changedKeys }, ct);
    }

    /// <summary>The kind as anyone would say it - never the bare token in front of a bartender.</summary>
    public static string Label(string type) => type switch
    {
        "BarAndRestaurant" => "Bar and restaurant",
        _                  => type,
    };

    /// <summary>
    /// Creates the Temperature group, with Cold as the default and Warm, only where no group of that name exists yet.
    /// </summary>
    private async Task EnsureTemperature(CancellationToken ct)
    {
        // Matching on the name keeps a repeated save from adding a second group.
        if (await db.ModifierGroups.AnyAsync(g => g.Name == "Temperature", ct)) return;

        // MinSelect and MaxSelect of 1 mean exactly one of Cold or Warm is chosen.
        var group = new ModifierGroup { Name = "Temperature", MinSelect = 1, MaxSelect = 1, SortOrder = 10 };
        group.Options.Add(new ModifierOption { GroupId = group.Id, Name = "Cold", SortOrder = 10, IsDefault = true });
        group.Options.Add(new ModifierOption { GroupId = group.Id, Name = "Warm", SortOrder = 20 });
        db.ModifierGroups.Add(group);
    }
}
