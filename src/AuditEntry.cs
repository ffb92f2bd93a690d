namespace Calravex.AuditLog;

/// <summary>
/// Immutable view of one persisted audit record.
/// <para>
/// A single entry carries both kinds of audit data once it is stored: the data-change details
/// (<see cref="Changes"/>) and the HTTP request context
/// (<see cref="HttpMethod"/>, <see cref="Path"/>, <see cref="StatusCode"/>, <see cref="IpAddress"/>).
/// Programmatic entries leave the HTTP context empty.
/// </para>
/// </summary>
public sealed class AuditEntry
{
    /// <summary>
    /// Returns an independent entry that can be changed and stored separately from this one. Apart
    /// from the two collections, every member is a value or an immutable string, so the shallow
    /// clone below is enough for them.
    /// </summary>
    internal AuditEntry Copy()
    {
        // MemberwiseClone alone would leave the copy sharing the Changes list and the Metadata
        // dictionary, so an edit to one would show up in the other. The next lines replace both.
        var copy = (AuditEntry)MemberwiseClone();
        // A zero Id means the entry has not been stored yet, so the copy gets its own Id from
        // whichever sink keeps it. EventId is kept, so every copy of the event correlates on the
        // same value.
        copy.Id = 0;
        // This builds a new list holding the same items; the AuditPropertyChange elements
        // themselves are not cloned.
        copy.Changes = [.. Changes];
        // A dictionary built this way uses the default ordinal, case-sensitive string comparer,
        // not whatever comparer the source dictionary used.
        copy.Metadata = new Dictionary<string, string>(Metadata);
        return copy;
    }

    /// <summary>Identifier assigned by the sink; <c>0</c> until the entry has been stored.</summary>
    public long Id { get; set; }

    /// <summary>
    /// Unique identity generated when the event is created. Unlike <see cref="Id"/>, which is a
    /// storage detail, this stays stable wherever the record goes, so it is what two services
    /// correlate on.
    /// </summary>
    public Guid EventId { get; set; } = Guid.NewGuid();

    /// <summary>When the event occurred (UTC).</summary>
    public DateTime TimestampUtc { get; set; }

    /// <summary>Logical service that recorded the event.</summary>
    public string ServiceName { get; set; } = "";

    /// <summary>Broad classification: <c>data-change</c>, <c>http</c> or <c>event</c>.</summary>
    public string Category { get; set; } = "event";

    /// <summary>
    /// What happened, in <c>entity.operation</c> form for data changes (e.g. <c>User.Update</c>) or the
    /// programmer-chosen name for explicit events (e.g. <c>OrderCreated</c>).
    /// </summary>
    public string Action { get; set; } = "";

    /// <summary>Whether the audited operation succeeded; <c>false</c> records a failed attempt.</summary>
    public bool Succeeded { get; set; } = true;

    /// <summary>CLR type name of the affected entity; <c>null</c> for events that are not about one entity.</summary>
    public string? EntityType { get; set; }

    /// <summary>Database table of the affected entity.</summary>
    public string? TableName { get; set; }

    /// <summary>Key of the affected entity, incoming route values for HTTP events.</summary>
    public string? EntityId { get; set; }

    /// <summary>Best-effort display name of the affected entity.</summary>
    public string? EntityName { get; set; }

    /// <summary>The description the calling code provided, or <c>null</c> if it provided none.</summary>
    public string? Description { get; set; }

    /// <summary>
    /// Audited property changes. Empty for events that do not modify data; populated for entity-change
    /// entries (which retain one <see cref="AuditPropertyChange"/> per modified column) and may carry
    /// caller-supplied changes for explicit events.
    /// </summary>
    public List<AuditPropertyChange> Changes { get; set; } = [];

    /// <summary>Identifier of the acting user, resolved through the configured claim names.</summary>
    public string? ActorId { get; set; }

    /// <summary>Display name of the acting user.</summary>
    public string? ActorName { get; set; }

    /// <summary>Actor kind, e.g. <c>User</c> or <c>Client</c>.</summary>
    public string? ActorType { get; set; }

    /// <summary>OAuth client/service account of the caller.</summary>
    public string? ClientId { get; set; }

    /// <summary>Caller-resolved tenant that owns the audited data, if configured.</summary>
    public string? CompanyId { get; set; }

    /// <summary>Caller-resolved branch/site inside <see cref="CompanyId"/>, if configured.</summary>
    public string? BranchId { get; set; }

    /// <summary>Source IP, honouring the configured forwarded-for trust policy.</summary>
    public string? IpAddress { get; set; }

    /// <summary>Raw <c>User-Agent</c> header.</summary>
    public string? UserAgent { get; set; }

    /// <summary>HTTP verb of the request that triggered the event.</summary>
    public string? HttpMethod { get; set; }

    /// <summary>Request path of the event; no query string unless configured.</summary>
    public string? Path { get; set; }

    /// <summary>HTTP response status code; only populated for HTTP entries and failed events.</summary>
    public int? StatusCode { get; set; }

    /// <summary>Elapsed handling time in milliseconds; only populated for HTTP entries.</summary>
    public long? DurationMs { get; set; }

    /// <summary>ASP.NET Core trace identifier of the request.</summary>
    public string? TraceId { get; set; }

    /// <summary>
    /// Shared identifier of the business operation. Unlike <see cref="TraceId"/>, it survives crossing
    /// service boundaries, so events recorded by different services for the same operation carry the
    /// same operation id.
    /// </summary>
    public string? OperationId { get; set; }

    /// <summary>Additional context: the caller's event metadata, and for entity changes the snapshot at that moment.</summary>
    public Dictionary<string, string> Metadata { get; set; } = [];
}
