using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog;

// Audit to a file: JSON lines, one file per day.
//
// For a deployment that is simply right about log files — it lands in whatever the rest of the
// service logs to, already shipped, already rotated — and for an air-gapped one.
//
// One file each day, not one forever: a file that only ever grows cannot be pruned by age and
// cannot be read without replaying all of it.
internal sealed class FileAuditSink : IPrunableAuditSink
{
    public FileAuditSink(IOptionsMonitor<AuditLogOptions> options, TimeProvider time)
    {
        _options = options;
        _time = time;
        // One write at a time per instance, so appends from overlapping calls never interleave in
        // the file.
        _gate = new SemaphoreSlim(1, 1);
    }

    public string Name => "file";

    public bool IsEnabled => _options.CurrentValue.File.Enabled;

    public async Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        // Read once, so the directory that is created and the path that is written agree.
        var options = _options.CurrentValue;
        var text = new StringBuilder();
        foreach (var entry in entries)
            text.Append(JsonSerializer.Serialize(entry, Json)).Append('\n');

        await _gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(options.File.Directory);
            // The day comes from the clock at write time, not from the entries. A whole batch goes
            // into that day's file, named like "<service>-audit-yyyyMMdd.jsonl".
            var path = Path.Combine(options.File.Directory,
                Safe(ServiceNames.Resolve(options)) + "-audit-"
                + _time.GetUtcNow().UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".jsonl");
            // Append creates the file if it is absent. FileShare.Read lets readers tail the file
            // while it is written.
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            await stream.WriteAsync(bytes, ct);
            await stream.FlushAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<int> PruneAsync(CancellationToken ct)
    {
        var options = _options.CurrentValue.File;
        // RetainedDays of zero or less turns pruning off.
        if (options.RetainedDays <= 0 || !Directory.Exists(options.Directory))
            return Task.FromResult(0);

        // By the day the file was last written, which is the day of the entries it holds.
        var cutoff = _time.GetUtcNow().UtcDateTime.AddDays(-options.RetainedDays);
        var removed = 0;
        // Only this service's files match, so services sharing the directory each keep theirs for
        // their own retention.
        foreach (var path in Directory.EnumerateFiles(options.Directory,
                     Safe(ServiceNames.Resolve(_options.CurrentValue)) + "-audit-*.jsonl"))
        {
            // With RetainedDays 7, a file last written more than 7×24 hours ago is deleted.
            if (File.GetLastWriteTimeUtc(path) < cutoff)
            {
                File.Delete(path);
                removed++;
            }
        }

        return Task.FromResult(removed);
    }

    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_', so "a/b" gives "a_b".
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IOptionsMonitor<AuditLogOptions> _options;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate;
}
