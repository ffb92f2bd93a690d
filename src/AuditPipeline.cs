using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Calravex.AuditLog;

// Writes a batch to every enabled sink, retrying a sink that refuses. The sinks are
// INDEPENDENT: one sink's failure must not keep the others from having the truth.
//
// Sequential, not in parallel: it is a background thread with nobody waiting on it, and one
// connection raising several concurrent awaits on the same scoped DbContext is not allowed
// anyway — so parallel here would need one context per sink.
//
// A sink that is still down after the retries loses the record — said so, with the entry JSON so
// the destination can be backfilled from the log.
internal sealed partial class AuditPipeline
{
    public AuditPipeline(IEnumerable<IAuditSink> sinks, ILogger<AuditPipeline> logger)
    {
        // Taken once, so the set of sinks is fixed for the pipeline's lifetime; IsEnabled is still
        // asked on every batch.
        _sinks = sinks.ToArray();
        _logger = logger;
    }

    public async Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        // An empty batch touches no sink at all.
        if (entries.Count == 0)
            return;

        foreach (var sink in _sinks)
        {
            if (!sink.IsEnabled)
                continue;

            // Attempt 0 is the first try. With three delays a sink gets at most four tries, 200 ms
            // + 1 s + 3 s = 4.2 s of waiting, before its records are logged as lost.
            for (var attempt = 0; ; attempt++)
            {
                // Cancellation of ct is not caught and leaves the method. An
                // OperationCanceledException from anything else, such as a sink's own timeout,
                // counts as a refusal and is retried.
                try
                {
                    await sink.WriteAsync(entries, ct);
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    if (attempt >= Delays.Length)
                    {
                        // This log line is the only remaining copy of these entries for this sink.
                        LogLost(_logger, sink.Name, entries.Count,
                            JsonSerializer.Serialize(entries, Json), ex);
                        break;
                    }

                    LogRetry(_logger, sink.Name, entries.Count, attempt + 1, ex.GetType().Name, ex.Message);
                    try
                    {
                        // A cancelled delay is swallowed, so the next attempt still runs. A
                        // cancellation raised there for ct then leaves the method.
                        await Task.Delay(Delays[attempt], ct);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }
        }
    }

    [LoggerMessage(EventId = 7310, Level = LogLevel.Warning,
        Message = "Audit store {Sink} refused {Count} entries (attempt {Attempt}: {ExceptionType} {Reason}); retrying")]
    private static partial void LogRetry(ILogger logger, string sink, int count, int attempt,
        string exceptionType, string reason);

    [LoggerMessage(EventId = 7311, Level = LogLevel.Error,
        Message = "Audit store {Sink} could not write {Count} entries; they are here instead: {AuditEntries}")]
    private static partial void LogLost(ILogger logger, string sink, int count, string auditEntries,
        Exception ex);

    private static readonly TimeSpan[] Delays =
    [
        TimeSpan.FromMilliseconds(200),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(3)
    ];

    /// <summary>
    /// Web defaults, the same settings the file sink uses, so the JSON logged here reads like the
    /// file lines.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILogger<AuditPipeline> _logger;
    private readonly IAuditSink[] _sinks;
}
