using Jalnovo.Application.Printing;

namespace Jalnovo.Application.Printers;

// An address that fails validation, or a printer that cannot be
// reached, is reported back to the owner rather than thrown.
public sealed class CheckPrinter(
    PrinterAdmin admin, IPrinterChecker checker)
{
    /// <summary>
    /// Only a transport failure or a domain failure is turned into a result; any other exception
    /// still propagates.
    /// </summary>
    public async Task<CheckResult> Execute(
        CheckPrinterRequest request, CancellationToken ct)
    {
        // The grant is not kept: a check changes nothing and is not audited.
        await admin.Require(ct);
        string valid;
        try
        {
            // The address is normalised before the check, so the printer is reached at the address
            // a save would store.
            valid = await admin.ValidAddress(
                request.ConnectionMode, request.Address,
                request.OwningTerminalId, ct);
        }
        catch (Domain.Common.DomainException error)
        {
            return new CheckResult(false, error.Message);
        }
        try
        {
            await checker.Check(
                request.ConnectionMode, valid,
                request.OwningTerminalId, ct);
            return new CheckResult(true, "Reachable");
        }
        catch (PrinterTransportException error)
        {
            return new CheckResult(false, error.Message);
        }
    }
}
