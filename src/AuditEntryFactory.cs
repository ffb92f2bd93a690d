using Microsoft.Extensions.Options;

namespace Calravex.AuditLog;

/// <summary>Who acted, from which request, when and in which service - captured once per audited operation.</summary>
internal sealed record AuditSnapshot(AuditActor Actor, AuditRequestInfo Request, DateTime AtUtc, string ServiceName);

/// <summary>Captures the current audit context and builds entries from it.</summary>
internal sealed class AuditEntryFactory(
    IAuditContextAccessor context,
    IOptionsMonitor<AuditLogOptions> options,
    TimeProvider time)
{
    /// <summary>Captures actor, request, time and service name; <paramref name="actor"/> overrides the resolved actor.</summary>
    public AuditSnapshot Snapshot(AuditActor? actor = null) =>
        new(actor ?? context.GetActor(), context.GetRequest(), time.GetUtcNow().UtcDateTime, ServiceNames.Resolve(options.CurrentValue));

    /// <summary>Creates an entry carrying the snapshot's actor and request details.</summary>
    public static AuditEntry Create(AuditSnapshot snapshot, string category, string action) => new()
    {
        TimestampUtc = snapshot.AtUtc,
        ServiceName = snapshot.ServiceName,
        Category = category,
        Action = action,
        ActorId = snapshot.Actor.Id,
        ActorName = snapshot.Actor.Name,
        ActorType = snapshot.Actor.Type,
        ClientId = snapshot.Actor.ClientId,
        CompanyId = snapshot.Actor.CompanyId,
        BranchId = snapshot.Actor.BranchId,
        IpAddress = snapshot.Request.IpAddress,
        UserAgent = snapshot.Request.UserAgent,
        HttpMethod = snapshot.Request.Method,
        Path = snapshot.Request.Path,
        TraceId = snapshot.Request.TraceId
    };
}
