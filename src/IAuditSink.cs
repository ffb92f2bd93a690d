namespace Calravex.AuditLog;

/// <summary>A destination for audit entries; add a custom one with <see cref="AuditLogBuilder.AddSink{TSink}"/>.</summary>
public interface IAuditSink
{
    /// <summary>Short name used in log messages.</summary>
    string Name { get; }

    /// <summary>Asked for every batch; a disabled sink is skipped.</summary>
    bool IsEnabled { get; }

    /// <summary>Stores a batch; throwing makes the pipeline retry it.</summary>
    Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct);
}

/// <summary>A sink whose store the background writer prunes of entries past their retention.</summary>
public interface IPrunableAuditSink : IAuditSink
{
    /// <summary>Removes what is past retention and returns how many entries or files went.</summary>
    Task<int> PruneAsync(CancellationToken ct);
}
