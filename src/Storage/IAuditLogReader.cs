namespace Calravex.AuditLog.Storage;

/// <summary>Reads the entries the database sink stored; registered by <see cref="AuditLogBuilder.UseDatabase(Action{Microsoft.EntityFrameworkCore.DbContextOptionsBuilder})"/>.</summary>
public interface IAuditLogReader
{
    /// <summary>A newest-first page of the entries that match <paramref name="query"/>.</summary>
    Task<AuditLogPage> QueryAsync(AuditLogQuery query, CancellationToken ct = default);

    /// <summary>The headline counts of the matching entries and their <paramref name="topActors"/> busiest actors.</summary>
    Task<AuditLogSummary> SummarizeAsync(AuditLogQuery query, int topActors = 5, CancellationToken ct = default);

    /// <summary>One entry by its <see cref="AuditEntry.Id"/>, or <c>null</c>.</summary>
    Task<AuditEntry?> GetAsync(long id, CancellationToken ct = default);
}
