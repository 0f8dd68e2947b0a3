/*
 * Reads name, logo and currency from the lowest-Id settings row, untracked; with no row it returns
 * an empty name, no logo and KES.
 */
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Abstractions;

namespace Jalnovo.Application.Settings;

/// <summary>The business's identity (name, logo and currency).</summary>
public sealed record BrandDto(string Name, Guid? LogoFileId, string Currency);

/// <summary>Reads the settings singleton's identity fields.</summary>
public sealed class GetBrand(IJalnovoDb db)
{
    public async Task<BrandDto> Execute(CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking()
            .OrderBy(s => s.Id)
            .FirstOrDefaultAsync(ct);

        // The web logo file wins over the original whenever it is set.
        return settings is null
            ? new BrandDto("", null, "KES")
            : new BrandDto(settings.Name, settings.LogoWebFileId ?? settings.LogoFileId, settings.Currency);
    }
}
