using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog;

// Drains the queue to the sinks, and prunes the stores that can be pruned.
//
// ONE thread, deliberately: the sinks share a database connection, and one connection raising many
// writes on its own is exactly what database write transactions cannot do. One is also plenty —
// the whole point of the queue is that requests no longer have to wait for it.
//
// All sinks are written for every batch, and a failing one does not keep the batch from
// reaching the others.
internal sealed partial class AuditBackgroundWriter : IHostedService
{
    public AuditBackgroundWriter(AuditQueue queue, AuditPipeline pipeline,
        IEnumerable<IAuditSink> sinks, IOptionsMonitor<AuditLogOptions> options,
        ILogger<AuditBackgroundWriter> logger)
    {
        _queue = queue;
        _pipeline = pipeline;
        _sinks = sinks;
        _options = options;
        _logger = logger;
        _stopping = new CancellationTokenSource();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // StartAsync returns at once so host startup never waits on the loop.
        // CancellationToken.None means the loop is always started.
        _loop = Task.Run(RunAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing first lets the loop drain what is already queued and then leave by itself.
        _queue.Complete();

        // Stop was called without a start, so there is no loop to wait for.
        if (_loop is null)
            return;

        try
        {
            // Written before the host tears the providers down — the sinks need them.
            await _loop.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The host's stop deadline passed. Cancelling aborts in-flight writes and retry
            // delays, and entries still queued are not written.
            await _stopping.CancelAsync();
            LogShutdownCut(_logger);
        }
    }

    private async Task RunAsync()
    {
        // The first prune runs about a minute after start, then every six hours.
        var nextPrune = DateTime.UtcNow.AddMinutes(1);
        // One list is reused for every pass and cleared after each write.
        var batch = new List<AuditEntry>();

        while (true)
        {
            bool moreExpected;
            try
            {
                // The TIMEOUT is the point, not an accident. Each pass re-reads the retention
                // window, so an installation that changes it without restarting still has old
                // rows go — without it a new window would wait for the next audit entry to be
                // written.
                moreExpected = await _queue.Reader.WaitToReadAsync(_stopping.Token)
                    .AsTask().WaitAsync(TimeSpan.FromMinutes(5), _stopping.Token);
            }
            catch (TimeoutException)
            {
                // No entry arrived within five minutes. The pass goes on with an empty batch so
                // the prune check below still runs.
                moreExpected = true;
            }
            catch (OperationCanceledException)
            {
                // Only the stopping token ends the wait this way.
                break;
            }

            if (!moreExpected)
                break;   // completed and drained: the host is stopping.

            // Re-read on every pass. Zero or a negative value becomes 1, for example BatchSize 0
            // writes one entry per pass, so draining never stalls.
            var batchSize = Math.Max(1, _options.CurrentValue.BatchSize);
            // Only entries already queued are taken; the pass never waits for a full batch.
            while (batch.Count < batchSize && _queue.Reader.TryRead(out var entry))
                batch.Add(entry);

            if (batch.Count > 0)
            {
                try
                {
                    // The pipeline handles sink failures itself. What reaches this catch,
                    // including cancellation, drops the batch after logging it.
                    await _pipeline.WriteAsync(batch, _stopping.Token);
                }
                catch (Exception ex)
                {
                    // A sink that throws past its own retry is downed, not callers' problem.
                    LogBatchFailed(_logger, batch.Count, ex);
                }

                // Cleared on failure too; a batch is never written twice from here.
                batch.Clear();
            }

            if (DateTime.UtcNow >= nextPrune)
            {
                // Set before pruning, so a failing prune waits the full six hours instead of
                // retrying on every pass.
                nextPrune = DateTime.UtcNow.Add(PruneEvery);
                foreach (var sink in _sinks.OfType<IPrunableAuditSink>().Where(s => s.IsEnabled))
                {
                    // A cancellation during pruning is not caught here and ends the loop.
                    try
                    {
                        var removed = await sink.PruneAsync(_stopping.Token);
                        if (removed > 0)
                            LogPruned(_logger, removed, sink.Name);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        LogPruneFailed(_logger, sink.Name, ex);
                    }
                }
            }
        }
    }

    [LoggerMessage(EventId = 7320, Level = LogLevel.Error,
        Message = "Audit batch of {Count} entries failed")]
    private static partial void LogBatchFailed(ILogger logger, int count, Exception ex);

    [LoggerMessage(EventId = 7321, Level = LogLevel.Warning,
        Message = "Shutdown did not wait for all audit entries to be written")]
    private static partial void LogShutdownCut(ILogger logger);

    [LoggerMessage(EventId = 7322, Level = LogLevel.Information,
        Message = "Deleted {Count} audit entries past retention from {Sink}")]
    private static partial void LogPruned(ILogger logger, int count, string sink);

    [LoggerMessage(EventId = 7323, Level = LogLevel.Warning,
        Message = "Pruning audit store {Sink} failed")]
    private static partial void LogPruneFailed(ILogger logger, string sink, Exception ex);

    // Every six hours; the retention window itself is days.
    private static readonly TimeSpan PruneEvery = TimeSpan.FromHours(6);

    private readonly AuditQueue _queue;
    private readonly AuditPipeline _pipeline;
    private readonly IEnumerable<IAuditSink> _sinks;
    private readonly IOptionsMonitor<AuditLogOptions> _options;
    private readonly ILogger<AuditBackgroundWriter> _logger;
    private readonly CancellationTokenSource _stopping;
    private Task? _loop;
}
