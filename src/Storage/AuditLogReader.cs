/*
 * Reads audit entries from the database for paged listings, aggregate summaries and single
 * lookups. Each public method first awaits the table initializer, then opens a short-lived context
 * from the factory and queries without change tracking. QueryAsync and SummarizeAsync build their
 * queries through the shared Filter, so a page and its summary cover the same rows for the same
 * query. Paging is keyset-based on descending Id: a page returns the Id of its last row, and the
 * caller passes it back as Before to get the next page.
 */
using Microsoft.EntityFrameworkCore;

namespace Calravex.AuditLog.Storage;

internal sealed class AuditLogReader : IAuditLogReader
{
    private readonly IDbContextFactory<AuditDbContext> _contexts;
    private readonly AuditTableInitializer _table;

    public AuditLogReader(IDbContextFactory<AuditDbContext> contexts, AuditTableInitializer table)
    {
        _contexts = contexts;
        _table = table;
    }

    public async Task<AuditLogPage> QueryAsync(AuditLogQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        await _table.EnsureAsync(ct);
        await using var db = await _contexts.CreateDbContextAsync(ct);

        var q = Filter(db.AuditEntries.AsNoTracking(), query);
        if (query.Before is { } cursor)
            q = q.Where(e => e.Id < cursor);

        // The page size is clamped to 1..500, so 0 or a negative size becomes 1 and 1000 becomes
        // 500. One row beyond the page is fetched so that more rows can be detected without a
        // separate count query. For example, with size 50 the query takes 51, and if 51 come back
        // the extra one is dropped and hasMore is true.
        var size = Math.Clamp(query.PageSize, 1, 500);
        var rows = await q.OrderByDescending(e => e.Id).Take(size + 1).ToListAsync(ct);

        var hasMore = rows.Count > size;
        if (hasMore)
            rows.RemoveAt(rows.Count - 1);

        // Because rows are ordered by descending Id, the last row holds the smallest Id on the
        // page. Before is applied as a strict less-than, so that row is not returned again on the
        // next page. A null cursor marks the last page.
        return new AuditLogPage(rows, hasMore ? rows[^1].Id : null);
    }

    public async Task<AuditLogSummary> SummarizeAsync(
        AuditLogQuery query, int topActors = 5, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        await _table.EnsureAsync(ct);
        await using var db = await _contexts.CreateDbContextAsync(ct);

        var filtered = Filter(db.AuditEntries.AsNoTracking(), query);

        // One round-trip for the category/action/outcome counts, grouped in
        // the database instead of in memory. The action only matters for
        // data rows, so it is blanked for the other categories.
        var groups = await filtered
            .GroupBy(e => new { e.Category, Action = e.Category == "data" ? e.Action : "", e.Succeeded })
            .Select(g => new { g.Key.Category, g.Key.Action, g.Key.Succeeded, Count = g.Count() })
            .ToListAsync(ct);

        // Sums the counts of the already fetched groups that match the predicate over category,
        // action and success. It runs in memory, so each use below costs no further database
        // query.
        int Sum(Func<string, string, bool, bool> match) =>
            groups.Where(g => match(g.Category, g.Action, g.Succeeded)).Sum(g => g.Count);

        // Saves counts distinct OperationId values among data rows, so several data rows sharing
        // one operation count once, whereas Changes counts every data row.
        var dataChanges = await filtered
            .Where(e => e.Category == "data")
            .Select(e => e.OperationId)
            .Distinct()
            .CountAsync(ct);

        var actors = new List<AuditActorCount>();
        if (topActors > 0)
        {
            // Actor name/type is a further round-trip. Only the distinct
            // actor/unit pairs are selected from the database, never whole rows.
            var distinct = filtered
                .Where(e => e.ActorId != null)
                .Select(e => new
                {
                    e.ActorId,
                    // A duplicate scope on one operation would otherwise
                    // count it twice.
                    Unit = e.Category == "data"
                        ? (e.OperationId ?? "")
                        : (e.Category + ":" + e.Id)
                })
                .Distinct();

            // Each actor is scored by its number of distinct units. Entries are ordered only by
            // that count, so the order among actors with equal counts is not fixed by the query.
            var counts = await distinct
                .GroupBy(u => u.ActorId!)
                .Select(g => new { ActorId = g.Key, Count = g.Count() })
                .OrderByDescending(g => g.Count)
                .Take(topActors)
                .ToListAsync(ct);

            // Names and types come from a separate query limited to the top actor ids. When an
            // actor's rows disagree, Max picks a single value per actor.
            var ids = counts.Select(c => c.ActorId).ToList();
            var names = await filtered
                .Where(e => ids.Contains(e.ActorId))
                .GroupBy(e => e.ActorId)
                .Select(g => new
                {
                    ActorId = g.Key!,
                    Name = g.Max(e => e.ActorName),
                    Type = g.Max(e => e.ActorType)
                })
                .ToListAsync(ct);

            actors.AddRange(counts.Select(c =>
            {
                // FirstOrDefault lets an actor without a matching name row still appear, with a
                // null name and type.
                var name = names.FirstOrDefault(n => n.ActorId == c.ActorId);
                return new AuditActorCount(c.ActorId, name?.Name, name?.Type, c.Count);
            }));
        }

        // Refused counts only failed rows outside the data category. Entries is the total across
        // all groups.
        return new AuditLogSummary(
            Entries: groups.Sum(g => g.Count),
            Changes: Sum((c, _, _) => c == "data"),
            Created: Sum((c, a, _) => c == "data" && a == "created"),
            Updated: Sum((c, a, _) => c == "data" && a == "updated"),
            Deleted: Sum((c, a, _) => c == "data" && a == "deleted"),
            Saves: dataChanges,
            Events: Sum((c, _, _) => c == "event"),
            Requests: Sum((c, _, _) => c == "http"),
            Refused: Sum((c, _, ok) => c != "data" && !ok),
            TopActors: actors);
    }

