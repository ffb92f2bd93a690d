/*
 * Checks how the audit context accessor turns the current HTTP context into an actor record and a
 * request record. Each test builds a fresh service provider from in-memory AuditLog settings, then
 * swaps the HttpContext on the shared IHttpContextAccessor, so each read depends only on the
 * context set last.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Calravex.AuditLog.Tests;

public sealed class ContextAccessorTests
{
    /// <summary>
    /// A null settings dictionary binds an empty section, so the defaults apply; no sink is needed
    /// because only the accessor is resolved.
    /// </summary>
    private static IServiceProvider Services(Dictionary<string, string?>? settings = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build();
        return new ServiceCollection().AddLogging().AddAuditLog(configuration).Services.BuildServiceProvider();
    }

    [Fact]
    public void Actor_comes_from_the_first_claim_present_of_each_list()
    {
        // The branch-id claim list is set blank, which is why the branchId claim signed in below
        // never reaches the expected actor.
        var services = Services(new() { ["AuditLog:Actor:BranchIdClaims"] = " " });
        var accessor = services.GetRequiredService<IAuditContextAccessor>();
        // There is no HttpContext yet, and the accessor gives an empty actor rather than throwing.
        Assert.Equal(new AuditActor(), accessor.GetActor());

        // Both sub and NameIdentifier are present, but Id comes from sub, and Name comes from
        // preferred_username rather than email, so the order of each list decides and the order of
        // the claims does not.
        services.SignIn((ClaimTypes.NameIdentifier, "u2"), ("sub", "u1"), ("email", "ann@example.test"),
            ("preferred_username", "ann"), ("company_id", "c1"), ("branchId", "b1"));
        Assert.Equal(new AuditActor { Id = "u1", Name = "ann", Type = "User", CompanyId = "c1" }, accessor.GetActor());

        // A principal with only a client claim is typed Client and has no Id.
        services.SignIn(("azp", "svc"));
        Assert.Equal(new AuditActor { Type = "Client", ClientId = "svc" }, accessor.GetActor());

        // A bare context holds an unauthenticated user, which also yields an empty actor.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext();
        Assert.Equal(new AuditActor(), accessor.GetActor());
    }

    [Theory]
    [InlineData("10.1.2.3", true, "203.0.113.9")]
    [InlineData("::ffff:192.168.0.5", true, "203.0.113.9")]
    [InlineData("8.8.8.8", true, "8.8.8.8")]
    [InlineData("10.1.2.3", false, "10.1.2.3")]
    public void Forwarded_for_is_honoured_only_from_a_private_peer_when_trusted(string peer, bool trust, string expected)
    {
        // The header's left-most entry wins only when the peer is private and the flag is on. An
        // IPv4-mapped private peer counts as private, and a public peer's header is ignored even
        // when the flag is on.
        var services = Services(new() { ["AuditLog:Actor:TrustForwardedForFromPrivateNetworks"] = trust.ToString() });
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse(peer);
        context.Request.Headers["X-Forwarded-For"] = "203.0.113.9, 10.0.0.1";
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;

        Assert.Equal(expected, services.GetRequiredService<IAuditContextAccessor>().GetRequest().IpAddress);
    }

    [Theory]
    [InlineData(false, "/app/orders")]
    [InlineData(true, "/app/orders?page=2")]
    public void Query_string_is_recorded_only_when_asked(bool record, string path)
    {
        // Path joins PathBase and Path. No RemoteIpAddress is set, so the expected record has no
        // IP.
        var services = Services(new() { ["AuditLog:Http:RecordQueryString"] = record.ToString() });
        var context = new DefaultHttpContext { TraceIdentifier = "t1" };
        context.Request.Method = "POST";
        context.Request.PathBase = "/app";
        context.Request.Path = "/orders";
        context.Request.QueryString = new QueryString("?page=2");
        context.Request.Headers.UserAgent = "curl";
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;

        Assert.Equal(new AuditRequestInfo { UserAgent = "curl", Method = "POST", Path = path, TraceId = "t1" },
            services.GetRequiredService<IAuditContextAccessor>().GetRequest());
    }
}
