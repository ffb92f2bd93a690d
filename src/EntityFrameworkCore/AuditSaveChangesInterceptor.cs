using System.Data.Common;
using System.Runtime.CompilerServices;
using Calravex.AuditLog.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog.EntityFrameworkCore;

/// <summary>
/// Captures entity changes around <c>SaveChanges</c>.
///
/// EF overwrites original values after a save, so the changes have to be read before it
/// goes on, and the row's own values after it because a generated key is still empty at
/// capture. What was read is kept per context until the save has ended.
///
/// Inside a transaction the rows are handed on once it commits; on a rollback or a failure
/// they are forgotten instead. Every handover is wrapped so a storage failure does not
/// undo a save that succeeded.
/// </summary>
public sealed partial class AuditSaveChangesInterceptor : ISaveChangesInterceptor, IDbTransactionInterceptor
{
    private readonly AuditRules _rules;
    private readonly AuditEntryFactory _factory;
    private readonly IAuditDispatcher _dispatcher;
    private readonly IOptionsMonitor<AuditLogOptions> _options;
    private readonly ILogger<AuditSaveChangesInterceptor> _logger;

    /// <summary>
    /// Keyed weakly by context, so rows of a save that never completes vanish with their context
    /// instead of keeping it alive. Holds one capture per context, taken out by Complete or Forget.
    /// </summary>
    private readonly ConditionalWeakTable<DbContext, PendingSave> _pending = new();
    /// <summary>
    /// Gathers rows from every save made inside one transaction until it ends. Commit hands them
    /// all on together, and a rollback or failure drops them all.
    /// </summary>
    private readonly ConditionalWeakTable<DbContext, List<AuditEntry>> _awaitingCommit = new();

    internal AuditSaveChangesInterceptor(
        AuditRules rules,
        AuditEntryFactory factory,
        IAuditDispatcher dispatcher,
        IOptionsMonitor<AuditLogOptions> options,
        ILogger<AuditSaveChangesInterceptor> logger)
    {
        _rules = rules;
        _factory = factory;
        _dispatcher = dispatcher;
        _options = options;
        _logger = logger;
    }

    // ---------------------------------------------------------------- capture

    public InterceptionResult<int> SavingChanges(
        DbContextEventData eventData, InterceptionResult<int> result)
    {
        // With sync set, CaptureAsync awaits nothing, so waiting on it here does not block on
        // asynchronous work.
        CaptureAsync(eventData.Context, sync: true, CancellationToken.None).GetAwaiter().GetResult();
        return result;
    }

