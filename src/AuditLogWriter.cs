/*
 * Turns one AuditEvent into an entry in the event category and passes it to the dispatcher, which
 * queues it or writes it according to the write mode. The entry is stamped with the current actor,
 * request, time and service name.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog;

/// <summary>
/// Builds and hands one programmatically written <see cref="AuditEvent"/> to the dispatcher.
/// Bound as the public <see cref="IAuditLog"/>.
/// </summary>
internal sealed partial class AuditLogWriter(
    AuditEntryFactory factory,
    IAuditDispatcher dispatcher,
    IOptionsMonitor<AuditLogOptions> options,
    ILogger<AuditLogWriter> logger) : IAuditLog
{
    public async Task WriteAsync(AuditEvent auditEvent, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        // Only the master switch is checked here; event writes ignore the data-change and HTTP
        // switches.
        if (!options.CurrentValue.Enabled) return;

        // Cancellation still reaches the caller. Any other failure, including a sink error raised
        // in immediate mode, is logged and swallowed.
        try
        {
            var entry = AuditEntryFactory.Create(factory.Snapshot(auditEvent.Actor), "event", auditEvent.Action);

            entry.Succeeded = auditEvent.Succeeded;
            entry.EntityType = auditEvent.EntityType;
            entry.EntityId = auditEvent.EntityId;
            entry.EntityName = auditEvent.EntityName;
            entry.Description = auditEvent.Description;
            // Copied into new collections, so a caller that changes its own list afterwards cannot
            // alter an entry still waiting in the queue.
            if (auditEvent.Changes is not null) entry.Changes = [.. auditEvent.Changes];
            if (auditEvent.Metadata is not null) entry.Metadata = new Dictionary<string, string>(auditEvent.Metadata);

            await dispatcher.DispatchAsync([entry], ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Never let an audit problem break the caller's own work.
            LogFailed(logger, auditEvent.Action, exception);
        }
    }

    [LoggerMessage(EventId = 7301, Level = LogLevel.Error, Message = "Audit event {Action} could not be recorded")]
    private static partial void LogFailed(ILogger logger, string action, Exception ex);
}
