/*
 * Turns each audit entry into one structured log message through a logger with a fixed category.
 * The enabled flag is read from the live options on every check. Writing is synchronous:
 * WriteAsync returns an already completed task and never looks at the cancellation token.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog;

// Audit to ILogger — and through it to whatever the deployment sends its logs to.
internal sealed partial class LoggerAuditSink : IAuditSink
{
    public LoggerAuditSink(ILoggerFactory loggers, IOptionsMonitor<AuditLogOptions> options)
    {
        _options = options;
        // A fixed category name, not the class type, so logging filters and routes can target
        // audit output by that name.
        _logger = loggers.CreateLogger("Calravex.AuditLog");
    }

    public string Name => "logger";

    public bool IsEnabled => _options.CurrentValue.Logger.Enabled;

    public Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        foreach (var entry in entries)
        {
            // Falls back to ActorId when ActorName is null. The changes go out as one JSON string
            // in camelCase, using the web serializer defaults.
            LogEntry(_logger, entry.Category, entry.Action, entry.EntityType, entry.EntityId,
                entry.EntityName, entry.ActorName ?? entry.ActorId, entry.ActorId,
                entry.ServiceName, entry.Succeeded, entry.TraceId,
                JsonSerializer.Serialize(entry.Changes, Json));
        }

        return Task.CompletedTask;
    }

    [LoggerMessage(EventId = 7340, Level = LogLevel.Information,
        Message = "Audit {AuditCategory} {AuditAction} {EntityType} {EntityId} ({EntityName}) by {ActorName} [{ActorId}] in {ServiceName}; succeeded {Succeeded}; trace {AuditTraceId}; changes {AuditChanges}")]
    private static partial void LogEntry(ILogger logger, string auditCategory, string auditAction,
        string entityType, string entityId, string entityName, string actorName, string actorId,
        string serviceName, bool succeeded, string auditTraceId, string auditChanges);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IOptionsMonitor<AuditLogOptions> _options;
    private readonly ILogger _logger;
}
