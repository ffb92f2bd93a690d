namespace Calravex.AuditLog;

/// <summary>Who performed an audited operation.</summary>
public sealed record AuditActor
{
    /// <summary>Identifier of the user.</summary>
    public string? Id { get; init; }

    /// <summary>Display name of the user.</summary>
    public string? Name { get; init; }

    /// <summary>Actor kind, e.g. <c>User</c> or <c>Client</c>.</summary>
    public string? Type { get; init; }

    /// <summary>OAuth client/service account of the caller.</summary>
    public string? ClientId { get; init; }

    /// <summary>Company/tenant of the caller.</summary>
    public string? CompanyId { get; init; }

    /// <summary>Branch/site of the caller.</summary>
    public string? BranchId { get; init; }
}

/// <summary>Details of the request an audited operation came from.</summary>
public sealed record AuditRequestInfo
{
    /// <summary>Source IP, honouring the forwarded-for trust policy.</summary>
    public string? IpAddress { get; init; }

    /// <summary>Raw <c>User-Agent</c> header.</summary>
    public string? UserAgent { get; init; }

    /// <summary>HTTP verb.</summary>
    public string? Method { get; init; }

    /// <summary>Path base and path, with the query string only when configured.</summary>
    public string? Path { get; init; }

    /// <summary>ASP.NET Core trace identifier.</summary>
    public string? TraceId { get; init; }
}

/// <summary>Supplies the actor and request details stamped on each entry; register your own before AddAuditLog to replace it.</summary>
public interface IAuditContextAccessor
{
    /// <summary>The current actor; an empty one when there is none, never <c>null</c>.</summary>
    AuditActor GetActor();

    /// <summary>The current request; an empty one outside a request, never <c>null</c>.</summary>
    AuditRequestInfo GetRequest();
}
