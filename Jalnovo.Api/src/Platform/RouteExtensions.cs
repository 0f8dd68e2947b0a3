using Jalnovo.Application.Setup;

namespace Jalnovo.Api.Platform;

/// <summary>Marks a write that must not be stored for replay: it writes nothing a retry could repeat,
/// or it replaces the database the replay record would live in.</summary>
public sealed class ReadsOnlyAttribute : Attribute;

/// <summary>Fields blanked in the reply stored for replay: a secret is shown once, never again.</summary>
public sealed class RedactOnReplayAttribute(string[] fields) : Attribute
{
    public IReadOnlyList<string> Fields { get; } = fields;
}

public static class RouteExtensions
{
    /// <summary>Refuses the group's routes while the licence says the feature waits for a key.</summary>
    public static RouteGroupBuilder RequiresLicence(this RouteGroupBuilder group, LicensedFeature feature)
    {
        group.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            await http.RequestServices.GetRequiredService<LicenceService>().Require(feature, http.RequestAborted);
            return await next(context);
        });
        return group;
    }

    public static RouteHandlerBuilder ReadsOnly(this RouteHandlerBuilder route) => route.WithMetadata(new ReadsOnlyAttribute());

    public static RouteHandlerBuilder RedactOnReplay(this RouteHandlerBuilder route, params string[] fields) =>
        route.WithMetadata(new RedactOnReplayAttribute(fields));
}
