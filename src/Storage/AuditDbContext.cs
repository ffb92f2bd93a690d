using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog.Storage;

// The store on its own. Usable on its own too, which is what lets it be shown to work without
// a host application around it.
//
// PUBLIC so that an installation registering it with a connection string of its own can name
// THIS type to bind the library's writer to it.
public sealed class AuditDbContext : DbContext
{
    /// <summary>
    /// IOptions, not a monitor: table and schema are read only when EF Core builds the model, which
    /// it caches, so changing them needs a restart.
    /// </summary>
    public AuditDbContext(DbContextOptions<AuditDbContext> options, IOptions<AuditLogOptions> auditOptions)
        : base(options)
    {
        _auditOptions = auditOptions;
    }

    public DbSet<AuditEntry> AuditEntries => Set<AuditEntry>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var database = _auditOptions.Value.Database;
        // The table and schema come from the options here rather than being fixed, so each
        // installation can choose its own.
        modelBuilder.ApplyAuditLogModel(database.Table, database.Schema);
    }

    private readonly IOptions<AuditLogOptions> _auditOptions;
}