    public async ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        await CaptureAsync(eventData.Context, sync: false, cancellationToken);
        return result;
    }

    // ---------------------------------------------------------------- dispatch

    public int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        var entries = Complete(eventData.Context);
        if (entries is not null) Hand(eventData.Context, entries, e => _dispatcher.Dispatch(e));
        return result;
    }

    public async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        var entries = Complete(eventData.Context);
        if (entries is not null) await HandAsync(eventData.Context, entries);
        return result;
    }

    public void SaveChangesFailed(DbContextErrorEventData eventData)
        => Forget(eventData.Context);

    public Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        Forget(eventData.Context);
        return Task.CompletedTask;
    }

    public void SaveChangesCanceled(DbContextEventData eventData)
        => Forget(eventData.Context);

    public Task SaveChangesCanceledAsync(DbContextEventData eventData, CancellationToken cancellationToken = default)
    {
        Forget(eventData.Context);
        return Task.CompletedTask;
    }

    // ----------------------------------------------------------- transactions

    // SaveChangesCompleted fires while the write is still inside its transaction, so
    // dispatching there would land the rows even when the caller rolls the work back.
    // They wait here for the transaction to end instead.

    /// <summary>
    /// A context holds one transaction at a time, so rows still waiting when another starts or is
    /// used belong to one disposed without a commit or rollback, which raises no event: forgotten.
    /// </summary>
    public DbTransaction TransactionStarted(
        DbConnection connection, TransactionEndEventData eventData, DbTransaction result)
    {
        TakeAwaiting(eventData.Context);
        return result;
    }

    public ValueTask<DbTransaction> TransactionStartedAsync(
        DbConnection connection, TransactionEndEventData eventData, DbTransaction result, CancellationToken cancellationToken = default)
    {
        TakeAwaiting(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public DbTransaction TransactionUsed(
        DbConnection connection, TransactionEventData eventData, DbTransaction result)
    {
        TakeAwaiting(eventData.Context);
        return result;
    }

    public ValueTask<DbTransaction> TransactionUsedAsync(
        DbConnection connection, TransactionEventData eventData, DbTransaction result, CancellationToken cancellationToken = default)
    {
        TakeAwaiting(eventData.Context);
        return ValueTask.FromResult(result);
    }

    /// <summary>Hands on the rows of a save that committed inside its transaction.</summary>
    public void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData)
    {
        var entries = TakeAwaiting(eventData.Context);
        if (entries is not null) Safe(() => _dispatcher.Dispatch(entries), entries.Count);
    }

    public async Task TransactionCommittedAsync(
        DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        var entries = TakeAwaiting(eventData.Context);
        if (entries is not null)
            await SafeAsync(() => _dispatcher.DispatchAsync(entries, CancellationToken.None), entries.Count);
    }

    /// <summary>Forgets the rows of a save that did not commit.</summary>
    public void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData)
        => TakeAwaiting(eventData.Context);

    public Task TransactionRolledBackAsync(
        DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        TakeAwaiting(eventData.Context);
        return Task.CompletedTask;
    }

    public void TransactionFailed(DbTransaction transaction, TransactionErrorEventData eventData)
        => TakeAwaiting(eventData.Context);

    public Task TransactionFailedAsync(
        DbTransaction transaction, TransactionErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        TakeAwaiting(eventData.Context);
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------ internals

    private async Task CaptureAsync(DbContext? context, bool sync, CancellationToken ct)
    {
        // The log's own context writes here, and recording those writes would record the
        // log recording itself.
        if (context is null || context is AuditDbContext) return;

        var options = _options.CurrentValue;
        if (!options.Enabled || !options.DataChanges.Enabled) return;

        try
        {
            var changes = new List<PendingChange>();

            // Copied first so the loop walks a fixed list even if the tracker changes while it
            // runs.
            foreach (var entry in context.ChangeTracker.Entries().ToList())
            {
                if (entry.State is not (EntityState.Added or EntityState.Deleted or EntityState.Modified))
                    continue;
                if (_rules.IsIgnored(entry.Metadata)) continue;

                switch (entry.State)
                {
                    case EntityState.Added:
                        // Key, name and values stay null so Complete reads them after the write,
                        // once generated keys exist.
                        changes.Add(new PendingChange(entry, "created", null, null, null));
                        break;

                    case EntityState.Deleted:
                        // A removed row's values exist only before the write, so they are read
                        // from the original values now.
                        changes.Add(new PendingChange(entry, "deleted",
                            Key(entry, original: true), Name(entry, original: true),
                            AllValues(entry, original: true)));
                        break;

                    case EntityState.Modified:
                        var modified = Diff(entry,
                            entry.Properties.Where(p => p.IsModified),
                            p => p.OriginalValue);

                        // An entry that was attached rather than tracked keeps no
                        // original value, which leaves the diff above empty. Asking the
                        // database for its current values restores it, but it costs a
                        // read, so it only happens when that read was asked for.
                        if (modified.Count == 0 &&
                            _rules.Options.LoadOriginalValuesWhenUnknown &&
                            LooksDetached(entry))
                        {
                            // The sync path uses the blocking call so a synchronous save never
                            // waits on async work.
                            var database = sync
                                ? entry.GetDatabaseValues()
                                : await entry.GetDatabaseValuesAsync(ct);

                            // Null when the row is no longer in the database; the diff then stays
                            // empty.
                            if (database is not null)
                                modified = Diff(entry,
                                    entry.Properties.Where(p => !p.Metadata.IsPrimaryKey()),
                                    p => database[p.Metadata]);
                        }

                        // An update with no differing values is dropped unless unchanged updates
                        // are asked for.
                        if (modified.Count > 0 || _rules.Options.RecordUnchangedUpdates)
                            changes.Add(new PendingChange(entry, "updated",
                                Key(entry, original: true), Name(entry, original: false), modified));
                        break;
                }
            }

            if (changes.Count == 0) return;

            // A second capture on the same context before Complete replaces the first.
            _pending.AddOrUpdate(context, new PendingSave(_factory.Snapshot(), changes));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogCaptureFailed(_logger, context.GetType().Name, ex);
        }
    }

    /// <summary>
    /// Finishes what CaptureAsync recorded. Has to run after the write, because the keys
    /// and the database-generated fields are not settled until it has gone through.
    /// </summary>
    private List<AuditEntry>? Complete(DbContext? context)
    {
        if (context is null || !_pending.TryGetValue(context, out var save)) return null;
        // Removed before building, so a failure below cannot leave this capture behind for a later
        // save.
        _pending.Remove(context);

        try
        {
            // One id shared by every row of this save so they can be grouped.
            var operationId = Guid.NewGuid().ToString("N");
            var entries = new List<AuditEntry>(save.Changes.Count);

            foreach (var c in save.Changes)
            {
                var entry = c.Entry;
                var type = entry.Metadata;

                var audit = AuditEntryFactory.Create(save.Snapshot, "data", c.Action);
                audit.EntityType = _rules.EntityName(type);
                audit.TableName = type.GetSchema() is { } s
                    ? $"{s}.{type.GetTableName()}"
                    : type.GetTableName();
                // The fallbacks apply to created rows, whose values are read only now.
                audit.EntityId = c.Key ?? Key(entry, original: false);
                audit.EntityName = c.Name ?? Name(entry, original: false);
                audit.Changes = c.Changes ?? AllValues(entry, original: false);
                audit.OperationId = operationId;
                audit.Description = $"{audit.EntityType} {audit.EntityName ?? audit.EntityId} {c.Action}";

                entries.Add(audit);
            }

            return entries;
        }
        catch (Exception ex)
        {
            LogCaptureFailed(_logger, context.GetType().Name, ex);
            return null;
        }
    }

    /// <summary>
    /// When a transaction is open the rows wait for it to end, otherwise they are handed
    /// on now. None of this is allowed to fail the save.
    /// </summary>
    private void Hand(DbContext context, List<AuditEntry> entries, Action<List<AuditEntry>> dispatch)
    {
        // Only a transaction still open after the write holds the rows back.
        if (context.Database.CurrentTransaction is not null)
            Await(context, entries);
        else
            Safe(() => dispatch(entries), entries.Count);
    }

    private async Task HandAsync(DbContext context, List<AuditEntry> entries)
    {
        if (context.Database.CurrentTransaction is not null)
            Await(context, entries);
        else
            await SafeAsync(() => _dispatcher.DispatchAsync(entries, CancellationToken.None), entries.Count);
    }

    private void Await(DbContext context, List<AuditEntry> entries)
    {
        // GetOrCreateValue is atomic by itself, but adding to the list is not. The lock also keeps
        // an add from slipping between TakeAwaiting's read and its removal.
        lock (_awaitingCommit)
            _awaitingCommit.GetOrCreateValue(context).AddRange(entries);
    }

    private List<AuditEntry>? TakeAwaiting(DbContext? context)
    {
        if (context is null) return null;
        lock (_awaitingCommit)
        {
            // An empty list counts as nothing waiting.
            if (!_awaitingCommit.TryGetValue(context, out var entries) || entries.Count == 0)
                return null;

            // Removed so the next transaction on this context starts empty.
            _awaitingCommit.Remove(context);
            return entries;
        }
    }

    private void Forget(DbContext? context)
    {
        // Only the capture of this save is dropped. Rows of earlier saves in the same transaction
        // keep waiting for it to end.
        if (context is not null) _pending.Remove(context);
    }

    /// <summary>A modified property differs only when the two values actually do.</summary>
    private List<AuditPropertyChange> Diff(
        EntityEntry entry,
        IEnumerable<PropertyEntry> properties,
        Func<PropertyEntry, object?> original)
    {
        var changes = new List<AuditPropertyChange>();

        foreach (var p in properties)
        {
            var rule = RuleFor(entry, p);
            if (rule == AuditRules.Rule.Ignore) continue;

            var before = original(p);
            var after = p.CurrentValue;

            if (Same(before, after)) continue;
            changes.Add(Change(p.Metadata.Name, rule, before, after));
        }

        return changes;
    }

    /// <summary>Every value of a new row, or the values a removed row held.</summary>
    private List<AuditPropertyChange> AllValues(EntityEntry entry, bool original)
    {
        var changes = new List<AuditPropertyChange>();

        foreach (var p in entry.Properties)
        {
            var rule = RuleFor(entry, p);
            if (rule == AuditRules.Rule.Ignore) continue;

            var value = original ? p.OriginalValue : p.CurrentValue;
            // Null values are left out, so a created row lists only the fields it was given.
            if (value is null) continue;

            // Removed rows put the value in the before slot and created rows in the after slot.
            changes.Add(original
                ? Change(p.Metadata.Name, rule, value, null)
                : Change(p.Metadata.Name, rule, null, value));
        }

        return changes;
    }

    private AuditRules.Rule RuleFor(EntityEntry entry, PropertyEntry p)
    {
        var rule = _rules.For(entry.Metadata, p.Metadata.Name);

        // Masking only fits text; other values are recorded as they are.
        if (rule != AuditRules.Rule.Mask) return rule;

        // Unwrapped so a nullable type is judged by its underlying type.
        var clr = Nullable.GetUnderlyingType(p.Metadata.ClrType) ?? p.Metadata.ClrType;
        return clr == typeof(string) || clr == typeof(byte[]) || clr == typeof(char[])
            ? rule
            : AuditRules.Rule.Record;
    }

    private AuditPropertyChange Change(string property, AuditRules.Rule rule, object? before, object? after)
        => rule == AuditRules.Rule.Mask
            ? new AuditPropertyChange(property,
                before is null ? null : "***",
                after is null ? null : "***",
                true)
            : new AuditPropertyChange(property, _rules.Format(before), _rules.Format(after), false);

    private string? Key(EntityEntry entry, bool original)
    {
        var key = entry.Metadata.FindPrimaryKey();
        if (key is null) return null;

        // Key parts are joined in key order with commas. A part that formats to null leaves an
        // empty slot, so two parts might give "7,".
        return string.Join(",", key.Properties.Select(p =>
        {
            var pe = entry.Property(p.Name);
            return _rules.Format(original ? pe.OriginalValue : pe.CurrentValue) ?? "";
        }));
    }

    private string? Name(EntityEntry entry, bool original)
    {
        foreach (var prop in _rules.NameProperties(entry.Metadata))
        {
            var pe = entry.Property(prop);
            // Only recorded properties may name the row, so masked or ignored values never reach
            // the description.
            if (_rules.For(entry.Metadata, prop) != AuditRules.Rule.Record) continue;

            var name = _rules.Format(original ? pe.OriginalValue : pe.CurrentValue);
            // The first non-blank value wins, in the order NameProperties gives.
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        return null;
    }

    /// <summary>
    /// True when every non-key property of an updated entity is marked modified, which is
    /// what an entity that was attached rather than tracked looks like.
    /// </summary>
    private static bool LooksDetached(EntityEntry entry)
        => entry.Properties.Where(p => !p.Metadata.IsPrimaryKey()).All(p => p.IsModified);

    /// <summary>Byte arrays have no value equality, so they are compared element by element.</summary>
    private static bool Same(object? a, object? b)
    {
        // Also covers two nulls and boxed values of the same kind.
        if (Equals(a, b)) return true;
        if (a is byte[] x && b is byte[] y) return x.AsSpan().SequenceEqual(y);
        return false;
    }

    private void Safe(Action action, int count)
    {
        try { action(); }
        catch (Exception ex) { LogDispatchFailed(_logger, count, ex); }
    }

    private async Task SafeAsync(Func<ValueTask> action, int count)
    {
        try { await action(); }
        catch (Exception ex) { LogDispatchFailed(_logger, count, ex); }
    }

    // ------------------------------------------------------------ diagnostics

    [LoggerMessage(7350, LogLevel.Error,
        "Audit: the changes of {Context} could not be captured; the save went on")]
    private static partial void LogCaptureFailed(ILogger logger, string context, Exception ex);

    [LoggerMessage(7351, LogLevel.Error,
        "Audit: {Count} data entries could not be handed to the stores")]
    private static partial void LogDispatchFailed(ILogger logger, int count, Exception ex);

    // ------------------------------------------------------------- records

    private sealed record PendingChange(
        EntityEntry Entry,
        string Action,
        string? Key,
        string? Name,
        List<AuditPropertyChange>? Changes);

    private sealed record PendingSave(AuditSnapshot Snapshot, List<PendingChange> Changes);
}
