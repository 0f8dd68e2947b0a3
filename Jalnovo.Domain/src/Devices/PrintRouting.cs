/*
 * Builds a one-line preview of where a terminal's bill and dispense slip print, naming "no printer
 * set" when either printer is null.
 */
namespace Jalnovo.Domain.Devices;

public static class PrintRouting
{
    /// <summary>Where a terminal's bill and dispense slip print.</summary>
    public static string Preview(
        string terminal, string? receiptPrinter, string dispenseHeader, string? dispensePrinter) =>
        $"Print on {terminal}: 1. Bill → {receiptPrinter ?? "no printer set"} · " +
        $"2. Dispense slip \"{dispenseHeader}\" → {dispensePrinter ?? "no printer set"}";
}
