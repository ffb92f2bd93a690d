namespace Calravex.AuditLog;

/// <summary>
/// Configuration for audit logging. Lives under the <c>AuditLog</c> configuration section and is
/// read by the persisted sinks.
/// </summary>
public sealed class AuditLogOptions
{
    /// <summary>Configuration section name.</summary>
    public const string SectionName = "AuditLog";

    /// <summary>Master switch. When <c>false</c>, no data-change or HTTP audit records are written.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Logical service/application name stored on every audit entry.</summary>
    public string? ServiceName { get; set; }

    /// <summary>How entries leave the app that created them. Default <see cref="AuditWriteMode.Buffered"/>.</summary>
    public AuditWriteMode WriteMode { get; set; }

    /// <summary>Maximum entries held in memory awaiting write (at least 100); producers wait while it is full.</summary>
    public int QueueCapacity { get; set; } = 10000;

    /// <summary>Maximum entries flushed per database round-trip.</summary>
    public int BatchSize { get; set; } = 200;

    /// <summary>Data-change (EF Core) audit behaviour.</summary>
    public DataChangeAuditOptions DataChanges { get; set; } = new();

    /// <summary>HTTP audit behaviour.</summary>
    public HttpAuditOptions Http { get; set; } = new();

    /// <summary>How the actor is identified from the <see cref="System.Security.Claims.ClaimsPrincipal"/>.</summary>
    public AuditActorOptions Actor { get; set; } = new();

    /// <summary>Database sink (enabled by default).</summary>
    public DatabaseSinkOptions Database { get; set; } = new();

    /// <summary>Rolling JSON-lines file sink.</summary>
    public FileSinkOptions File { get; set; } = new();

    /// <summary>Logger sink (off by default).</summary>
    public LoggerSinkOptions Logger { get; set; } = new();
}

/// <summary>
/// How entries leave the app that created them.
/// <list type="bullet">
/// <item><see cref="Buffered"/> - entries queue in memory and a background task writes them in batches.
/// Fastest, and requests never wait for the database, but the newest entries are lost if the process
/// dies before they are written.</item>
/// <item><see cref="Immediate"/> - each entry is written before the request/save returns. Nothing is
/// lost even on a crash, at the cost of latency.</item>
/// </list>
/// </summary>
public enum AuditWriteMode
{
    /// <summary>Queue in memory and write from a background task (default).</summary>
    Buffered,

    /// <summary>Write synchronously before returning.</summary>
    Immediate
}

/// <summary>
/// Data-change (EF Core) audit settings. Comma-separated strings so any of the Microsoft configuration
/// sources can supply them.
/// </summary>
public sealed class DataChangeAuditOptions
{
    /// <summary>Turn data-change auditing on or off independently of the rest.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Entity type names never audited. Leave blank to audit everything.</summary>
    public string? IgnoredEntities { get; set; } = "";

    /// <summary>Properties to omit, written as <c>Type.Property</c> or just <c>Property</c>.</summary>
    public string? IgnoredProperties { get; set; } = "";

    /// <summary>Properties whose values are replaced with <c>*****</c>, written as <c>Type.Property</c> or just <c>Property</c>.</summary>
    public string? MaskedProperties { get; set; } = "";

    /// <summary>Mask authentication secrets in addition to <see cref="MaskedProperties"/>.</summary>
    public bool UseDefaultMasks { get; set; } = true;

    /// <summary>Property names shown alongside a modified row for context, e.g. <c>UserName, Email</c>. Ignored when blank.</summary>
    public string? NameProperties { get; set; } = "";

    /// <summary>Values longer than this are truncated before being stored.</summary>
    public int MaxValueLength { get; set; } = 2000;

    /// <summary>Record an update even when no audited property actually changed value.</summary>
    public bool RecordUnchangedUpdates { get; set; }

