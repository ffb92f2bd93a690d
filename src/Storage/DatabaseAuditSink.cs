/*
 * Persists audit entries through a fresh AuditDbContext per call and deletes entries older than
 * the retention period. Both paths first let the table initializer create the table if needed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog.Storage;

/// <summary>The built-in database sink.</summary>
internal sealed class DatabaseAuditSink(IDbContextFactory<AuditDbContext> contexts, AuditTableInitializer table,
    IOptionsMonitor<AuditLogOptions> options, TimeProvider time) : IPrunableAuditSink
{
    public string Name => "database";

    public bool IsEnabled => options.CurrentValue.Database.Enabled;

    public async Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        await table.EnsureAsync(ct);

        await using var db = await contexts.CreateDbContextAsync(ct);
        db.AuditEntries.AddRange(entries.Select(AuditColumns.Fit));
        await db.SaveChangesAsync(ct);
    }

    public async Task<int> PruneAsync(CancellationToken ct)
    {
        var days = options.CurrentValue.Database.RetentionDays;
        // Zero or negative retention turns pruning off without touching the database.
        if (days <= 0) return 0;

        await table.EnsureAsync(ct);

        var cutoff = time.GetUtcNow().UtcDateTime.AddDays(-days);

        await using var db = await contexts.CreateDbContextAsync(ct);
        // Runs one set-based delete without loading entries and returns the number of rows
        // removed.
        return await db.AuditEntries.Where(e => e.TimestampUtc < cutoff).ExecuteDeleteAsync(ct);
    }
}
