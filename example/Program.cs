using Calravex.AuditLog;
using Calravex.AuditLog.Example;
using Calravex.AuditLog.Storage;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// Audit logging, bound from the AuditLog section: a SQLite audit store, daily JSON-lines files and the log.
builder.Services.AddAuditLog(builder.Configuration)
    .UseDatabase(db => db.UseSqlite(builder.Configuration.GetConnectionString("Audit")))
    .UseFile()
    .UseLogger();

// The app's own data, its changes captured by the audit interceptor. Its database is kept apart from
// the audit one, whose table the audit sink creates on first use.
builder.Services.AddDbContext<ShopContext>((sp, db) =>
    db.UseSqlite(builder.Configuration.GetConnectionString("Shop")).UseAuditLog(sp));

var app = builder.Build();
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ShopContext>().Database.EnsureCreated();

app.UseHeaderSignIn();

app.MapPost("/orders", async (Order order, ShopContext db) =>
{
    db.Orders.Add(order);
    await db.SaveChangesAsync();
    return Results.Created($"/orders/{order.Id}", order);
});

app.MapPut("/orders/{id}", async (int id, Order change, ShopContext db) =>
{
    if (await db.Orders.FindAsync(id) is not { } order) return Results.NotFound();
    order.Title = change.Title;
    order.Amount = change.Amount;
    order.PaymentSecret = change.PaymentSecret;
    await db.SaveChangesAsync();
    return Results.Ok(order);
});

app.MapDelete("/orders/{id}", async (int id, ShopContext db) =>
{
    if (await db.Orders.FindAsync(id) is not { } order) return Results.NotFound();
    db.Orders.Remove(order);
    await db.SaveChangesAsync();
    return Results.NoContent();
});

app.MapPost("/events", async (AuditEvent auditEvent, IAuditLog log) =>
{
    await log.WriteAsync(auditEvent);
    return Results.Accepted();
});

app.MapGet("/audit", (HttpRequest request, IAuditLogReader reader) => reader.QueryAsync(Query(request)));
app.MapGet("/audit/summary", (HttpRequest request, IAuditLogReader reader) => reader.SummarizeAsync(Query(request)));
app.MapGet("/audit/{id:long}", async (long id, IAuditLogReader reader) =>
    await reader.GetAsync(id) is { } entry ? Results.Ok(entry) : Results.NotFound());

app.Run();

// The AuditLogQuery fields from the query string, e.g. ?category=data&pageSize=20; the rest keep their defaults.
static AuditLogQuery Query(HttpRequest request) =>
    new ConfigurationBuilder()
        .AddInMemoryCollection(request.Query.Select(q => KeyValuePair.Create(q.Key, (string?)q.Value.ToString())))
        .Build().Get<AuditLogQuery>() ?? new AuditLogQuery();

/// <summary>An order; its payment secret is hidden by the default masks.</summary>
public sealed class Order
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public decimal Amount { get; set; }
    public string? PaymentSecret { get; set; }
}

/// <summary>The example's own data.</summary>
public sealed class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Order> Orders => Set<Order>();
}
