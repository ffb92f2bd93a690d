namespace Calravex.AuditLog;

/// <summary>Hands entries on to be written, buffered or immediately as the options say.</summary>
internal interface IAuditDispatcher
{
    /// <summary>Hands <paramref name="entries"/> on without blocking the caller's thread.</summary>
    ValueTask DispatchAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct);

    /// <summary>Hands <paramref name="entries"/> on for callers that cannot await.</summary>
    void Dispatch(IReadOnlyList<AuditEntry> entries);
}
