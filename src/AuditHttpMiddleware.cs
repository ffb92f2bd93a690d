using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog;

/// <summary>
/// Records one <c>http</c> entry for each request whose method and path are audited (see
/// <see cref="HttpAuditOptions"/>). The rest of the pipeline runs first, so the user that
/// authentication sets later on is the actor. A failure to record never fails the request.
/// </summary>
internal sealed partial class AuditHttpMiddleware(
    RequestDelegate next,
    AuditEntryFactory factory,
    IAuditDispatcher dispatcher,
    IOptionsMonitor<AuditLogOptions> options,
    TimeProvider time,
    ILogger<AuditHttpMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        // Read per request, so a reloaded switch applies to the next one.
        var current = options.CurrentValue;
        var path = context.Request.Path.Value ?? "";
        if (!current.Enabled || !current.Http.Enabled
            || !Lists.Split(current.Http.Methods).Contains(context.Request.Method, StringComparer.OrdinalIgnoreCase)
            || Lists.Split(current.Http.IgnoredPaths).Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            await next(context);
            return;
        }

        var started = time.GetTimestamp();
        try
        {
            await next(context);
        }
        catch
        {
            // The server answers an unhandled exception with 500; the exception goes on to the app.
            await RecordAsync(context, StatusCodes.Status500InternalServerError, started);
            throw;
        }

        await RecordAsync(context, context.Response.StatusCode, started);
    }

    private async Task RecordAsync(HttpContext context, int status, long started)
    {
        var duration = time.GetElapsedTime(started);
        try
        {
            // The matched route template, e.g. "PUT /orders/{id}"; the path where no endpoint matched.
            var route = (context.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText ?? context.Request.Path.Value;
            var entry = AuditEntryFactory.Create(factory.Snapshot(), "http", $"{context.Request.Method} {route}");
            entry.StatusCode = status;
            entry.DurationMs = (long)duration.TotalMilliseconds;
            entry.Succeeded = status < 400;
            if (options.CurrentValue.Http.RecordRouteValues && context.Request.RouteValues.Count > 0)
                entry.EntityId = string.Join(",", context.Request.RouteValues.Select(v => $"{v.Key}={v.Value}"));

            // Not the request's token: an aborted request still has its entry written.
            await dispatcher.DispatchAsync([entry], CancellationToken.None);
        }
        catch (Exception ex)
        {
            LogFailed(logger, context.Request.Method, context.Request.Path.Value ?? "", ex);
        }
    }

    [LoggerMessage(EventId = 7360, Level = LogLevel.Error, Message = "Audit of request {Method} {Path} could not be recorded")]
    private static partial void LogFailed(ILogger logger, string method, string path, Exception ex);
}

/// <summary>Puts <see cref="AuditHttpMiddleware"/> first into the app's pipeline, so AddAuditLog alone captures requests.</summary>
internal sealed class AuditHttpStartupFilter : IStartupFilter
{
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
    {
        app.UseMiddleware<AuditHttpMiddleware>();
        next(app);
    };
}
