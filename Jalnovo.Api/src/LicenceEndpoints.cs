/*
 * Maps the licence routes: a status read for signed-in users and, under /api/admin/licence,
 * entering a licence and starting a trial, all handled by LicenceService.
 */
using Jalnovo.Application.Setup;

namespace Jalnovo.Api.Endpoints;

public static class LicenceEndpoints
{
    public static void MapLicenceEndpoints(this WebApplication app)
    {
        // Any signed-in member reads the status. The admin routes act on it.
        app.MapGet("/api/licence", (LicenceService licences, CancellationToken ct) => licences.Status(ct)).WithTags("Licence").RequireAuthorization();

        var admin = app.MapGroup("/api/admin/licence").WithTags("Licence").RequireAuthorization();
        // Both admin routes pass false through unchanged as the service's second argument.
        admin.MapPost("/", (EnterLicenceRequest r, LicenceService licences, CancellationToken ct) => licences.Enter(r, false, ct));
        admin.MapPost("/trial", (LicenceService licences, CancellationToken ct) => licences.StartTrial(false, ct));
    }
}
