/*
 * Names two print transport modes, Real and File, as fixed numbers.
 */
namespace Jalnovo.Infrastructure;

public enum PrintTransportMode
{
    /// <summary>
    /// Explicit numbers keep each member's value even if members are reordered.
    /// </summary>
    Real = 0,
    File = 1,
}
