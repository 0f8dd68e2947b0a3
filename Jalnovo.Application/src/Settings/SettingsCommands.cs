/*
 * Backs the settings editor over the first business-settings row: read it, save changes to it, and
 * list their history. Each entry point requires settings.manage and passes the request's approval
 * token, so a supervisor's approval can stand in. A save validates every raw value through
 * SettingsView.Check, refuses a stale row version, writes and audits only the values that really
 * change, and saves and publishes one settings.changed event only when something did. With no row
 * stored, a read shows the registry defaults at version 0.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Common;
using Jalnovo.Application.Events;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Settings;

namespace Jalnovo.Application.Settings;

/// <summary>Changed values, against the version the editor was showing.</summary>
public sealed record UpdateSettingsRequest(long Version, Dictionary<string, JsonElement> Values);

/// <summary>One saved change of a setting: its value before and after, as JSON.</summary>
public sealed record SettingChangeDto(DateTimeOffset At, string Who, string Key, string? Old, string? New);

/// <summary>The settings editor's view. Settings are administration: settings.manage first.</summary>
public sealed class GetSettings(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IApprovalTokenSource approval)
{
    public async Task<SettingsDto> Execute(CancellationToken ct)
    {
        await permissions.Require(session.RequireUser(), "settings.manage", approval.ApprovalToken, ct);
        // The row is ordered by Id, so the same row is read each time if more than one exists.
        var row = await db.BusinessSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        // The web logo file is preferred, with the other logo file used when it is absent.
        return SettingsView.Of(row?.RowVersion ?? 0, SettingsRegistry.Read(row), row?.LogoWebFileId ?? row?.LogoFileId);
    }
}

/// <summary>Saves the changed settings in one go: each value checked, each real change audited, then one
/// settings.changed event naming the keys.</summary>
public sealed class UpdateSettings(IJalnovoDb db, ICurrentSession session, IPermissionService permissions,
    IApprovalTokenSource approval, IAuditLog audit, IPosEvents events)
{
    public async Task<SettingsDto> Execute(UpdateSettingsRequest request, CancellationToken ct)
    {
        var grant = await permissions.Require(session.RequireUser(), "settings.manage", approval.ApprovalToken, ct);
        // Checked before any loading, so every bad key is refused at once, under its own key.
        var clean = SettingsView.Check(request.Values);

        var row = await db.BusinessSettings.OrderBy(s => s.Id).FirstOrDefaultAsync(ct);
        // With no row yet, the save creates one.
        if (row is null) { row = new BusinessSettings(); db.BusinessSettings.Add(row); }
        if (row.RowVersion != request.Version)
            throw new ConflictException("Someone else changed the settings. Reload them and try again.", "settings_changed");

        var current = SettingsRegistry.Read(row);
        var saved = new List<string>();
        foreach (var (key, value) in clean)
        {
            // Unchanged values are skipped, so resubmitting the editor as loaded writes, audits
            // and publishes nothing.
            if (SettingValues.Same(current[key], value)) continue;
            SettingsRegistry.Write(row, key, value!);
            audit.Write(new AuditRecord("settings.changed", "Setting", key, new { value = current[key] }, new { value }, grant.ApprovedByUserId));
            saved.Add(key);
        }
        // With nothing changed there is no save and no event, and the returned version stays the
        // same.
        if (saved.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            await events.Publish("settings.changed", new { keys = saved }, ct);
        }
        // The returned version is the row's own after the save, for the editor's next save.
        return SettingsView.Of(row.RowVersion, SettingsRegistry.Read(row), row.LogoWebFileId ?? row.LogoFileId);
    }
}

/// <summary>The latest saved setting changes, newest first.</summary>
public sealed class SettingsHistory(IJalnovoDb db, ICurrentSession session, IPermissionService permissions, IApprovalTokenSource approval)
{
    public async Task<IReadOnlyList<SettingChangeDto>> Execute(CancellationToken ct)
    {
        await permissions.Require(session.RequireUser(), "settings.manage", approval.ApprovalToken, ct);
        // Logo changes are listed alongside value changes. EntityId is the setting key, and the
        // old and new JSON are passed on as stored.
        var rows = await db.AuditEntries.AsNoTracking()
            .Where(a => a.Action == "settings.changed" || a.Action == "settings.logo_changed")
            .OrderByDescending(a => a.At).Take(200)
            .Select(a => new { a.At, a.Actor, a.EntityId, a.OldValueJson, a.NewValueJson,
                Name = db.Users.Where(u => u.Id == a.UserId).Select(u => u.Name).FirstOrDefault() })
            .ToListAsync(ct);
        return rows.Select(a => new SettingChangeDto(a.At, a.Name ?? a.Actor ?? "?", a.EntityId ?? "", a.OldValueJson, a.NewValueJson)).ToList();
    }
}
