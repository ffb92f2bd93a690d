/*
 * Drives an audited ShopContext through plain saves, transactions and the data-change rules, then
 * inspects what the memory sink received. Each host writes immediately, so entries appear as soon
 * as a save or commit finishes. Each host also gets its own SQLite file, so tests share no rows.
 */
using Microsoft.EntityFrameworkCore;

namespace Calravex.AuditLog.Tests;

public sealed class DataChangeTests
{
    [Fact]
    public async Task Saves_record_created_updated_and_deleted_rows_with_one_operation_id_per_save()
    {
        using var host = Audit.Build();
        var db = host.Shop();
        db.Orders.AddRange(new Order { Title = "Desk", Amount = 10 }, new Order { Title = "Lamp", Amount = 5 });
        db.SaveChanges();
        var desk = db.Orders.Single(o => o.Title == "Desk");
        desk.Amount = 12;
        await db.SaveChangesAsync();
        db.Orders.Remove(db.Orders.Single(o => o.Title == "Lamp"));
        await db.SaveChangesAsync();

        var e = host.Entries();
        // The two rows added in one save give two created entries; the later update and the delete
        // each come from a save of their own.
        Assert.Equal(["created", "created", "updated", "deleted"], e.Select(x => x.Action));
        Assert.All(e, x => Assert.Equal(("data", "Order", "Orders", "tests"), (x.Category, x.EntityType, x.TableName, x.ServiceName)));
        // Each save gets one OperationId: the first save's two rows share it, and three saves give
        // three distinct ids.
        Assert.Equal(e[0].OperationId, e[1].OperationId);
        Assert.Equal(3, e.Select(x => x.OperationId).Distinct().Count());

        // The entity name is taken from Title, so the created row can be found by it, and a
        // created row's changes have no Before value.
        var created = e.Single(x => x.Action == "created" && x.EntityName == "Desk");
        Assert.Equal(desk.Id.ToString(), created.EntityId);
        Assert.Contains(new AuditPropertyChange("Title", null, "Desk", false), created.Changes);
        // The update lists only Amount, the one property that moved, with both values written as
        // strings.
        Assert.Equal((desk.Id.ToString(), "Desk", "Order Desk updated"), (e[2].EntityId, e[2].EntityName, e[2].Description));
        Assert.Equal([new AuditPropertyChange("Amount", "10", "12", false)], e[2].Changes);
        // A deleted row keeps its old values as Before, with After null.
        Assert.Contains(new AuditPropertyChange("Title", "Lamp", null, false), e[3].Changes);
    }

    [Fact]
    public async Task Transaction_hands_its_rows_on_at_commit_and_drops_them_at_rollback()
    {
        using var host = Audit.Build();
        var db = host.Shop();
        await using (var tx = await db.Database.BeginTransactionAsync())
        {
            db.Orders.Add(new Order { Title = "Kept" });
            await db.SaveChangesAsync();
            db.Notes.Add(new Note { Text = "also kept" });
            db.SaveChanges();
            // Inside the transaction, both the async save and the sync save hold their rows back
            // until commit.
            Assert.Empty(host.Entries());
            await tx.CommitAsync();
        }
        // The commit releases both held rows together.
        Assert.Equal(2, host.Entries().Count);

        using (var tx = db.Database.BeginTransaction())
        {
            db.Orders.Add(new Order { Title = "Dropped" });
            db.SaveChanges();
            // Rollback discards the held row, so Dropped never reaches the sink.
            tx.Rollback();
        }
        // Disposed without a commit or rollback, the tracker cleared as a pooled context's is: its rows go with it.
        db.ChangeTracker.Clear();
        using (db.Database.BeginTransaction())
        {
            db.Orders.Add(new Order { Title = "Abandoned" });
            db.SaveChanges();
        }
        await using (var tx = await db.Database.BeginTransactionAsync())
        {
            db.Notes.Add(new Note { Text = "after" });
            await db.SaveChangesAsync();
            await tx.CommitAsync();
        }

        // Notes carry no entity name, so their Text value stands in; the list shows that only
        // committed rows arrived, in order.
        Assert.Equal(["Kept", "also kept", "after"], host.Entries().Select(x => x.EntityName ?? x.Changes.Single(c => c.Property == "Text").After));
    }

