/*
 * Covers how entries are written: immediate and buffered modes, option binding, retries of a
 * failing sink, the database, file and logger sinks, and mapping the entry type into an app's own
 * context. Most hosts write immediately and are never started, so each assertion runs right after
 * WriteAsync with no background work involved.
 */
using System.Text.Json;
using Calravex.AuditLog.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Calravex.AuditLog.Tests;

public sealed class WritingTests
{
    [Fact]
    public async Task Event_is_written_with_its_fields_and_actor_override_before_WriteAsync_returns()
    {
        // Immediate writing, and the host (with its background writer) is never started.
        using var host = Audit.Build();
        // The event's own Actor replaces this signed-in user in the written entry.
        host.Services.SignIn(("sub", "ann"));
        await host.Log().WriteAsync(new AuditEvent("OrderShipped")
        {
            EntityType = "Order", EntityId = "7", Description = "shipped", Succeeded = false,
            Changes = [new AuditPropertyChange("State", "packed", "shipped", false)],
            Metadata = new Dictionary<string, string> { ["carrier"] = "post" },
            Actor = new AuditActor { Id = "nightly", Type = "Service" }
        });

        var e = Assert.Single(host.Entries());
        // An event written through IAuditLog gets the event category, and its fields pass through
        // as set.
        Assert.Equal(("event", "OrderShipped", "Order", "7", "shipped", false), (e.Category, e.Action, e.EntityType, e.EntityId, e.Description, e.Succeeded));
        Assert.Equal(("nightly", "Service", "post"), (e.ActorId, e.ActorType, e.Metadata["carrier"]));
        Assert.Equal("shipped", Assert.Single(e.Changes).After);
    }

    [Fact]
    public async Task Nothing_is_written_when_auditing_is_disabled()
    {
        // The master switch stops both explicit events and data-change entries.
        using var host = Audit.Build(new() { ["AuditLog:Enabled"] = "false" });
        await host.Log().WriteAsync(new AuditEvent("Ignored"));
        var db = host.Shop();
        db.Orders.Add(new Order { Title = "t" });
        await db.SaveChangesAsync();

        Assert.Empty(host.Entries());
    }

