/*
 * Runs a minimal web app on the test server with auditing in immediate mode and a memory sink,
 * then sends requests and checks the recorded http entries. A manual clock injected as
 * TimeProvider lets an endpoint move time by a fixed step, so the recorded duration is exact.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Calravex.AuditLog.Tests;

public sealed class HttpTests
{
    /// <summary>An app that calls AddAuditLog and signs the caller in from an X-User header later in its pipeline.</summary>
    private static async Task<WebApplication> StartAsync(ManualClock clock, Dictionary<string, string?>? settings = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        builder.WebHost.UseTestServer();
        // Immediate mode is added before the per-test settings, so a test setting for the same key
        // would win.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["AuditLog:WriteMode"] = "Immediate" });
        builder.Configuration.AddInMemoryCollection(settings ?? []);
        builder.Services.AddSingleton<TimeProvider>(clock);
        builder.Services.AddAuditLog(builder.Configuration).AddSink<MemorySink>();

        var app = builder.Build();
        app.Use((context, next) =>
        {
            if (context.Request.Headers["X-User"] is [{ } user])
                context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", user)], "test"));
            return next(context);
        });
        app.MapPut("/orders/{id}", (int id) =>
        {
            // Moving the clock inside the endpoint makes the recorded duration exactly 1500 ms.
            clock.Now = clock.Now.AddMilliseconds(1500);
            return Results.NoContent();
        });
        // Throws instead of returning, to show that a failed request is still recorded.
        app.MapPost("/orders", IResult () => throw new InvalidOperationException("boom"));
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task Request_is_recorded_with_status_duration_route_values_and_the_signed_in_user()
    {
        await using var app = await StartAsync(new ManualClock());
        using var request = new HttpRequestMessage(HttpMethod.Put, "/orders/7") { Headers = { { "X-User", "ann" } } };
        Assert.Equal(HttpStatusCode.NoContent, (await app.GetTestClient().SendAsync(request)).StatusCode);

        var e = Assert.Single(app.Entries());
        // Action uses the route template rather than the sent path, and the route values fill
        // EntityId as name=value.
        Assert.Equal(("http", "PUT /orders/{id}", 204, 1500L, true), (e.Category, e.Action, e.StatusCode, e.DurationMs, e.Succeeded));
        // The actor is the user that the middleware signs in further down the pipeline, so the
        // actor is read after the pipeline has run.
        Assert.Equal(("id=7", "ann", "User", "PUT", "/orders/7"), (e.EntityId, e.ActorId, e.ActorType, e.HttpMethod, e.Path));
    }

    [Theory]
    [InlineData("GET", "/orders/7", true)]
    [InlineData("POST", "/HEALTH/live", true)]
    [InlineData("PUT", "/orders/7", false)]
    public async Task Request_is_skipped_for_unlisted_methods_ignored_paths_and_when_switched_off(string method, string path, bool enabled)
    {
        // Enabled stays on for the first two rows, so those are skipped because of the method and
        // the ignored path; the third row is switched off.
        await using var app = await StartAsync(new ManualClock(), new() { ["AuditLog:Http:Enabled"] = enabled.ToString() });
        await app.GetTestClient().SendAsync(new HttpRequestMessage(new HttpMethod(method), path));

        Assert.Empty(app.Entries());
    }

    [Fact]
    public async Task Throwing_endpoint_is_recorded_as_failed_and_the_exception_goes_on()
    {
        await using var app = await StartAsync(new ManualClock());
        // The test server passes the endpoint's exception on to the client call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.GetTestClient().PostAsync("/orders", null));

        var e = Assert.Single(app.Entries());
        // The request is still recorded, as a 500 that did not succeed.
        Assert.Equal(("POST /orders", 500, false), (e.Action, e.StatusCode, e.Succeeded));
    }
}
