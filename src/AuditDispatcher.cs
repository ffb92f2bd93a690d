using System.Threading.Channels;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog;

/// <summary>
/// Single point every producer (data changes, HTTP activity) routes entries through, chooses how they
/// are written from <see cref="AuditLogOptions.WriteMode"/> - buffered goes through the queue
/// (inline through the pipeline once the queue is closed), immediate writes through the pipeline before returning.
/// </summary>
internal sealed class AuditDispatcher(
    AuditQueue queue,
    AuditPipeline pipeline,
    IOptionsMonitor<AuditLogOptions> options) : IAuditDispatcher
{
    public async ValueTask DispatchAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        if (entries.Count == 0) return;

        if (options.CurrentValue.WriteMode == AuditWriteMode.Immediate)
        {
            // The caller's token is not passed, so a cancelled request still has its entries
            // written.
            await pipeline.WriteAsync(entries, CancellationToken.None);
            return;
        }

        // Entries survive losing the http request, so the caller cancelling itself does not drop them.
        var queued = 0;
        try
        {
            // Waits while the queue is full instead of dropping the entry.
            for (; queued < entries.Count; queued++) await queue.EnqueueAsync(entries[queued]);
        }
        catch (ChannelClosedException)
        {
            // Shutdown started mid-flight: the writer drains what was queued, the rest is written here.
            await pipeline.WriteAsync(entries.Skip(queued).ToList(), CancellationToken.None);
        }
    }

    /// <summary>
    /// Blocking counterpart of DispatchAsync for callers that cannot await. The calling thread is
    /// held for an immediate write or a full queue.
    /// </summary>
    public void Dispatch(IReadOnlyList<AuditEntry> entries)
    {
        if (entries.Count == 0) return;

        if (options.CurrentValue.WriteMode == AuditWriteMode.Immediate)
        {
            pipeline.WriteAsync(entries, CancellationToken.None).GetAwaiter().GetResult();
            return;
        }

        var queued = 0;
        try
        {
            // After Complete, TryEnqueue returns false and EnqueueAsync throws
            // ChannelClosedException, which leads to the inline write below.
            for (; queued < entries.Count; queued++)
            {
                var entry = entries[queued];
                // Fast path: queue has room, no task allocated.
                if (queue.TryEnqueue(entry)) continue;

                // Queue full: block only this caller, so producers slow down instead of losing entries.
                queue.EnqueueAsync(entry).AsTask().GetAwaiter().GetResult();
            }
        }
        catch (ChannelClosedException)
        {
            // Shutdown started mid-save; persist the entries not yet queued inline rather than drop
            // them. The writer drains those queued before the close.
            pipeline.WriteAsync(entries.Skip(queued).ToList(), CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}

/// <summary>
/// Bounded in-memory queue between the producers (interceptor, middleware) and
/// <see cref="AuditBackgroundWriter"/>. Uses Channels rather than ConcurrentQueue because Channels
/// gives backpressure and an explicit "complete" signal for clean shutdown.
/// </summary>
internal sealed class AuditQueue
{
    private readonly Channel<AuditEntry> _channel;

    public AuditQueue(IOptions<AuditLogOptions> options)
    {
        // Capacity is read once at construction, so later option changes do not resize the queue.
        // Values below 100 are raised to 100; for example, 10 gives 100.
        _channel = Channel.CreateBounded<AuditEntry>(new BoundedChannelOptions(Math.Max(100, options.Value.QueueCapacity))
        {
            FullMode = BoundedChannelFullMode.Wait
        });
    }

    public ChannelReader<AuditEntry> Reader => _channel.Reader;

    /// <summary>Non-blocking enqueue; returns <c>false</c> when at capacity.</summary>
    public bool TryEnqueue(AuditEntry entry) => _channel.Writer.TryWrite(entry);

    /// <summary>For when <see cref="TryEnqueue"/> fails and waiting is acceptable.</summary>
    public ValueTask EnqueueAsync(AuditEntry entry) => _channel.Writer.WriteAsync(entry);

    /// <summary>Stop accepting entries; lets the background writer drain and exit.</summary>
    public void Complete() => _channel.Writer.TryComplete();
}