    [Fact]
    public async Task Attached_entity_update_is_diffed_against_the_database_values()
    {
        using var host = Audit.Build();
        var db = host.Shop();
        var order = new Order { Title = "Old", Amount = 3 };
        db.Orders.Add(order);
        await db.SaveChangesAsync();

        // A second Shop call gives a context in a new scope that never loaded this row.
        var other = host.Shop();
        // Update marks every property modified, yet only Title is expected, so the unchanged
        // Amount is dropped by comparing against the stored values.
        other.Orders.Update(new Order { Id = order.Id, Title = "New", Amount = 3 });
        await other.SaveChangesAsync();

        Assert.Equal([new AuditPropertyChange("Title", "Old", "New", false)], host.Entries()[^1].Changes);
    }

    [Fact]
    public async Task Rules_skip_ignored_entities_and_properties_mask_secrets_and_cut_long_values()
    {
        // No* skips Note by wildcard, Order.Remark ignores one property of one type, a lower-case
        // reference still masks Reference, and values over 20 characters are cut.
        using var host = Audit.Build(new()
        {
            ["AuditLog:DataChanges:IgnoredEntities"] = "No*",
            ["AuditLog:DataChanges:IgnoredProperties"] = "Order.Remark",
            ["AuditLog:DataChanges:MaskedProperties"] = "reference",
            ["AuditLog:DataChanges:NameProperties"] = "Reference",
            ["AuditLog:DataChanges:MaxValueLength"] = "20"
        });
        var db = host.Shop();
        db.AddRange(new Note { Text = "n" },
            new Order { Title = new string('t', 25), Password = "pw", Reference = "r", Remark = "x" });
        await db.SaveChangesAsync();

        // Only the Order entry remains, because the Note was skipped entirely.
        var entry = Assert.Single(host.Entries());
        var changes = entry.Changes.ToDictionary(c => c.Property);
        Assert.DoesNotContain("Remark", changes.Keys);
        // Password is masked without being listed, through the default masks that the next test
        // turns off.
        Assert.Equal(new AuditPropertyChange("Password", null, "***", true), changes["Password"]);
        Assert.Equal(new AuditPropertyChange("Reference", null, "***", true), changes["Reference"]);
        // The 25-character title becomes its first 20 characters plus an ellipsis.
        Assert.Equal(new string('t', 20) + "…", changes["Title"].After);
        // A masked name property never names the row; the next one does.
        Assert.Equal(changes["Title"].After, entry.EntityName);
    }

    [Fact]
    public async Task Default_masks_can_be_turned_off()
    {
        using var host = Audit.Build(new() { ["AuditLog:DataChanges:UseDefaultMasks"] = "false" });
        var db = host.Shop();
        db.Orders.Add(new Order { Title = "t", Password = "pw" });
        await db.SaveChangesAsync();

        Assert.Contains(new AuditPropertyChange("Password", null, "pw", false), Assert.Single(host.Entries()).Changes);
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    public async Task Unchanged_update_is_recorded_only_when_asked(bool record, int expected)
    {
        using var host = Audit.Build(new() { ["AuditLog:DataChanges:RecordUnchangedUpdates"] = record.ToString() });
        var db = host.Shop();
        var order = new Order { Title = "Same" };
        db.Orders.Add(order);
        await db.SaveChangesAsync();
        // Flagging Title as modified without changing its value gives a save where nothing
        // changed; a second entry appears only when the flag is set.
        db.Entry(order).Property(o => o.Title).IsModified = true;
        await db.SaveChangesAsync();

        Assert.Equal(expected, host.Entries().Count);
    }
}