    [Fact]
    public async Task Options_from_the_AuditLog_section_override_the_defaults()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AuditLog:ServiceName"] = "billing",
            ["AuditLog:WriteMode"] = "Immediate"
        }).Build();
        var services = new ServiceCollection().AddLogging();
        // The delegate sets ServiceName and BatchSize. The section's ServiceName wins, while
        // BatchSize, which the section does not set, keeps the delegate's value.
        services.AddAuditLog(configuration, o => { o.ServiceName = "default"; o.BatchSize = 7; }).AddSink<MemorySink>();
        await using var provider = services.BuildServiceProvider();

        await provider.GetRequiredService<IAuditLog>().WriteAsync(new AuditEvent("Paid"));

        var sink = provider.GetServices<IAuditSink>().OfType<MemorySink>().Single();
        Assert.Equal("billing", Assert.Single(sink.Entries).ServiceName);
        Assert.Equal(7, provider.GetRequiredService<IOptions<AuditLogOptions>>().Value.BatchSize);
    }

    [Fact]
    public async Task Buffered_entries_wait_for_the_background_writer_and_are_drained_on_stop()
    {
        using var host = Audit.Build(new() { ["AuditLog:WriteMode"] = "Buffered", ["AuditLog:BatchSize"] = "2" });
        // In buffered mode WriteAsync only queues, so nothing reaches the sink before the host
        // starts.
        for (var i = 0; i < 5; i++) await host.Log().WriteAsync(new AuditEvent($"E{i}"));
        Assert.Empty(host.Entries());

        await host.StartAsync();
        // Stopping drains the queue: with BatchSize 2, the five entries take at least three
        // batches and still arrive in write order.
        await host.StopAsync();

        Assert.Equal(["E0", "E1", "E2", "E3", "E4"], host.Entries().Select(e => e.Action));
    }

    [Fact]
    public async Task Refusing_sink_is_retried_and_does_not_keep_the_batch_from_the_others()
    {
        var logs = new ListLogger();
        using var host = Audit.Build(sinks: a => a.AddSink<RefusingSink>(), logs: logs);
        await host.Log().WriteAsync(new AuditEvent("Paid"));

        // Four calls are the first attempt plus three retries, all finished before WriteAsync
        // returned.
        Assert.Equal(4, host.Services.GetServices<IAuditSink>().OfType<RefusingSink>().Single().Calls);
        // The log holds three lines with one event id, and one line with another id that carries
        // the entry as camel-case JSON.
        Assert.Equal(3, logs.Lines.Count(l => l.Id == 7310));
        Assert.Contains(logs.Lines, l => l.Id == 7311 && l.Message.Contains("\"action\":\"Paid\""));
        // The failing sink does not stop the memory sink from receiving the entry.
        Assert.Single(host.Entries());
    }

    [Fact]
    public async Task Database_sink_creates_its_table_fits_values_and_prunes_past_retention()
    {
        var clock = new ManualClock();
        var audit = Audit.Sqlite("audit.db");
        using var host = Audit.Build(new() { ["AuditLog:Database:RetentionDays"] = "30" },
            a => a.UseDatabase(o => o.UseSqlite(audit)), clock);
        // Stepping the clock back 31 days gives Old a timestamp past the 30-day retention; the
        // clock is then moved forward again for New.
        clock.Now = clock.Now.AddDays(-31);
        await host.Log().WriteAsync(new AuditEvent("Old"));
        clock.Now = clock.Now.AddDays(31);
        await host.Log().WriteAsync(new AuditEvent("New") { EntityId = new string('k', 500) });

        // Pruning removes exactly the one entry older than the retention.
        Assert.Equal(1, await host.Store("database").PruneAsync(default));

        var stored = Assert.Single((await host.Services.GetRequiredService<IAuditLogReader>().QueryAsync(new())).Items);
        // The database copy of the 500-character EntityId is cut to 450, while the memory sink
        // keeps all 500, so the fitting happens in that sink alone.
        Assert.Equal(("New", 450), (stored.Action, stored.EntityId!.Length));
        Assert.Equal(500, host.Entries()[^1].EntityId!.Length);
    }

    [Fact]
    public async Task File_sink_writes_a_json_line_per_entry_to_the_days_file_and_prunes_old_files()
    {
        var directory = Audit.TempPath("files");
        using var host = Audit.Build(new() { ["AuditLog:File:RetainedDays"] = "7" },
            a => a.UseFile(o => o.Directory = directory), new ManualClock());
        await host.Log().WriteAsync(new AuditEvent("A") { Changes = [new AuditPropertyChange("Title", "x", "y", true)] });
        await host.Log().WriteAsync(new AuditEvent("B"));

        // The file name joins the service name, -audit- and the manual clock's day, so both writes
        // share one file.
        var path = Path.Combine(directory, "tests-audit-20261201.jsonl");
        var lines = File.ReadAllLines(path);
        // The lines use web JSON naming, so the Web options read them back.
        var first = JsonSerializer.Deserialize<AuditEntry>(lines[0], JsonSerializerOptions.Web)!;
        Assert.Equal(2, lines.Length);
        Assert.Equal(("A", new AuditPropertyChange("Title", "x", "y", true)), (first.Action, Assert.Single(first.Changes)));

        // Nothing is old enough to prune yet.
        Assert.Equal(0, await host.Store("file").PruneAsync(default));
        // Another service's file in the same directory is left to that service's own pruning.
        var other = Path.Combine(directory, "billing-audit-20261120.jsonl");
        File.WriteAllText(other, "");
        foreach (var old in new[] { path, other })
            File.SetLastWriteTimeUtc(old, new DateTime(2026, 11, 20, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal(1, await host.Store("file").PruneAsync(default));
        Assert.False(File.Exists(path));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public async Task UseLogger_mirrors_each_entry_to_the_log()
    {
        var logs = new ListLogger();
        using var host = Audit.Build(sinks: a => a.UseLogger(), logs: logs);
        await host.Log().WriteAsync(new AuditEvent("Paid") { Actor = new AuditActor { Id = "ann" } });

        // The logger sink writes event id 7340, with a message that starts with the action and
        // shows the actor id in brackets.
        Assert.Contains(logs.Lines, l => l.Id == 7340 && l.Message.StartsWith("Audit event Paid") && l.Message.Contains("[ann]"));
    }

    [Fact]
    public async Task ApplyAuditLogModel_stores_and_reads_back_an_entry_in_an_apps_own_context()
    {
        var options = new DbContextOptionsBuilder<OwnContext>().UseSqlite(Audit.Sqlite("own.db")).Options;
        await using (var db = new OwnContext(options))
        {
            await db.Database.EnsureCreatedAsync();
            // Changes and Metadata are complex values, so reading them back in a second context
            // checks that they were stored and not only tracked.
            db.Add(new AuditEntry { Action = "A", Changes = [new AuditPropertyChange("P", "1", "2", true)], Metadata = { ["k"] = "v" } });
            await db.SaveChangesAsync();
        }

        await using (var db = new OwnContext(options))
        {
            var entry = await db.Set<AuditEntry>().SingleAsync();
            Assert.Equal((new AuditPropertyChange("P", "1", "2", true), "v"), (Assert.Single(entry.Changes), entry.Metadata["k"]));
        }
    }

    public sealed class RefusingSink : IAuditSink
    {
        /// <summary>
        /// A public field, so Interlocked can increment it and the test can read the count.
        /// </summary>
        public int Calls;
        public string Name => "refusing";
        public bool IsEnabled => true;

        public Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            // Fails on every call, so each attempt the writer makes is counted.
            throw new IOException("store down");
        }
    }

    public sealed class OwnContext(DbContextOptions<OwnContext> options) : DbContext(options)
    {
        /// <summary>
        /// Maps AuditEntry into this context's model, which EnsureCreatedAsync then turns into a
        /// table.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ApplyAuditLogModel("Audit");
    }
}
