using Microsoft.EntityFrameworkCore;
namespace Calravex.AuditLog.Storage;

using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Applies the audit-log table model — the columns, JSON-backed lists and the few purpose-built
/// indexes. Call <see cref="ApplyAuditLogModel"/> from your own <c>OnModelCreating</c>.
/// </summary>
public static class AuditModelBuilderExtensions
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads. The converters and the comparer
    /// share this one instance, so the stored text and the equality checks see the same JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <param name="table">default <c>AuditLogs</c>.</param>
    /// <param name="schema">only pass one the database supports.</param>
    public static ModelBuilder ApplyAuditLogModel(this ModelBuilder modelBuilder, string table = "AuditLogs", string? schema = null)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        // The lists are stored as JSON text — readable without tooling, comparable across engines.
        var changes = new ValueConverter<List<AuditPropertyChange>, string>(
            v => JsonSerializer.Serialize(v, Json),
            v => string.IsNullOrEmpty(v) ? new() : JsonSerializer.Deserialize<List<AuditPropertyChange>>(v, Json) ?? new());

        // Like the change list, a null or empty column, or a stored JSON null, loads back as an
        // empty collection. So after loading, the property is never null.
        var metadata = new ValueConverter<Dictionary<string, string>, string>(
            v => JsonSerializer.Serialize(v, Json),
            v => string.IsNullOrEmpty(v) ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(v, Json) ?? new());

        modelBuilder.Entity<AuditEntry>(b =>
        {
            b.ToTable(table, schema);
            b.HasKey(e => e.Id);
            b.Property(e => e.Id).ValueGeneratedOnAdd();

            b.Property(e => e.ServiceName).HasMaxLength(AuditColumns.ServiceName).IsRequired();
            b.Property(e => e.Category).HasMaxLength(AuditColumns.Category).IsRequired();
            b.Property(e => e.Action).HasMaxLength(AuditColumns.Action).IsRequired();
            b.Property(e => e.EntityType).HasMaxLength(AuditColumns.EntityType);
            b.Property(e => e.TableName).HasMaxLength(AuditColumns.TableName);
            b.Property(e => e.EntityId).HasMaxLength(AuditColumns.EntityId);
            b.Property(e => e.EntityName).HasMaxLength(AuditColumns.EntityName);
            b.Property(e => e.Description).HasMaxLength(AuditColumns.Description);

            // The comparer snapshots by serializing and deserializing, which makes a deep copy.
            // Adding or editing items inside the same list instance then still counts as a change
            // on save.
            b.Property(e => e.Changes).HasConversion(changes, Comparer<List<AuditPropertyChange>>()).IsRequired();
            b.Property(e => e.Metadata).HasConversion(metadata, Comparer<Dictionary<string, string>>()).IsRequired();

            b.Property(e => e.ActorId).HasMaxLength(AuditColumns.ActorId);
            b.Property(e => e.ActorName).HasMaxLength(AuditColumns.ActorName);
            b.Property(e => e.ActorType).HasMaxLength(AuditColumns.ActorType);
            b.Property(e => e.ClientId).HasMaxLength(AuditColumns.ClientId);
            b.Property(e => e.CompanyId).HasMaxLength(AuditColumns.CompanyId);
            b.Property(e => e.BranchId).HasMaxLength(AuditColumns.BranchId);
            b.Property(e => e.IpAddress).HasMaxLength(AuditColumns.IpAddress);
            b.Property(e => e.UserAgent).HasMaxLength(AuditColumns.UserAgent);
            b.Property(e => e.HttpMethod).HasMaxLength(AuditColumns.HttpMethod);
            b.Property(e => e.Path).HasMaxLength(AuditColumns.Path);
            b.Property(e => e.TraceId).HasMaxLength(AuditColumns.TraceId);
            b.Property(e => e.OperationId).HasMaxLength(AuditColumns.OperationId);

            // The few indexes this table earns — they're what keep the apps' timeline and
            // trace queries off a scan; everything extra just taxes the writer.
            b.HasIndex(e => e.TimestampUtc);
            // EntityType comes first, so this index also serves lookups by type alone. It does not
            // serve lookups by EntityId alone.
            b.HasIndex(e => new { e.EntityType, e.EntityId });
            b.HasIndex(e => e.ActorId);
            b.HasIndex(e => e.TraceId);
            // CompanyId leads so that one company's time-range query can be filtered and ordered
            // from this single index.
            b.HasIndex(e => new { e.CompanyId, e.TimestampUtc });
            b.HasIndex(e => e.EventId);
        });

        return modelBuilder;
    }

    /// <summary>Structural comparison for the JSON-backed columns — without it EF would have to
    /// reason about reference equality on load/save round-trips.</summary>
    private static ValueComparer<T> Comparer<T>() where T : class =>
        new ValueComparer<T>(
            (a, b) => JsonSerializer.Serialize(a, Json) == JsonSerializer.Serialize(b, Json),
            v => JsonSerializer.Serialize(v, Json).GetHashCode(StringComparison.Ordinal),
            v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, Json), Json)!);
}
