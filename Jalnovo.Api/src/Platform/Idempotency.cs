using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Jalnovo.Application.Security;
using Jalnovo.Domain.Platform;
using Jalnovo.Infrastructure.Persistence;
using Jalnovo.Infrastructure.Platform;

namespace Jalnovo.Api.Platform;

/// <summary>
/// A write sent with an <c>Idempotency-Key</c> runs once per caller: its reply is kept (with the
/// <see cref="RedactOnReplayAttribute"/> fields blanked) and a retry with the same key gets that reply back.
/// A retry whose work ran but whose reply was lost is refused rather than run twice.
/// </summary>
public static class Idempotency
{
    public const string Header = "Idempotency-Key";

    public static async Task Run(HttpContext context, Func<Task> next)
    {
        var key = context.Request.Headers[Header].FirstOrDefault();
        var endpoint = context.GetEndpoint();
        // This runs after routing, so the endpoint is known here. A request with no key, a GET or
        // HEAD, an unmatched path or a ReadsOnly route passes straight through and nothing is
        // stored.
        if (string.IsNullOrWhiteSpace(key) || HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method)
            || endpoint is null || endpoint.Metadata.GetMetadata<ReadsOnlyAttribute>() is not null)
        {
            await next();
            return;
        }

        var services = context.RequestServices;
        var session = services.GetRequiredService<ICurrentSession>();
        // Keys are scoped to the caller, so the same key from two users makes two records. Callers
        // with neither a user nor a terminal all share "anonymous".
        var caller = session.User?.UserId.ToString() ?? session.Terminal?.TerminalId.ToString() ?? "anonymous";
        // The body is hashed and then rewound to position 0, so the route's binding reads it from
        // the start.
        context.Request.EnableBuffering();
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(context.Request.Body, context.RequestAborted));
        context.Request.Body.Position = 0;

        var db = services.GetRequiredService<JalnovoDbContext>();
        var set = db.Set<IdempotencyRecord>();
        var record = await set.AsNoTracking().FirstOrDefaultAsync(r => r.Key == key && r.Caller == caller, context.RequestAborted);
        if (record is not null)
        {
            // The same key with a different body gets 409, and nothing runs.
            if (record.RequestHash != hash)
                await Refuse(context, "This Idempotency-Key was used for another request.", "idempotency_key_reused");
            else if (record.Completed)
            {
                context.Response.StatusCode = record.ResponseStatus;
                if (record.ResponseContentType is { } type) context.Response.ContentType = type;
                await context.Response.WriteAsync(record.ResponseBody ?? "");
            }
            else
                await Refuse(context, "This request is running or already ran. Reload to see its result.", "idempotency_in_progress");
            return;
        }

        record = new IdempotencyRecord
        {
            Key = key, Caller = caller, Endpoint = $"{context.Request.Method} {context.Request.Path}", RequestHash = hash,
            CreatedAt = services.GetRequiredService<TimeProvider>().GetUtcNow(),
        };
        set.Add(record);
        // The record is saved before the route runs. A retry that arrives in the meantime finds it
        // unfinished and is refused rather than run twice.
        await db.SaveChangesAsync(context.RequestAborted);
        db.Entry(record).State = EntityState.Detached;
        // After the route, record.Ran is read back from this same instance.
        services.GetRequiredService<IdempotencyMark>().Record = record;

        var body = context.Response.Body;
        using var buffer = new MemoryStream();
        context.Response.Body = buffer;
        // The later delete and update use their own scope and CancellationToken.None, so they
        // still happen after the client has gone.
        using var scope = services.GetRequiredService<IServiceScopeFactory>().CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<JalnovoDbContext>();
        Task Forget() => store.Set<IdempotencyRecord>().Where(r => r.Id == record.Id).ExecuteDeleteAsync(CancellationToken.None);
        try
        {
            await next();
        }
        catch when (!record.Ran)
        {
            // A refusal thrown on its way to the error mapping failed like any other reply.
            await Forget();
            throw;
        }
        finally
        {
            // The original body is restored even on a throw, so the outer error handler writes to
            // the real response.
            context.Response.Body = body;
        }
        buffer.Position = 0;
        await buffer.CopyToAsync(body, context.RequestAborted);

        // A reply that failed leaves nothing to replay: the retry runs the request again, unless its work ran.
        var status = context.Response.StatusCode;
        // For example, a 422 before the work ran deletes the record, so the retry runs again. A
        // 500 after the work ran is stored and replayed.
        if (status >= 400 && !record.Ran)
        {
            await Forget();
            return;
        }
        var text = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
        var redact = endpoint.Metadata.GetMetadata<RedactOnReplayAttribute>()?.Fields ?? [];
        await store.Set<IdempotencyRecord>().Where(r => r.Id == record.Id).ExecuteUpdateAsync(s => s
            .SetProperty(r => r.Completed, true)
            .SetProperty(r => r.ResponseStatus, status)
            .SetProperty(r => r.ResponseContentType, context.Response.ContentType)
            .SetProperty(r => r.ResponseBody, Redact(text, redact)), CancellationToken.None);
    }

    /// <summary>The JSON reply with the named top-level fields blanked (matched ignoring case).</summary>
    private static string Redact(string json, IReadOnlyList<string> fields)
    {
        if (fields.Count == 0 || string.IsNullOrWhiteSpace(json)) return json;
        try
        {
            // Only a top-level JSON object is redacted. Other JSON is kept as it is, and invalid
            // JSON falls to the catch and is kept too. Blanked fields stay in the reply as null.
            if (JsonNode.Parse(json) is not JsonObject reply) return json;
            foreach (var name in reply.Select(p => p.Key).Where(k => fields.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
                reply[name] = null;
            return reply.ToJsonString();
        }
        catch (System.Text.Json.JsonException) { return json; }
    }

    private static Task Refuse(HttpContext context, string message, string code)
    {
        context.Response.StatusCode = StatusCodes.Status409Conflict;
        return context.Response.WriteAsJsonAsync(new { error = message, code });
    }
}
