/*
 * Shared test fixtures: two entity types and the context that audits them, a sink that keeps
 * entries in memory, a clock moved by hand, a logger that keeps its lines, and helpers that build
 * a host and read back what it wrote. Build wires everything. Shop, Entries, Log and Store resolve
 * from the built host, and SignIn replaces the HttpContext that the actor is read from.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Calravex.AuditLog.Tests;

public sealed class Order
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public int Amount { get; set; }
    public string? Password { get; set; }
    public string? Reference { get; set; }
    public string? Remark { get; set; }
}

public sealed class Note
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>The app's own DbContext, wired with UseAuditLog.</summary>
public sealed class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<Note> Notes => Set<Note>();
}

/// <summary>The custom sink every test adds through AddSink; keeps what it is given.</summary>
public sealed class MemorySink : IAuditSink
{
    public List<AuditEntry> Entries { get; } = [];
    public string Name => "memory";
    public bool IsEnabled => true;

    public Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        // Locked because entries can arrive from the background writer as well as from the test's
        // own thread.
        lock (Entries) Entries.AddRange(entries);
        return Task.CompletedTask;
    }
}

/// <summary>A clock the test moves by hand.</summary>
public sealed class ManualClock : TimeProvider
{
    /// <summary>
    /// Starts at a fixed instant, so file names and retention checks are the same on every run.
    /// </summary>
    public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
    /// <summary>
    /// Timestamps are ticks counted at TicksPerSecond, so the time between two timestamps equals
    /// the clock's move: 1500 ms is 15,000,000 ticks, or 1.5 s.
    /// </summary>
    public override long GetTimestamp() => Now.UtcTicks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
}

/// <summary>Keeps every log line with its event id.</summary>
public sealed class ListLogger : ILoggerProvider, ILogger
{
    public List<(int Id, string Message)> Lines { get; } = [];
    /// <summary>
    /// Every category gets this one instance, so all lines land in a single list.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // Each line keeps its event id next to the formatted message, so tests can match on both.
        lock (Lines) Lines.Add((eventId.Id, formatter(state, exception)));
    }

    public void Dispose() { }
}

internal static class Audit
{
    public static string TempPath(string name)
    {
        // A fresh GUID directory on every call keeps the files of different tests and runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "calravex-auditlog-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    public static string Sqlite(string name) => $"Data Source={TempPath(name)}";

    /// <summary>
    /// A host wired as an app wires it: AddAuditLog bound to the AuditLog section (immediate writing
    /// unless the settings say otherwise), the sinks of <paramref name="sinks"/>, then the memory sink,
    /// and a ShopContext with UseAuditLog.
    /// </summary>
    public static IHost Build(Dictionary<string, string?>? settings = null, Action<AuditLogBuilder>? sinks = null,
        TimeProvider? clock = null, ILoggerProvider? logs = null)
    {
        var builder = Host.CreateEmptyApplicationBuilder(new());
        // These defaults go in first; the caller's settings, added after them, override them key
        // by key.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AuditLog:ServiceName"] = "tests",
            ["AuditLog:WriteMode"] = "Immediate"
        });
        builder.Configuration.AddInMemoryCollection(settings ?? []);
        if (clock is not null) builder.Services.AddSingleton(clock);
        if (logs is not null) builder.Logging.AddProvider(logs);

        var audit = builder.Services.AddAuditLog(builder.Configuration);
        // Extra sinks are registered before the memory sink, which every host gets last.
        sinks?.Invoke(audit);
        audit.AddSink<MemorySink>();
        var shop = Sqlite("shop.db");
        // The overload that takes the service provider lets UseAuditLog reach the audit services
        // from the context's options.
        builder.Services.AddDbContext<ShopContext>((sp, o) => o.UseSqlite(shop).UseAuditLog(sp));

        var host = builder.Build();
        // The schema is created through a throwaway context before returning, so the first Shop
        // call can save at once.
        host.Shop().Database.EnsureCreated();
        return host;
    }

    /// <summary>
    /// Each call opens a new scope, so every context it returns has its own change tracker.
    /// </summary>
    public static ShopContext Shop(this IHost host) =>
        host.Services.CreateScope().ServiceProvider.GetRequiredService<ShopContext>();

    /// <summary>
    /// Finds the memory sink among the registered IAuditSink services; Single throws if there is
    /// not exactly one.
    /// </summary>
    public static List<AuditEntry> Entries(this IHost host) =>
        host.Services.GetServices<IAuditSink>().OfType<MemorySink>().Single().Entries;

    public static IAuditLog Log(this IHost host) => host.Services.GetRequiredService<IAuditLog>();

    /// <summary>
    /// Looks up a prunable sink by its Name, such as database or file.
    /// </summary>
    public static IPrunableAuditSink Store(this IHost host, string name) =>
        host.Services.GetServices<IAuditSink>().OfType<IPrunableAuditSink>().Single(s => s.Name == name);

    /// <summary>Makes the current request one of a user signed in with <paramref name="claims"/>.</summary>
    public static void SignIn(this IServiceProvider services, params (string Type, string Value)[] claims) =>
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value)), "test"))
        };
}
