namespace Calravex.AuditLog;

/// <summary>Records programmatic audit events; registered by <see cref="AuditLogServiceCollectionExtensions.AddAuditLog"/>.</summary>
public interface IAuditLog
{
    /// <summary>Records <paramref name="auditEvent"/> with the current actor and request details.</summary>
    Task WriteAsync(AuditEvent auditEvent, CancellationToken ct = default);
}
