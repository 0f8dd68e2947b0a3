using Jalnovo.Domain.Common;

namespace Jalnovo.Domain.People;

/// <summary>
/// The PIN rules: a PIN is 4–6 digits, and a weak PIN — the same digit all
/// over, or a run going up or down — can be refused. Pure functions —
/// the rule is testable without a database.
/// </summary>
public static class Pin
{
    /// <summary>PIN length bounds (the column is varchar(6)).</summary>
    public const int MinLength = 4;
    /// <summary>Maximum PIN length, see <see cref="MinLength"/>.</summary>
    public const int MaxLength = 6;

    /// <summary>True when <paramref name="pin"/> is 4–6 ASCII digits.</summary>
    public static bool IsWellFormed(string pin) =>
        pin.Length is >= MinLength and <= MaxLength && pin.All(char.IsAsciiDigit);

    /// <summary>
    /// This checks only length and digits. A weak PIN like 1111 passes, and IsTooSimple is a
    /// separate check.
    /// </summary>
    public static void EnsureValid(string pin)
    {
        if (!IsWellFormed(pin))
            throw new DomainException($"A PIN must be {MinLength} to {MaxLength} digits.");
    }

    /// <summary>
    /// True when the PIN is too simple: every digit identical (0000),
    /// or an ascending/descending run (1234, 4321).
    /// </summary>
    public static bool IsTooSimple(string pin)
    {
        // Strings shorter than 2 can't form a run, so they count as too simple.
        if (pin.Length < 2) return true;
        if (pin.All(c => c == pin[0])) return true;
        // Runs are measured by character code difference, so digits don't wrap: 8901 is not a run,
        // while 6789 and 9876 are.
        return Sequential(1) || Sequential(-1);

        bool Sequential(int step)
        {
            for (var i = 1; i < pin.Length; i++)
                if (pin[i] - pin[i - 1] != step) return false;
            return true;
        }
    }
}
