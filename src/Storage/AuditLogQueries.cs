namespace Calravex.AuditLog.Storage;

/// <summary>What the audit screens filter by.</summary>
public sealed class AuditLogQuery
{
    public string? ServiceName { get; set; }
    public string? Category { get; set; }
    public string? Action { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? ActorId { get; set; }
    public string? CompanyId { get; set; }
    public string? BranchId { get; set; }
    public string? TraceId { get; set; }
    public string? OperationId { get; set; }

    /// <summary>
    /// It is nullable, so leaving it unset is kept distinct from asking only for false.
    /// </summary>
    public bool? Succeeded { get; set; }

    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }

    public string? Search { get; set; }

    /// <summary>Keyset-page boundary in id — entries with an id below this come next. Newest-first,
    /// so a fresh page (none yet) shows the latest entries.</summary>
    public long? Before { get; set; }

    /// <summary>
    /// To walk the feed newest-first, pass each page's NextBefore back in as Before. That fetches
    /// the following PageSize entries.
    /// </summary>
    public int PageSize { get; set; } = 50;
}

/// <summary>A page of the newest-first feed, plus the boundary id to fetch the rest.</summary>
public sealed record AuditLogPage(IReadOnlyList<AuditEntry> Items, long? NextBefore);

/// <summary>The dashboard's handful of headline counts.</summary>
public sealed record AuditLogSummary(
    int Entries,
    int Changes,
    int Created,
    int Updated,
    int Deleted,
    int Saves,
    int Events,
    int Requests,
    int Refused,
    IReadOnlyList<AuditActorCount> TopActors);

public sealed record AuditActorCount(string? ActorId, string? ActorName, string? ActorType, int Count);
