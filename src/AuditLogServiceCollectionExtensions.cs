/*
 * Registers the audit services as singletons and returns a builder for choosing sinks. The writer
 * and the EF Core interceptor feed one shared dispatcher and queue, which the hosted background
 * writer drains. UseAuditLog then attaches that shared interceptor to a DbContext.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Calravex.AuditLog.EntityFrameworkCore;

namespace Calravex.AuditLog;

/// <summary>Registration entry points for audit logging.</summary>
public static class AuditLogServiceCollectionExtensions
{
    /// <summary>
    /// Registers the audit infrastructure. Configuration is read from the <c>AuditLog</c> section and
    /// can be adjusted afterwards with <paramref name="defaults"/> or by configuring
    /// <see cref="AuditLogOptions"/> directly.
    /// </summary>
    public static AuditLogBuilder AddAuditLog(
        this IServiceCollection services,
        IConfiguration? configuration = null,
        Action<AuditLogOptions>? defaults = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Options actions run in the order they are added, so defaults apply first and any key in
        // the AuditLog section overwrites them; a property the section omits keeps its value from
        // defaults or from the initializer.
        var optionsBuilder = services.AddOptions<AuditLogOptions>();
        if (defaults is not null) optionsBuilder.Configure(defaults);
        if (configuration is not null) optionsBuilder.Bind(configuration.GetSection(AuditLogOptions.SectionName));

        services.AddHttpContextAccessor();
        // The TryAdd calls keep any registration made earlier, so an app can supply its own
        // TimeProvider or context accessor by registering it before this call.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IAuditContextAccessor, HttpAuditContextAccessor>();
        services.TryAddSingleton<AuditEntryFactory>();
        services.TryAddSingleton<AuditQueue>();
        services.TryAddSingleton<AuditPipeline>();
        services.TryAddSingleton<IAuditDispatcher, AuditDispatcher>();
        services.TryAddSingleton<IAuditLog, AuditLogWriter>();
        services.TryAddSingleton<AuditRules>();
        // Built by hand from the same singletons, so the interceptor shares the rules, factory and
        // dispatcher with the rest of the audit services.
        services.TryAddSingleton(sp => new AuditSaveChangesInterceptor(
            sp.GetRequiredService<AuditRules>(),
            sp.GetRequiredService<AuditEntryFactory>(),
            sp.GetRequiredService<IAuditDispatcher>(),
            sp.GetRequiredService<IOptionsMonitor<AuditLogOptions>>(),
            sp.GetRequiredService<ILogger<AuditSaveChangesInterceptor>>()));
        // TryAddEnumerable adds each sink type at most once, even if AddAuditLog runs twice;
        // UseDatabase adds the database sink.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAuditSink, FileAuditSink>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAuditSink, LoggerAuditSink>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, AuditBackgroundWriter>());
        // Puts the HTTP capture into an ASP.NET Core app's pipeline by itself.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IStartupFilter, AuditHttpStartupFilter>());

        return new AuditLogBuilder(services);
    }

    /// <summary>Adds the audit interceptor to <paramref name="options"/>, resolving it from <paramref name="services"/>.</summary>
    public static DbContextOptionsBuilder UseAuditLog(this DbContextOptionsBuilder options, IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(services);

        // GetRequiredService throws if this provider lacks the registrations made by AddAuditLog.
        return options.AddInterceptors(services.GetRequiredService<AuditSaveChangesInterceptor>());
    }
}
