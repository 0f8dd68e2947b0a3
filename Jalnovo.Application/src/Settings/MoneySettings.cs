/*
 * Reads the configured money rounding rule from the stored business settings.
 */
using Jalnovo.Application.Abstractions;
using Jalnovo.Domain.Money;

namespace Jalnovo.Application.Settings;

public static class MoneySettings
{
    /// <summary>
    /// Loads the settings registry afresh on every call, then reads the "money.rounding" key as a
    /// RoundingRule.
    /// </summary>
    public static async Task<RoundingRule> Rounding(IJalnovoDb db, CancellationToken ct) =>
        (await SettingsRegistry.Load(db, ct)).Enum<RoundingRule>("money.rounding");
}
