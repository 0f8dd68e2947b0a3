/*
 * Returns the printers table, running the shared printer admin permission check first and then
 * loading every printer's row.
 */
using Jalnovo.Application.Printers;

namespace Jalnovo.Application.Printers;

/// <summary>The management printers table.</summary>
public sealed class ListPrinters
{
    private readonly PrinterAdmin _admin;

    public ListPrinters(PrinterAdmin admin) => _admin = admin;

    public async Task<IReadOnlyList<PrinterRow>> Execute(CancellationToken ct)
    {
        await _admin.Require(ct);
        // Passing null as the id filter returns every printer, ordered by name, rather than a
        // single one.
        return await _admin.Rows(null, ct);
    }
}
