using System.Data.Common;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog.Storage;

/// <summary>
/// Creates the audit table the first time the database sink needs it, when asked to. Runs in the sink itself so it
/// works under every hosting model — hosts, jobs and one-off commands — without a startup hook. After the first
/// write it is a single volatile read.
/// </summary>
internal sealed partial class AuditTableInitializer(IDbContextFactory<AuditDbContext> contexts,
    IOptionsMonitor<AuditLogOptions> options, ILogger<AuditTableInitializer> logger)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _ready;

    public async Task EnsureAsync(CancellationToken ct)
    {
        // Fast path: once set, callers never reach the semaphore.
        if (_ready) return;

        var database = options.CurrentValue.Database;
        if (!database.AutoCreateTable)
        {
            // Deployment owns the schema; never issue DDL from application code.
            _ready = true;
            return;
        }

        // Only one caller issues DDL; others wait here and then leave through the check below.
        await _gate.WaitAsync(ct);
        try
        {
            // Another caller may have finished while this one waited.
            if (_ready) return;

            await using var context = await contexts.CreateDbContextAsync(ct);

            // Only relational providers supply this creator.
            var creator = context.GetService<IRelationalDatabaseCreator>();

            // Tables can't be created against a database that doesn't exist yet. Only creates what is missing and
            // touches neither the schema nor the migration history.
            if (!await creator.ExistsAsync(ct))
            {
                await creator.CreateAsync(ct);
                LogCreated(logger, "database", context.Database.GetDbConnection().Database);
            }

            // CreateTablesAsync creates every table in the model, so it runs only when the audit
            // table is missing.
            if (!await TableExistsAsync(context, database.Table, database.Schema, ct))
            {
                await creator.CreateTablesAsync(ct);
                LogCreated(logger, "table", database.Schema is null ? database.Table : database.Schema + "." + database.Table);
            }

            // Set only after every step succeeds; if one throws, the next write retries from the
            // start.
            _ready = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<bool> TableExistsAsync(DbContext context, string table, string? schema, CancellationToken ct)
    {
        // SQLite has no information_schema, so it queries sqlite_master and ignores the schema.
        var sqlite = context.Database.ProviderName?.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) == true;

        var connection = context.Database.GetDbConnection();
        // Opening through EF lets the paired close restore the connection to the state EF expects.
        await context.Database.OpenConnectionAsync(ct);
        try
        {
            await using var command = connection.CreateCommand();
            // Without a schema, a table of that name in any schema counts as existing.
            command.CommandText = sqlite
                ? "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @t"
                : schema is null
                    ? "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = @t"
                    : "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = @t AND table_schema = @s";
            // Names go in as parameters, not SQL text.
            Add(command, "@t", table);
            if (!sqlite && schema is not null) Add(command, "@s", schema);

            var count = await command.ExecuteScalarAsync(ct);
            // Providers return the count as different integer types; converting to long accepts
            // all of them.
            return Convert.ToInt64(count, System.Globalization.CultureInfo.InvariantCulture) > 0;
        }
        finally
        {
            await context.Database.CloseConnectionAsync();
        }
    }

    private static void Add(DbCommand command, string name, string value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    [LoggerMessage(EventId = 7330, Level = LogLevel.Information, Message = "Audit log: created the {What} {Name}")]
    private static partial void LogCreated(ILogger logger, string what, string name);
}