    /// <summary>
    /// For bulk <c>ExecuteUpdate</c>/<c>ExecuteDelete</c> (which bypass change tracking), fetch the original
    /// values of the affected rows before the operation. Costs one extra query per statement.
    /// </summary>
    public bool LoadOriginalValuesWhenUnknown { get; set; } = true;
}

/// <summary>HTTP request/response audit settings.</summary>
public sealed class HttpAuditOptions
{
    /// <summary>Turn HTTP auditing on or off on its own.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>HTTP methods to audit, comma-separated upper case.</summary>
    public string Methods { get; set; } = "POST,PUT,PATCH,DELETE";

    /// <summary>
    /// Request paths never audited (prefix match, case-insensitive). Defaults exclude the
    /// observability, API-docs and metrics surfaces so health checks, OpenAPI polling and Prometheus
    /// scrapes do not fill the log.
    /// </summary>
    public string IgnoredPaths { get; set; } = "/health,/swagger,/metrics";

    /// <summary>Record the incoming route values (e.g. id) with each entry.</summary>
    public bool RecordRouteValues { get; set; } = true;

    /// <summary>Record the request query string.</summary>
    public bool RecordQueryString { get; set; }
}

/// <summary>How <see cref="IAuditContextAccessor"/> reads the acting user from the request.</summary>
public sealed class AuditActorOptions
{
    /// <summary>Claim types that identify the user, first match wins.</summary>
    public string IdClaims { get; set; } =
        "sub,http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

    /// <summary>Claim types that hold a display name, first match wins.</summary>
    public string NameClaims { get; set; } =
        "name,preferred_username,unique_name,http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name,email,http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";

    /// <summary>Optional OAuth client/audience claim for service-account callers.</summary>
    public string? ClientIdClaims { get; set; } =
        "client_id,azp";

    /// <summary>Claim types that identify the caller's company/tenant. Blank disables company capture.</summary>
    public string? CompanyIdClaims { get; set; } =
        "companyId,company_id";

    /// <summary>Claim types that identify the caller's branch/site.</summary>
    public string? BranchIdClaims { get; set; } =
        "branchId,branch_id";

    /// <summary>
    /// Honour the <c>X-Forwarded-For</c> header only when the direct peer is a private network
    /// (loopback, RFC1918 IPv4, link-local, or any IPv6). When <c>false</c>, <c>X-Forwarded-For</c>
    /// is ignored and the direct <c>RemoteIpAddress</c> is always recorded; use this only when the
    /// app is directly internet-facing and no trusted proxy can set or spoof the header.
    /// </summary>
    public bool TrustForwardedForFromPrivateNetworks { get; set; } = true;
}

/// <summary>Database sink options.</summary>
public sealed class DatabaseSinkOptions
{
    /// <summary>Turn the database sink on or off.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Optional schema for the audit table. Blank uses the provider default.</summary>
    public string? Schema { get; set; }

    /// <summary>Audit table name.</summary>
    public string Table { get; set; } = "AuditLogs";

    /// <summary>Create the table on first use.</summary>
    public bool AutoCreateTable { get; set; } = true;

    /// <summary>
    /// Delete entries older than this many days once a day. <c>0</c> keeps audit history forever, which
    /// regulated environments generally require - only set this when your retention
    /// policy explicitly permits deleting older audit data.
    /// </summary>
    public int RetentionDays { get; set; }
}

/// <summary>Rolling JSON-lines file sink options.</summary>
public sealed class FileSinkOptions
{
    /// <summary>Turn the file sink on or off.</summary>
    public bool Enabled { get; set; }

    /// <summary>Directory for the daily audit files.</summary>
    public string Directory { get; set; } = "audit-logs";

    /// <summary>Remove files older than this many days each day. <c>0</c> keeps them indefinitely.</summary>
    public int RetainedDays { get; set; }
}

/// <summary>Logger sink options.</summary>
public sealed class LoggerSinkOptions
{
    /// <summary>Mirror each entry to <see cref="Microsoft.Extensions.Logging.ILogger"/> as a structured log event.</summary>
    public bool Enabled { get; set; }
}
