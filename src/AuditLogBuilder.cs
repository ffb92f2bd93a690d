using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Calravex.AuditLog.Storage;

namespace Calravex.AuditLog;

/// <summary>Returned by <see cref="AuditLogServiceCollectionExtensions.AddAuditLog"/> for the sinks an app wants.</summary>
public sealed class AuditLogBuilder
{
    /// <summary>
    /// Only AddAuditLog creates this, so the core audit services are registered before any sink is
    /// added.
    /// </summary>
    internal AuditLogBuilder(IServiceCollection services)
    {
        Services = services;
    }

    /// <summary>The underlying service collection, for wiring additional services.</summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// Store audit entries in a database. The table is created by the sink itself on first use -
    /// see <see cref="DatabaseSinkOptions.AutoCreateTable"/>.
    /// </summary>
    public AuditLogBuilder UseDatabase(Action<DbContextOptionsBuilder> configureDatabase) =>
        UseDatabase((_, db) => configureDatabase(db));

    /// <summary>Store audit entries in a database. <paramref name="configureDatabase"/> gets the resolved services (e.g. configuration).</summary>
    public AuditLogBuilder UseDatabase(Action<IServiceProvider, DbContextOptionsBuilder> configureDatabase)
    {
        ArgumentNullException.ThrowIfNull(configureDatabase);

        Services.AddDbContextFactory<AuditDbContext>(configureDatabase);
        // TryAdd stops repeated UseDatabase calls from registering a second initializer, database
        // sink or reader.
        Services.TryAddSingleton<AuditTableInitializer>();
        Services.TryAddEnumerable(ServiceDescriptor.Singleton<IAuditSink, DatabaseAuditSink>());
        Services.TryAddSingleton<IAuditLogReader, AuditLogReader>();
        return this;
    }

    /// <summary>Also write rolling daily JSON-lines files (see <see cref="FileSinkOptions"/>).</summary>
    public AuditLogBuilder UseFile(Action<FileSinkOptions>? configure = null)
    {
        // PostConfigure runs after Configure and the configuration binding. UseFile therefore
        // turns the file sink on even when configuration says otherwise, and values set in
        // configure win over configured ones.
        Services.PostConfigure<AuditLogOptions>(o =>
        {
            o.File.Enabled = true;
            configure?.Invoke(o.File);
        });
        return this;
    }

    /// <summary>Mirror each entry to <see cref="Microsoft.Extensions.Logging.ILogger"/> as structured events.</summary>
    public AuditLogBuilder UseLogger()
    {
        Services.PostConfigure<AuditLogOptions>(o => o.Logger.Enabled = true);
        return this;
    }

    /// <summary>Add a custom sink alongside the enabled built-ins.</summary>
    public AuditLogBuilder AddSink<TSink>() where TSink : class, IAuditSink
    {
        // Adding the same sink type twice registers it only once.
        Services.TryAddEnumerable(ServiceDescriptor.Singleton<IAuditSink, TSink>());
        return this;
    }
}
