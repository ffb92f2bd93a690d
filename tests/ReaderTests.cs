/*
 * Fills a SQLite audit database with data changes and events, then checks the reader's filters,
 * keyset paging, summary and lookup by id.
 */
using Calravex.AuditLog.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Calravex.AuditLog.Tests;

public sealed class ReaderTests
{
    [Fact]
    public async Task Reader_filters_pages_summarizes_and_gets_by_id()
    {
        var audit = Audit.Sqlite("audit.db");
        using var host = Audit.Build(sinks: a => a.UseDatabase(o => o.UseSqlite(audit)));
        // The signed-in user becomes the actor of both saves and of the Refund event, which names
        // no actor of its own.
        host.Services.SignIn(("sub", "ann"), ("name", "Ann"));
        var db = host.Shop();
        db.Orders.AddRange(new Order { Title = "A" }, new Order { Title = "B" });
        await db.SaveChangesAsync();
        db.Orders.First().Title = "C";
        await db.SaveChangesAsync();
        await host.Log().WriteAsync(new AuditEvent("Paid") { Actor = new AuditActor { Id = "bob", Name = "Bob" } });
        await host.Log().WriteAsync(new AuditEvent("Refund") { Succeeded = false, Description = "Card declined" });

        var reader = host.Services.GetRequiredService<IAuditLogReader>();
        // Pages run newest first. NextBefore from the first page is passed as Before to continue,
        // and it is null once nothing older remains.
        var first = await reader.QueryAsync(new AuditLogQuery { Category = "data", PageSize = 2 });
        var rest = await reader.QueryAsync(new AuditLogQuery { Category = "data", PageSize = 2, Before = first.NextBefore });
        Assert.Equal(["updated", "created"], first.Items.Select(e => e.Action));
        Assert.Equal(["created"], rest.Items.Select(e => e.Action));
        Assert.Null(rest.NextBefore);
        // Search matches Description regardless of case.
        Assert.Equal("Refund", Assert.Single((await reader.QueryAsync(new AuditLogQuery { Search = "DECLINED" })).Items).Action);
        Assert.Equal("Paid", Assert.Single((await reader.QueryAsync(new AuditLogQuery { ActorId = "bob", Succeeded = true })).Items).Action);

        var s = await reader.SummarizeAsync(new AuditLogQuery());
        // Five entries: three data rows (two created in one save, one updated) and two events.
        // Saves counts the two saves, and the failed Refund is the one refused.
        Assert.Equal((5, 3, 2, 1, 0, 2, 2, 0, 1), (s.Entries, s.Changes, s.Created, s.Updated, s.Deleted, s.Saves, s.Events, s.Requests, s.Refused));
        // Ann's two saves and her event count once each; her three data rows do not.
        Assert.Equal([("ann", "Ann", 3), ("bob", "Bob", 1)], s.TopActors.Select(a => (a.ActorId, a.ActorName, a.Count)));

        var got = await reader.GetAsync(first.Items[0].Id);
        Assert.Equal(first.Items[0].EventId, got!.EventId);
        // An id that matches no row gives null.
        Assert.Null(await reader.GetAsync(999));
    }
}