    /// <summary>
    /// Each populated field adds one Where clause, so all given criteria must hold together. Null,
    /// empty or whitespace fields add no condition.
    /// </summary>
    private static IQueryable<AuditEntry> Filter(IQueryable<AuditEntry> q, AuditLogQuery query)
    {
        if (Has(query.ServiceName)) q = q.Where(e => e.ServiceName == query.ServiceName);
        if (Has(query.Category)) q = q.Where(e => e.Category == query.Category);
        if (Has(query.Action))
        {
            // A trailing dot switches to a prefix match. For example, "order." matches both
            // "order.created" and "order.deleted", while "order" matches only the exact action
            // "order".
            var action = query.Action!.Trim();
            q = action.EndsWith('.')
                ? q.Where(e => e.Action.StartsWith(action))
                : q.Where(e => e.Action == action);
        }
        if (Has(query.EntityType)) q = q.Where(e => e.EntityType == query.EntityType);
        if (Has(query.EntityId)) q = q.Where(e => e.EntityId == query.EntityId);
        if (Has(query.ActorId)) q = q.Where(e => e.ActorId == query.ActorId);
        if (Has(query.CompanyId)) q = q.Where(e => e.CompanyId == query.CompanyId);
        if (Has(query.BranchId)) q = q.Where(e => e.BranchId == query.BranchId);
        if (Has(query.TraceId)) q = q.Where(e => e.TraceId == query.TraceId);
        if (Has(query.OperationId)) q = q.Where(e => e.OperationId == query.OperationId);
        if (query.Succeeded is { } ok) q = q.Where(e => e.Succeeded == ok);
        if (query.FromUtc is { } from)
        {
            // Stored values are always UTC. A caller handing us a Local or
            // Unspecified DateTime would otherwise compare shifted instants.
            from = Utc(from);
            q = q.Where(e => e.TimestampUtc >= from);
        }
        if (query.ToUtc is { } to)
        {
            to = Utc(to);
            q = q.Where(e => e.TimestampUtc <= to);
        }
        if (Has(query.Search))
        {
            // Deliberately only the searchable text columns, evaluated in
            // the database. The change payload is a JSON blob and is never
            // scanned for a free-text search.
            var s = query.Search!.Trim().ToUpperInvariant();
            // Both the search term and the columns are upper-cased, which makes the match
            // case-insensitive whatever collation the database uses.
            q = q.Where(e =>
                (e.Description != null && e.Description.ToUpper().Contains(s)) ||
                (e.EntityName != null && e.EntityName.ToUpper().Contains(s)) ||
                (e.ActorName != null && e.ActorName.ToUpper().Contains(s)));
        }
        return q;
    }

    public async Task<AuditEntry?> GetAsync(long id, CancellationToken ct = default)
    {
        await _table.EnsureAsync(ct);
        await using var db = await _contexts.CreateDbContextAsync(ct);
        // Returns null when no row has the given id.
        return await db.AuditEntries.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, ct);
    }

    private static bool Has(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// An Unspecified value is relabelled as UTC without shifting its clock value, whereas a Local
    /// value is converted.
    /// </summary>
    private static DateTime Utc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
